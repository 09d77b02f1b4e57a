using System;

namespace Banshee.DVD
{
   
    /// <summary>
    /// Receives the disc identifier as a managed string, so callers never handle native pointers.
    /// </summary>
    public delegate void OnIDRetrievedCallback(System.String id);
}
