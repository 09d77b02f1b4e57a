using System;
using System.Runtime.InteropServices;
using System.Text;

using Hyena;
using Hyena.Json;
using Banshee.ServiceStack;

namespace ObvaTo
{
	// The program's JSON bridge over window messages: a hidden window "rpc_server_child_window"
	// of class "gdkWindowToplevel" receives WM_COPYDATA messages whose data is a UTF-8 JSON
	// object (from the front end, or from a second launch of the program) and raises
	// MessageReceived on the main loop; PostStringMessage sends JSON the same way to a window.
	public class JsonServer : IService
	{
		public delegate void MessageReceivedHandler (JsonObject json_obj, uint dwData, IntPtr hwnd);
		public static event MessageReceivedHandler MessageReceived;

		private delegate IntPtr WndProc (IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

		[StructLayout (LayoutKind.Sequential)]
		private struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		private const uint WM_ACTIVATE = 0x0006;
		private const uint WM_CLOSE = 0x0010;
		private const uint WM_SHOWWINDOW = 0x0018;
		private const uint WM_COPYDATA = 0x004A;
		private const int GWL_WNDPROC = -4;
		private const string WINDOW_CLASS = "gdkWindowToplevel";
		private const string RPC_WINDOW_NAME = "rpc_server_child_window";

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
		private static extern IntPtr SetParent (IntPtr child, IntPtr parent);

		[DllImport ("user32.dll")]
		private static extern IntPtr GetParent (IntPtr hwnd);

		[DllImport ("user32.dll", EntryPoint = "GetWindowLongA")]
		private static extern int NativeGetWindowLong (IntPtr hwnd, int index);

		[DllImport ("user32.dll", EntryPoint = "SetFocus")]
		private static extern IntPtr NativeSetFocus (IntPtr hwnd);

		private static readonly object sync = new object ();
		private static IntPtr rpc_window = IntPtr.Zero;
		private static IntPtr rpc_old_proc = IntPtr.Zero;
		private static IntPtr main_window = IntPtr.Zero;
		private static IntPtr main_old_proc = IntPtr.Zero;
		private static Gtk.Window main_gtk_window;
		// The native side keeps only pointers to these: they must stay alive with the windows.
		private static readonly WndProc rpc_proc = RpcWindowProc;
		private static readonly WndProc main_proc = MainWindowProc;

		public JsonServer ()
		{
			lock (sync) {
				if (rpc_window != IntPtr.Zero)
					return;
				rpc_window = CreateWindowExA (0, WINDOW_CLASS, RPC_WINDOW_NAME, 0, 0, 0, 0, 0,
					IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
				if (rpc_window == IntPtr.Zero) {
					Log.Warning ("JsonServer: the rpc window could not be created");
					return;
				}
				rpc_old_proc = SetWindowLongPtrA (rpc_window, GWL_WNDPROC, rpc_proc);
			}
		}

		public string ServiceName {
			get { return "JsonServer"; }
		}

		private static IntPtr RpcWindowProc (IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
		{
			if (msg != WM_COPYDATA)
				return CallWindowProcA (rpc_old_proc, hwnd, msg, wParam, lParam);
			try {
				COPYDATASTRUCT data = (COPYDATASTRUCT) Marshal.PtrToStructure (lParam, typeof (COPYDATASTRUCT));
				byte [] bytes = new byte [data.cbData];
				if (data.cbData > 0)
					Marshal.Copy (data.lpData, bytes, 0, data.cbData);
				string text = Encoding.UTF8.GetString (bytes).TrimEnd ('\0');
				JsonObject json_obj = new Deserializer (text).Deserialize () as JsonObject;
				if (json_obj == null) {
					Log.WarningFormat ("JsonServer: not a JSON object: {0}", text);
					return IntPtr.Zero;
				}
				MessageReceivedHandler handler = MessageReceived;
				if (handler != null)
					handler (json_obj, (uint) data.dwData.ToInt64 (), wParam);
				return new IntPtr (1);
			} catch (Exception e) {
				// Nothing may fly back into the native caller.
				Log.Exception ("JsonServer: message not handled", e);
				return IntPtr.Zero;
			}
		}

		// Stands for the program's main GTK window: showing or activating it presents that window,
		// and closing it sends the window the delete event that its close button sends.
		private static IntPtr MainWindowProc (IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
		{
			if (msg == WM_CLOSE && main_gtk_window != null) {
				main_gtk_window.ProcessEvent (Gdk.EventHelper.New (Gdk.EventType.Delete));
				return IntPtr.Zero;
			}
			if ((msg == WM_SHOWWINDOW || msg == WM_ACTIVATE) && wParam != IntPtr.Zero) {
				try {
					if (main_gtk_window != null)
						main_gtk_window.Present ();
				} catch (Exception e) {
					Log.Exception ("JsonServer: main window not presented", e);
				}
				return IntPtr.Zero;
			}
			return CallWindowProcA (main_old_proc, hwnd, msg, wParam, lParam);
		}

		// Sends a JSON string to a window: WM_COPYDATA with dwData = id, from the rpc window.
		public static void PostStringMessage (string message, int id, IntPtr hwnd)
		{
			byte [] text = Encoding.UTF8.GetBytes (message ?? String.Empty);
			byte [] bytes = new byte [text.Length + 1];
			Array.Copy (text, bytes, text.Length);
			IntPtr data = Marshal.AllocHGlobal (bytes.Length);
			IntPtr copy_data = Marshal.AllocHGlobal (Marshal.SizeOf (typeof (COPYDATASTRUCT)));
			try {
				Marshal.Copy (bytes, 0, data, bytes.Length);
				COPYDATASTRUCT cds = new COPYDATASTRUCT ();
				cds.dwData = new IntPtr (id);
				cds.cbData = bytes.Length;
				cds.lpData = data;
				Marshal.StructureToPtr (cds, copy_data, false);
				SendMessageA (hwnd, WM_COPYDATA, rpc_window, copy_data);
			} finally {
				Marshal.FreeHGlobal (copy_data);
				Marshal.FreeHGlobal (data);
			}
		}

		// Finds a window by class and title among the top-level windows (or those of class
		// parent_class_or_null) and then among their children, at any depth.
		public static IntPtr find_child_window (string class_name, string parent_class_or_null, string window_name)
		{
			if (parent_class_or_null == null) {
				IntPtr top = FindWindowExA (IntPtr.Zero, IntPtr.Zero, class_name, window_name);
				if (top != IntPtr.Zero)
					return top;
			}
			IntPtr parent = IntPtr.Zero;
			while ((parent = FindWindowExA (IntPtr.Zero, parent, parent_class_or_null, null)) != IntPtr.Zero) {
				IntPtr found = FindInChildren (parent, class_name, window_name);
				if (found != IntPtr.Zero)
					return found;
			}
			return IntPtr.Zero;
		}

		private static IntPtr FindInChildren (IntPtr parent, string class_name, string window_name)
		{
			IntPtr found = FindWindowExA (parent, IntPtr.Zero, class_name, window_name);
			IntPtr child = IntPtr.Zero;
			while (found == IntPtr.Zero && (child = FindWindowExA (parent, child, null, null)) != IntPtr.Zero)
				found = FindInChildren (child, class_name, window_name);
			return found;
		}

		// Once the client has started, the rpc window becomes the child of a window standing for
		// the program's main GTK window. Without a GTK main window (--no-gui) nothing changes.
		public static void reparentWindow ()
		{
			lock (sync) {
				if (rpc_window == IntPtr.Zero || main_window != IntPtr.Zero)
					return;
				Gtk.Window gtk_window = null;
				try {
					foreach (Gtk.Window window in Gtk.Window.ListToplevels ()) {
						if (window.Visible && window.Type == Gtk.WindowType.Toplevel && !String.IsNullOrEmpty (window.Title)) {
							gtk_window = window;
							break;
						}
					}
				} catch (Exception e) {
					Log.Exception ("JsonServer: no GTK windows", e);
				}
				if (gtk_window == null)
					return;
				main_gtk_window = gtk_window;
				main_window = CreateWindowExA (0, WINDOW_CLASS, gtk_window.Title, 0, 0, 0, 0, 0,
					IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
				if (main_window == IntPtr.Zero)
					return;
				main_old_proc = SetWindowLongPtrA (main_window, GWL_WNDPROC, main_proc);
				SetParent (rpc_window, main_window);
			}
		}

		// The main window: the rpc window's parent, IntPtr.Zero when there is none.
		public static IntPtr GetMainWindow ()
		{
			if (rpc_window == IntPtr.Zero)
				return IntPtr.Zero;
			return GetParent (rpc_window);
		}

		public static int GetWindowLong (IntPtr hwnd, int index)
		{
			return NativeGetWindowLong (hwnd, index);
		}

		public static IntPtr SetFocus (IntPtr hwnd)
		{
			return NativeSetFocus (hwnd);
		}
	}
}
