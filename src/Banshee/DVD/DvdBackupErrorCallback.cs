/*
 * Cdecl function-pointer delegate taking an opaque context and error pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace Banshee.DVD
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void DvdBackupErrorCallback(IntPtr context, IntPtr error);
}
