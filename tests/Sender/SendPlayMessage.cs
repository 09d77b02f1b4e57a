using System.Reflection;

namespace Brarodex.Tests
{
	// What a second launch of the program does when one already runs: Client sends its command
	// line to the running program's window. Started as "SendPlayMessage.exe [--play-enqueued] files".
	public static class SendPlayMessage
	{
		public static void Main (string [] args)
		{
			typeof (Brarodex.Client).GetMethod ("SendPlayMessageToRunningWindow", BindingFlags.NonPublic | BindingFlags.Static)
				.Invoke (null, new object [] { args });
		}
	}
}
