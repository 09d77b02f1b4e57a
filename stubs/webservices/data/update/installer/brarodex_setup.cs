// The installer of the update set of the web services stand-in (built as
// brarodex_setup_2.1.0.0.exe): it installs nothing, but says that it ran, on its output and in
// brarodex_setup.log in the temporary folder, so a test can see that the update started it.
using System;
using System.IO;

public static class Setup
{
	public static int Main (string[] args)
	{
		string line = String.Format ("{0:o} brarodex_setup 2.1.0.0 ran: {1}", DateTime.Now, String.Join (" ", args));
		Console.WriteLine (line);
		File.AppendAllText (Path.Combine (Path.GetTempPath (), "brarodex_setup.log"), line + Environment.NewLine);
		return 0;
	}
}
