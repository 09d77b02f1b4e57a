// Stand-in for the host framework's configuration (Banshee.Configuration): a small XML file in the
// user's config folder, read and written through ConfigurationClient and SchemaEntry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

using Hyena;

namespace Banshee.Configuration
{
	public static class ConfigurationClient
	{
		private static object sync = new object ();
		private static Dictionary<string, string> values;
		private static string loaded_from;

		public static string ConfigFile {
			get { return Path.Combine (Paths.ApplicationData, "config.xml"); }
		}

		private static void Load ()
		{
			string file = ConfigFile;
			if (values != null && loaded_from == file)
				return;
			values = new Dictionary<string, string> ();
			loaded_from = file;
			if (!File.Exists (file))
				return;
			XmlDocument doc = new XmlDocument ();
			doc.Load (file);
			foreach (XmlElement entry in doc.SelectNodes ("/configuration/entry"))
				values[entry.GetAttribute ("key")] = entry.InnerText;
		}

		private static void Store ()
		{
			Directory.CreateDirectory (Paths.ApplicationData);
			XmlDocument doc = new XmlDocument ();
			XmlElement root = doc.CreateElement ("configuration");
			doc.AppendChild (root);
			foreach (KeyValuePair<string, string> pair in values) {
				XmlElement entry = doc.CreateElement ("entry");
				entry.SetAttribute ("key", pair.Key);
				entry.InnerText = pair.Value;
				root.AppendChild (entry);
			}
			string temp = ConfigFile + ".tmp";
			doc.Save (temp);
			if (File.Exists (ConfigFile))
				File.Delete (ConfigFile);
			File.Move (temp, ConfigFile);
		}

		private static string FullKey (string @namespace, string key)
		{
			return String.IsNullOrEmpty (@namespace) ? key : @namespace + "/" + key;
		}

		public static bool TryGet<T> (string @namespace, string key, out T result)
		{
			lock (sync) {
				Load ();
				string text;
				if (values.TryGetValue (FullKey (@namespace, key), out text)) {
					try {
						result = (T) FromString (text, typeof (T));
						return true;
					} catch (Exception e) {
						Log.DebugFormat ("Bad configuration value {0}: {1}", FullKey (@namespace, key), e.Message);
					}
				}
			}
			result = default (T);
			return false;
		}

		public static T Get<T> (string @namespace, string key, T fallback)
		{
			T result;
			return TryGet<T> (@namespace, key, out result) ? result : fallback;
		}

		public static T Get<T> (SchemaEntry<T> entry)
		{
			return Get<T> (entry.Namespace, entry.Key, entry.DefaultValue);
		}

		public static void Set<T> (string @namespace, string key, T value)
		{
			lock (sync) {
				Load ();
				values[FullKey (@namespace, key)] = ToString (value);
				Store ();
			}
		}

		public static void Set<T> (SchemaEntry<T> entry, T value)
		{
			Set<T> (entry.Namespace, entry.Key, value);
		}

		private static string ToString (object value)
		{
			if (value == null)
				return "";
			Array list = value as Array;
			if (list != null) {
				string [] items = new string [list.Length];
				for (int i = 0; i < items.Length; i++)
					items[i] = Convert.ToString (list.GetValue (i), CultureInfo.InvariantCulture);
				return String.Join ("\n", items);
			}
			return Convert.ToString (value, CultureInfo.InvariantCulture);
		}

		private static object FromString (string text, Type type)
		{
			if (type == typeof (string))
				return text;
			if (type.IsArray) {
				string [] items = text.Length == 0 ? new string [0] : text.Split ('\n');
				Array list = Array.CreateInstance (type.GetElementType (), items.Length);
				for (int i = 0; i < items.Length; i++)
					list.SetValue (FromString (items[i], type.GetElementType ()), i);
				return list;
			}
			if (type.IsEnum)
				return Enum.Parse (type, text);
			return Convert.ChangeType (text, type, CultureInfo.InvariantCulture);
		}
	}

	public struct SchemaEntry<T>
	{
		/// <summary>
		/// This stub drops the two descriptions, and the longer constructor also drops the minimum
		/// and maximum, whereas the host's SchemaEntry keeps all of them as fields.
		/// </summary>
		public SchemaEntry (string @namespace, string key, T defaultValue, string shortDescription, string longDescription)
		{
			Namespace = @namespace;
			Key = key;
			DefaultValue = defaultValue;
		}

		public SchemaEntry (string @namespace, string key, T defaultValue, T minValue, T maxValue, string shortDescription, string longDescription)
			: this (@namespace, key, defaultValue, shortDescription, longDescription)
		{
		}

		public readonly string Namespace;
		public readonly string Key;
		public readonly T DefaultValue;

		public T Get ()
		{
			return ConfigurationClient.Get<T> (this);
		}

		public void Set (T value)
		{
			ConfigurationClient.Set<T> (this, value);
		}
	}
}
