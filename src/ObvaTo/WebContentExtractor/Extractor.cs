using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;

using Hyena;

namespace ObvaTo.WebContentExtractor
{
	/// <summary>
	/// Fills an Extractable from the document that its SourceURL or SourcePath names. Each field or
	/// property with an XPath gets what its XPath selects: the text for a string, the text parsed
	/// for a number, a new record filled from the node for a class, one item per node for an
	/// array. Where nothing is selected, or a number does not parse, the member gets the XPath's
	/// default if it has one; otherwise a string or record becomes null, an array empty, and a
	/// number is left as it was.
	/// </summary>
	public class Extractor
	{
		// The extraction's arguments, defaults included; the record's PreFetch and PostExtract read them.
		public StringDict args;

		// The URL or file path with its arguments in place; PreFetch may change it before the fetch.
		public string source_location;

		static readonly Regex header_charset = new Regex (@"charset\s*=\s*""?([^"";\s]+)", RegexOptions.IgnoreCase);
		static readonly Regex declared_charset = new Regex (@"(?:encoding|charset)\s*=\s*[""']?([-\w.:]+)", RegexOptions.IgnoreCase);

		/// <summary>
		/// Returns false when the record names no source or its HTML does not parse; a failed
		/// fetch or malformed XML throws.
		/// </summary>
		public bool Extract (Extractable target, StringDict arguments)
		{
			Type type = target.GetType ();

			args = Copy (arguments);
			foreach (ArgumentDefaultAttribute argument in type.GetCustomAttributes (typeof (ArgumentDefaultAttribute), true)) {
				if (!args.ContainsKey (argument.Name))
					args[argument.Name] = argument.Value;
			}

			SourceURLAttribute[] urls = (SourceURLAttribute[]) type.GetCustomAttributes (typeof (SourceURLAttribute), true);
			SourcePathAttribute[] paths = (SourcePathAttribute[]) type.GetCustomAttributes (typeof (SourcePathAttribute), true);
			if (urls.Length == 0 && paths.Length == 0) {
				Log.WarningFormat ("{0} has no SourceURL or SourcePath to extract from.", type.FullName);
				return false;
			}
			bool is_file = urls.Length == 0;
			SourceDocFormat format = is_file ? paths[0].Format : urls[0].Format;

			// URLReplacer removes the arguments it uses, so it gets a copy and args stays whole.
			source_location = new URLReplacer (is_file ? paths[0].Path : urls[0].URL, Copy (args)).Replace ();

			CallHook (target, "PreFetch");

			Log.DebugFormat ("Extracting {0} from {1}", type.Name, source_location);
			string data = is_file ? Decode (File.ReadAllBytes (source_location), null) : Fetch (source_location);

			IDocument document;
			if (format == SourceDocFormat.HTML)
				document = new HtmlExtractorDocument ();
			else
				document = new XmlExtractorDocument ();
			if (!document.Parse (data)) {
				Log.WarningFormat ("Could not parse the document at {0}", source_location);
				return false;
			}

			Fill (target, document);

			CallHook (target, "PostExtract");
			return true;
		}

		static StringDict Copy (StringDict source)
		{
			StringDict copy = new StringDict ();
			if (source != null) {
				foreach (KeyValuePair<string, string> pair in source)
					copy[pair.Key] = pair.Value;
			}
			return copy;
		}

		static string Fetch (string url)
		{
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create (url);
			using (HttpWebResponse response = (HttpWebResponse) request.GetResponse ())
			using (Stream stream = response.GetResponseStream ()) {
				MemoryStream body = new MemoryStream ();
				stream.CopyTo (body);
				Match charset = header_charset.Match (response.ContentType ?? "");
				return Decode (body.ToArray (), charset.Success ? charset.Groups[1].Value : null);
			}
		}

		// Without a charset from the server, the document's own declaration (an XML encoding or an
		// HTML meta charset) names it; a byte order mark wins over both, and UTF-8 is the default.
		static string Decode (byte[] data, string charset)
		{
			if (String.IsNullOrEmpty (charset)) {
				Match declared = declared_charset.Match (Encoding.ASCII.GetString (data, 0, Math.Min (data.Length, 1024)));
				if (declared.Success)
					charset = declared.Groups[1].Value;
			}

			Encoding encoding = Encoding.UTF8;
			if (!String.IsNullOrEmpty (charset)) {
				try {
					encoding = Encoding.GetEncoding (charset);
				} catch (ArgumentException) {
					Log.WarningFormat ("Unknown charset \"{0}\", reading as UTF-8.", charset);
				}
			}

			using (StreamReader reader = new StreamReader (new MemoryStream (data), encoding, true))
				return reader.ReadToEnd ();
		}

		// Calls the record's own method NAME (Extractor), of any visibility, if it has one.
		void CallHook (object target, string name)
		{
			for (Type type = target.GetType (); type != null; type = type.BaseType) {
				MethodInfo method = type.GetMethod (name,
					BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly,
					null, new Type[] { typeof (Extractor) }, null);
				if (method == null)
					continue;
				try {
					method.Invoke (target, new object[] { this });
				} catch (TargetInvocationException e) {
					ExceptionDispatchInfo.Capture (e.InnerException).Throw ();
				}
				return;
			}
		}

		// Fills every member with an XPath, inherited private ones too; a member that fails is
		// logged and skipped.
		void Fill (object record, INode node)
		{
			for (Type type = record.GetType (); type != null && type != typeof (object); type = type.BaseType) {
				MemberInfo[] members = type.GetMembers (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				foreach (MemberInfo member in members) {
					if (!(member is FieldInfo) && !(member is PropertyInfo))
						continue;
					XPathAttribute[] xpaths = (XPathAttribute[]) member.GetCustomAttributes (typeof (XPathAttribute), false);
					if (xpaths.Length == 0)
						continue;
					try {
						FillMember (record, member, xpaths[0], node);
					} catch (Exception e) {
						if (e is TargetInvocationException && e.InnerException != null)
							e = e.InnerException;
						Log.WarningFormat ("Could not extract {0}.{1} from \"{2}\": {3}",
							type.Name, member.Name, xpaths[0].XPath, e.Message);
					}
				}
			}
		}

		void FillMember (object record, MemberInfo member, XPathAttribute xpath, INode node)
		{
			FieldInfo field = member as FieldInfo;
			PropertyInfo property = member as PropertyInfo;
			if (property != null && property.GetSetMethod (true) == null)
				return;
			Type member_type = field != null ? field.FieldType : property.PropertyType;

			object value = null;
			bool found = false;
			if (member_type.IsArray) {
				Type item_type = member_type.GetElementType ();
				ArrayList items = new ArrayList ();
				foreach (INode item_node in Nodes (node.Select (xpath.XPath))) {
					object item;
					if (ToValue (item_node, item_type, out item))
						items.Add (item);
				}
				value = items.ToArray (item_type);
				found = true;
			} else {
				foreach (INode found_node in Nodes (node.Select (xpath.XPath))) {
					found = ToValue (found_node, member_type, out value);
					break;
				}
			}

			if (!found) {
				if (xpath.HasDefault) {
					value = xpath.Default == null || member_type.IsInstanceOfType (xpath.Default)
						? xpath.Default
						: Convert.ChangeType (xpath.Default, member_type, CultureInfo.InvariantCulture);
				} else if (member_type.IsValueType) {
					return;
				} else {
					value = null;
				}
			}

			if (field != null)
				field.SetValue (record, value);
			else
				property.SetValue (record, value, null);
		}

		// The nodes of a selection. An HTML attribute read gives a selection of one value that
		// MoveNext never steps to; it counts when the attribute was there.
		static IEnumerable<INode> Nodes (ISelection selection)
		{
			if (selection == null)
				yield break;
			if (!selection.MoveNext ()) {
				if (selection.Count > 0 && selection.Current.Value != null)
					yield return selection.Current;
				yield break;
			}
			do {
				yield return selection.Current;
			} while (selection.MoveNext ());
		}

		bool ToValue (INode node, Type type, out object value)
		{
			value = null;
			if (type == typeof (string)) {
				value = node.Value;
				return true;
			}

			if (type.IsClass) {
				value = Activator.CreateInstance (type, true);
				Fill (value, node);
				return true;
			}

			string text = node.Value == null ? null : node.Value.Trim ();
			if (String.IsNullOrEmpty (text))
				return false;
			try {
				value = Convert.ChangeType (text, type, CultureInfo.InvariantCulture);
				return true;
			} catch (Exception e) {
				if (!(e is FormatException || e is OverflowException || e is InvalidCastException))
					throw;
				Log.DebugFormat ("\"{0}\" is no {1}", text, type.Name);
				return false;
			}
		}
	}
}
