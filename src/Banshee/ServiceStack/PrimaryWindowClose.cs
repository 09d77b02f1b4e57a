/*
 * Defines CloseHandler, a parameterless delegate type that returns a bool.
 */
using Hyena;

namespace Banshee.ServiceStack
{
	public delegate bool CloseHandler ();
}
