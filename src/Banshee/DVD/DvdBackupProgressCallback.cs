/*
 * Cdecl delegate that native code calls with context, status pointer and double progress.
 */
using System;
using System.Runtime.InteropServices;

namespace Banshee.DVD
{
   
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void DvdBackupProgressCallback(	IntPtr context,
						IntPtr status,
                                                double progress);
}
