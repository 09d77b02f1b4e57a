// Stand-in for the host framework's add-in system: reads the add-in manifests that the project
// ships beside each extension part and creates the extension services they list.
using System;
using System.IO;
using System.Reflection;
using System.Xml;

using Hyena;
using Banshee.ServiceStack;

namespace Banshee.Addins
{
	public static class ExtensionLoader
	{
		// The manifests (*.addin.xml) beside the program, in its Extensions folder.
		public static void LoadExtensionServices ()
		{
			string dir = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "Extensions");
			if (!Directory.Exists (dir))
				return;
			string [] manifests = Directory.GetFiles (dir, "*.addin.xml");
			Array.Sort (manifests);
			foreach (string manifest in manifests) {
				XmlDocument doc = new XmlDocument ();
				doc.Load (manifest);
				foreach (XmlElement node in doc.SelectNodes ("//Extension[@path='/Banshee/ServiceManager/Service']/Service")) {
					string type_name = node.GetAttribute ("class");
					Type type = Assembly.GetExecutingAssembly ().GetType (type_name);
					if (type == null) {
						Log.WarningFormat ("Extension service {0} of {1} not found", type_name, Path.GetFileName (manifest));
						continue;
					}
					try {
						ServiceManager.RegisterService ((IService) Activator.CreateInstance (type));
					} catch (Exception e) {
						Log.Exception (String.Format ("Extension service {0} failed", type_name), e);
					}
				}
			}
		}
	}
}
