using System;

namespace Banshee.DVD
{
   
    /// <summary>
    /// Receives the disc identifier as a managed string, so callers never handle native pointers,
    /// and "" when no id could be read.
    /// </summary>
    public delegate void OnIDRetrievedCallback(System.String id);
}
