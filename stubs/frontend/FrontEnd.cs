// Stand-in for the external 3D front end, brarodex_win32_release.exe, that the program launches.
// Like the front end it opens a window of its own, finds the running program's window
// ("gdkWindowToplevel" / "rpc_server_child_window") and talks to it with WM_COPYDATA window
// messages holding UTF-8 JSON: first {"service_name":"Synchronize"}, then each JSON request line
// read from standard input. Every message the program sends back is printed on standard output,
// one line each. Started by the program (with the real front end's "-level" arguments) it reads no requests
// and runs until the program's window is gone. Otherwise it ends when standard input closes, after waiting for late replies
// (--wait SECONDS, 1 by default). Exit code 1 when the program's window is not found.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Brarodex.FrontEnd
{
	public static class Program
	{
		private delegate IntPtr WndProc (IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

		[StructLayout (LayoutKind.Sequential)]
		private struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		private const uint WM_COPYDATA = 0x004A;
		private const int GWL_WNDPROC = -4;

		[DllImport ("user32.dll", CharSet = CharSet.Ansi)]
		private static extern IntPtr CreateWindowExA (uint ex_style, string class_name, string window_name, uint style,
			int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

		[DllImport ("user32.dll", CharSet = CharSet.Ansi)]
		private static extern IntPtr FindWindowExA (IntPtr parent, IntPtr child_after, string class_name, string window_name);

		[DllImport ("user32.dll")]
		private static extern IntPtr SetWindowLongPtrA (IntPtr hwnd, int index, WndProc proc);

		[DllImport ("user32.dll")]
		private static extern IntPtr CallWindowProcA (IntPtr proc, IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

		[DllImport ("user32.dll")]
		private static extern IntPtr SendMessageA (IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

		[DllImport ("user32.dll")]
		private static extern bool IsWindow (IntPtr hwnd);

		private static readonly WndProc proc = WindowProc;
		private static IntPtr old_proc;
		private static IntPtr window;
		private static TextWriter output;
		private static GLib.MainLoop loop;
		private static int exit_code;
		private static bool launched;

		public static int Main (string [] args)
		{
			double wait = 1;
			double find_timeout = 30;
			for (int i = 0; i < args.Length; i++) {
				if (args [i] == "--wait" && i + 1 < args.Length)
					wait = Double.Parse (args [++i], System.Globalization.CultureInfo.InvariantCulture);
				// Started by the program, as the real front end is ("-level ..."): it reads no
				// requests and runs until the program's window is gone.
				else if (args [i] == "-level")
					launched = true;
			}

			output = new StreamWriter (Console.OpenStandardOutput (), new UTF8Encoding (false));
			window = CreateWindowExA (0, "BrarodexFrontEnd", "Brarodex Front End", 0, 0, 0, 0, 0,
				IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
			if (window == IntPtr.Zero) {
				Console.Error.WriteLine ("frontend: cannot create a window");
				return 1;
			}
			old_proc = SetWindowLongPtrA (window, GWL_WNDPROC, proc);

			loop = new GLib.MainLoop ();
			Thread requests = new Thread (delegate () {
				try {
					exit_code = SendRequests (wait, find_timeout);
				} catch (Exception e) {
					Console.Error.WriteLine ("frontend: {0}", e);
					exit_code = 1;
				}
				loop.Quit ();
			});
			requests.IsBackground = true;
			requests.Start ();
			loop.Run ();
			lock (output)
				output.Flush ();
			return exit_code;
		}

		private static int SendRequests (double wait, double find_timeout)
		{
			IntPtr target = IntPtr.Zero;
			DateTime give_up = DateTime.Now.AddSeconds (find_timeout);
			while ((target = FindProgramWindow ()) == IntPtr.Zero && DateTime.Now < give_up)
				Thread.Sleep (200);
			if (target == IntPtr.Zero) {
				Console.Error.WriteLine ("frontend: the program's window was not found");
				return 1;
			}

			Send (target, "{\"service_name\":\"Synchronize\"}");
			if (launched) {
				while (IsWindow (target))
					Thread.Sleep (500);
				return 0;
			}
			TextReader input = new StreamReader (Console.OpenStandardInput (), new UTF8Encoding (false));
			string line;
			while ((line = input.ReadLine ()) != null) {
				line = line.Trim ();
				if (line.Length == 0)
					continue;
				if (!IsWindow (target)) {
					Console.Error.WriteLine ("frontend: the program's window is gone");
					return 1;
				}
				Send (target, line);
			}
			Thread.Sleep (TimeSpan.FromSeconds (wait));
			return 0;
		}

		// The program's rpc window: a top-level window, or a child of one (once reparented).
		private static IntPtr FindProgramWindow ()
		{
			IntPtr found = FindWindowExA (IntPtr.Zero, IntPtr.Zero, "gdkWindowToplevel", "rpc_server_child_window");
			IntPtr parent = IntPtr.Zero;
			while (found == IntPtr.Zero && (parent = FindWindowExA (IntPtr.Zero, parent, null, null)) != IntPtr.Zero)
				found = FindWindowExA (parent, IntPtr.Zero, "gdkWindowToplevel", "rpc_server_child_window");
			return found;
		}

		// WM_COPYDATA with the UTF-8 text and a closing NUL; waits until the program took it.
		private static void Send (IntPtr target, string message)
		{
			byte [] text = Encoding.UTF8.GetBytes (message);
			IntPtr data = Marshal.AllocHGlobal (text.Length + 1);
			IntPtr copy_data = Marshal.AllocHGlobal (Marshal.SizeOf (typeof (COPYDATASTRUCT)));
			try {
				Marshal.Copy (text, 0, data, text.Length);
				Marshal.WriteByte (data, text.Length, 0);
				COPYDATASTRUCT cds = new COPYDATASTRUCT ();
				cds.cbData = text.Length + 1;
				cds.lpData = data;
				Marshal.StructureToPtr (cds, copy_data, false);
				SendMessageA (target, WM_COPYDATA, window, copy_data);
			} finally {
				Marshal.FreeHGlobal (copy_data);
				Marshal.FreeHGlobal (data);
			}
		}

		// Runs on the main loop: prints each message from the program on a line of its own.
		private static IntPtr WindowProc (IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
		{
			if (msg != WM_COPYDATA)
				return CallWindowProcA (old_proc, hwnd, msg, wParam, lParam);
			try {
				COPYDATASTRUCT cds = (COPYDATASTRUCT) Marshal.PtrToStructure (lParam, typeof (COPYDATASTRUCT));
				byte [] bytes = new byte [cds.cbData];
				if (cds.cbData > 0)
					Marshal.Copy (cds.lpData, bytes, 0, cds.cbData);
				string text = Encoding.UTF8.GetString (bytes).TrimEnd ('\0').Replace ('\r', ' ').Replace ('\n', ' ');
				lock (output) {
					output.WriteLine (text);
					output.Flush ();
				}
				return new IntPtr (1);
			} catch (Exception e) {
				Console.Error.WriteLine ("frontend: {0}", e);
				return IntPtr.Zero;
			}
		}
	}
}
