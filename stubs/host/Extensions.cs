// Stand-in for the host framework's add-in system: reads the add-in manifests that the project
// ships beside each extension part and creates the extension services and sources they list; the
// track editor creates the pages they list.
using System;
using System.Collections.Generic;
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
		private static string [] Manifests ()
		{
			string dir = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "Extensions");
			if (!Directory.Exists (dir))
				return new string [0];
			string [] manifests = Directory.GetFiles (dir, "*.addin.xml");
			Array.Sort (manifests);
			return manifests;
		}

		// The classes that the manifests list at an extension path.
		internal static IEnumerable<Type> ExtensionTypes (string path, string node_name)
		{
			foreach (string manifest in Manifests ()) {
				XmlDocument doc = new XmlDocument ();
				doc.Load (manifest);
				foreach (XmlElement node in doc.SelectNodes (String.Format ("//Extension[@path='{0}']/{1}", path, node_name))) {
					string type_name = node.GetAttribute ("class");
					Type type = Assembly.GetExecutingAssembly ().GetType (type_name);
					if (type == null)
						Log.WarningFormat ("Extension {0} of {1} not found", type_name, Path.GetFileName (manifest));
					else
						yield return type;
				}
			}
		}

		public static void LoadExtensionServices ()
		{
			foreach (Type type in ExtensionTypes ("/Banshee/ServiceManager/Service", "Service")) {
				try {
					ServiceManager.RegisterService ((IService) Activator.CreateInstance (type));
				} catch (Exception e) {
					Log.Exception (String.Format ("Extension service {0} failed", type.FullName), e);
				}
			}
		}

		// The sources that extensions add, once the framework's own are there.
		public static void LoadExtensionSources ()
		{
			foreach (Type type in ExtensionTypes ("/Banshee/SourceManager/Source", "Source")) {
				try {
					ServiceManager.SourceManager.AddSource ((Banshee.Sources.Source) Activator.CreateInstance (type));
				} catch (Exception e) {
					Log.Exception (String.Format ("Extension source {0} failed", type.FullName), e);
				}
			}
		}
	}
}
