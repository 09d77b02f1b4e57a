// Stand-in for the CookComputing.XmlRpc library (XML-RPC.NET), which no registry serves, written
// from the project's callers: the base of the RPC service classes that 002_Banshee's XmlRpcServer
// hands each HttpListenerContext to. It reads the XML-RPC methodCall from the request body, calls
// the public method whose [XmlRpcMethod] names it, and writes the methodResponse or a fault.
//
// Values, both ways: string, int/i4, boolean, double, dateTime.iso8601, base64 (byte[]),
// struct (XmlRpcStruct), array. A value without a type element is a string. An array whose items
// all have one type becomes an array of that type (string[], XmlRpcStruct[]...), otherwise
// object[]. A struct given for a parameter of a class type fills that class's public fields by
// name. In the answer, any IDictionary is a struct, any other IEnumerable an array, and any other
// object a struct of its public fields. XML-RPC has no null: a null answer or array item is
// written as an empty value, and a struct member holding null is left out.
//
// Faults: the XmlRpcFaultException's own code and string; -32700 for a body that is not XML,
// -32600 for a call that is not XML-RPC, -32601 for an unknown method, -32602 for parameters that
// don't fit the method, -32500 for any other exception the method throws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc
{
	public abstract class XmlRpcListenerService
	{
		const int ParseError = -32700;
		const int InvalidRequest = -32600;
		const int MethodNotFound = -32601;
		const int InvalidParams = -32602;
		const int ApplicationError = -32500;
		const int MaxDepth = 64;

		static readonly string [] date_formats = {
			"yyyyMMdd'T'HH':'mm':'ss", "yyyy'-'MM'-'dd'T'HH':'mm':'ss", "yyyyMMdd'T'HHmmss"
		};

		public virtual void ProcessRequest (HttpListenerContext context)
		{
			HttpListenerResponse response = context.Response;
			try {
				if (context.Request.HttpMethod != "POST") {
					response.StatusCode = 405;
					response.AddHeader ("Allow", "POST");
					return;
				}
				byte [] body = Answer (context.Request.InputStream);
				response.StatusCode = 200;
				response.ContentType = "text/xml";
				response.ContentLength64 = body.Length;
				response.OutputStream.Write (body, 0, body.Length);
			} finally {
				response.Close ();
			}
		}

		byte [] Answer (Stream input)
		{
			try {
				object result = Call (input);
				return Write (delegate (XmlWriter writer) {
					writer.WriteStartElement ("params");
					writer.WriteStartElement ("param");
					WriteValue (writer, result, 0);
					writer.WriteEndElement ();
					writer.WriteEndElement ();
				});
			} catch (XmlRpcFaultException e) {
				return Fault (e.FaultCode, e.FaultString);
			} catch (Exception e) {
				// The method's answer could not be written as XML-RPC.
				return Fault (ApplicationError, e.GetType ().Name + ": " + e.Message);
			}
		}

		object Call (Stream input)
		{
			XmlDocument doc = new XmlDocument ();
			doc.XmlResolver = null;
			try {
				doc.Load (input);
			} catch (XmlException e) {
				throw new XmlRpcFaultException (ParseError, "parse error: " + e.Message);
			}

			XmlElement root = doc.DocumentElement;
			XmlElement name_element = root == null || root.Name != "methodCall" ? null : Child (root, "methodName");
			if (name_element == null)
				throw new XmlRpcFaultException (InvalidRequest, "invalid request: no methodCall with a methodName");
			string name = name_element.InnerText.Trim ();

			List<object> args = new List<object> ();
			XmlElement params_element = Child (root, "params");
			if (params_element != null) {
				foreach (XmlElement param in Children (params_element, "param")) {
					XmlElement value = Child (param, "value");
					if (value == null)
						throw new XmlRpcFaultException (InvalidRequest, "invalid request: a param without a value");
					args.Add (ParseValue (value, 0));
				}
			}

			MethodInfo method = FindMethod (name);
			if (method == null)
				throw new XmlRpcFaultException (MethodNotFound, "method not found: " + name);

			ParameterInfo [] parameters = method.GetParameters ();
			if (parameters.Length != args.Count)
				throw new XmlRpcFaultException (InvalidParams, String.Format (
					"method {0} takes {1} parameters, the call gave {2}", name, parameters.Length, args.Count));
			object [] call_args = new object [args.Count];
			for (int i = 0; i < args.Count; i++) {
				try {
					call_args [i] = ConvertTo (args [i], parameters [i].ParameterType, 0);
				} catch (InvalidCastException e) {
					throw new XmlRpcFaultException (InvalidParams, String.Format (
						"method {0}, parameter {1}: {2}", name, i + 1, e.Message));
				}
			}

			try {
				return method.Invoke (this, call_args);
			} catch (TargetInvocationException e) {
				Exception inner = e.InnerException ?? e;
				if (inner is XmlRpcFaultException)
					throw inner;
				throw new XmlRpcFaultException (ApplicationError, inner.GetType ().Name + ": " + inner.Message);
			}
		}

		MethodInfo FindMethod (string name)
		{
			foreach (MethodInfo method in GetType ().GetMethods (BindingFlags.Public | BindingFlags.Instance)) {
				XmlRpcMethodAttribute attr = (XmlRpcMethodAttribute) Attribute.GetCustomAttribute (
					method, typeof (XmlRpcMethodAttribute));
				if (attr != null && attr.Method == name)
					return method;
			}
			return null;
		}

		// Reading the call

		static XmlElement Child (XmlElement parent, string name)
		{
			foreach (XmlNode node in parent.ChildNodes)
				if (node is XmlElement && node.Name == name)
					return (XmlElement) node;
			return null;
		}

		static IEnumerable<XmlElement> Children (XmlElement parent, string name)
		{
			foreach (XmlNode node in parent.ChildNodes)
				if (node is XmlElement && node.Name == name)
					yield return (XmlElement) node;
		}

		static object ParseValue (XmlElement value, int depth)
		{
			if (depth > MaxDepth)
				throw new XmlRpcFaultException (InvalidRequest, "invalid request: values nested too deep");

			XmlElement typed = null;
			foreach (XmlNode node in value.ChildNodes) {
				if (node is XmlElement) {
					typed = (XmlElement) node;
					break;
				}
			}
			if (typed == null)
				return value.InnerText;

			string text = typed.InnerText;
			try {
				switch (typed.Name) {
				case "string":
					return text;
				case "int":
				case "i4":
					return Int32.Parse (text.Trim (), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
				case "boolean":
					switch (text.Trim ()) {
					case "1": return true;
					case "0": return false;
					}
					throw new FormatException ("a boolean is 0 or 1, not '" + text + "'");
				case "double":
					return Double.Parse (text.Trim (), NumberStyles.Float, CultureInfo.InvariantCulture);
				case "dateTime.iso8601":
					return DateTime.ParseExact (text.Trim ().TrimEnd ('Z'), date_formats,
						CultureInfo.InvariantCulture, DateTimeStyles.None);
				case "base64":
					return Convert.FromBase64String (text);
				case "struct":
					XmlRpcStruct result = new XmlRpcStruct ();
					foreach (XmlElement member in Children (typed, "member")) {
						XmlElement member_name = Child (member, "name");
						XmlElement member_value = Child (member, "value");
						if (member_name == null || member_value == null)
							throw new FormatException ("a struct member needs a name and a value");
						result [member_name.InnerText] = ParseValue (member_value, depth + 1);
					}
					return result;
				case "array":
					List<object> items = new List<object> ();
					XmlElement data = Child (typed, "data");
					if (data != null)
						foreach (XmlElement item in Children (data, "value"))
							items.Add (ParseValue (item, depth + 1));
					return MakeArray (items);
				}
			} catch (FormatException e) {
				throw new XmlRpcFaultException (InvalidRequest, "invalid " + typed.Name + " value: " + e.Message);
			} catch (OverflowException e) {
				throw new XmlRpcFaultException (InvalidRequest, "invalid " + typed.Name + " value: " + e.Message);
			}
			throw new XmlRpcFaultException (InvalidRequest, "unsupported value type: " + typed.Name);
		}

		// Items all of one type make an array of that type; others, or none, an object[].
		static Array MakeArray (List<object> items)
		{
			Type type = items.Count > 0 ? items [0].GetType () : typeof (object);
			foreach (object item in items)
				if (item.GetType () != type)
					type = typeof (object);
			Array result = Array.CreateInstance (type, items.Count);
			for (int i = 0; i < items.Count; i++)
				result.SetValue (items [i], i);
			return result;
		}

		static object ConvertTo (object value, Type type, int depth)
		{
			if (type.IsInstanceOfType (value))
				return value;
			if (type == typeof (double) && value is int)
				return (double) (int) value;
			if (type.IsArray && value is Array) {
				Array source = (Array) value;
				Array result = Array.CreateInstance (type.GetElementType (), source.Length);
				for (int i = 0; i < source.Length; i++)
					result.SetValue (ConvertTo (source.GetValue (i), type.GetElementType (), depth + 1), i);
				return result;
			}
			if (value is XmlRpcStruct && depth < MaxDepth && !type.IsPrimitive && !type.IsAbstract
			    && (type.IsValueType || type.GetConstructor (Type.EmptyTypes) != null)) {
				object result = Activator.CreateInstance (type);
				foreach (DictionaryEntry member in (XmlRpcStruct) value) {
					FieldInfo field = type.GetField ((string) member.Key, BindingFlags.Public | BindingFlags.Instance);
					if (field != null)
						field.SetValue (result, ConvertTo (member.Value, field.FieldType, depth + 1));
				}
				return result;
			}
			throw new InvalidCastException (String.Format ("a {0} value does not fit a {1}",
				value.GetType ().Name, type.Name));
		}

		// Writing the answer

		delegate void BodyWriter (XmlWriter writer);

		static byte [] Write (BodyWriter body)
		{
			XmlWriterSettings settings = new XmlWriterSettings ();
			settings.Encoding = new UTF8Encoding (false);
			settings.NewLineHandling = NewLineHandling.Entitize;
			using (MemoryStream stream = new MemoryStream ()) {
				using (XmlWriter writer = XmlWriter.Create (stream, settings)) {
					writer.WriteStartDocument ();
					writer.WriteStartElement ("methodResponse");
					body (writer);
					writer.WriteEndElement ();
					writer.WriteEndDocument ();
				}
				return stream.ToArray ();
			}
		}

		static byte [] Fault (int code, string message)
		{
			XmlRpcStruct fault = new XmlRpcStruct ();
			fault ["faultCode"] = code;
			fault ["faultString"] = message ?? "";
			return Write (delegate (XmlWriter writer) {
				writer.WriteStartElement ("fault");
				WriteValue (writer, fault, 0);
				writer.WriteEndElement ();
			});
		}

		static void WriteValue (XmlWriter writer, object value, int depth)
		{
			if (depth > MaxDepth)
				throw new InvalidOperationException ("the answer is nested too deep");

			writer.WriteStartElement ("value");
			if (value == null) {
				// XML-RPC has no null: an empty value.
			} else if (value is string) {
				writer.WriteElementString ("string", (string) value);
			} else if (value is bool) {
				writer.WriteElementString ("boolean", (bool) value ? "1" : "0");
			} else if (value is int || value is short || value is sbyte || value is byte || value is ushort) {
				writer.WriteElementString ("i4", Convert.ToInt32 (value).ToString (CultureInfo.InvariantCulture));
			} else if (value is uint || value is long || value is ulong) {
				decimal number = Convert.ToDecimal (value);
				writer.WriteElementString (number >= Int32.MinValue && number <= Int32.MaxValue ? "i4" : "i8",
					number.ToString (CultureInfo.InvariantCulture));
			} else if (value is double || value is float || value is decimal) {
				writer.WriteElementString ("double", Convert.ToDouble (value).ToString ("R", CultureInfo.InvariantCulture));
			} else if (value is DateTime) {
				writer.WriteElementString ("dateTime.iso8601",
					((DateTime) value).ToString (date_formats [0], CultureInfo.InvariantCulture));
			} else if (value is byte []) {
				writer.WriteElementString ("base64", Convert.ToBase64String ((byte []) value));
			} else if (value is Enum) {
				writer.WriteElementString ("i4", Convert.ToInt32 (value).ToString (CultureInfo.InvariantCulture));
			} else if (value is IDictionary) {
				writer.WriteStartElement ("struct");
				foreach (DictionaryEntry member in (IDictionary) value)
					WriteMember (writer, member.Key.ToString (), member.Value, depth);
				writer.WriteEndElement ();
			} else if (value is IEnumerable) {
				writer.WriteStartElement ("array");
				writer.WriteStartElement ("data");
				foreach (object item in (IEnumerable) value)
					WriteValue (writer, item, depth + 1);
				writer.WriteEndElement ();
				writer.WriteEndElement ();
			} else {
				// Any other object: a struct of its public fields.
				writer.WriteStartElement ("struct");
				foreach (FieldInfo field in value.GetType ().GetFields (BindingFlags.Public | BindingFlags.Instance))
					WriteMember (writer, field.Name, field.GetValue (value), depth);
				writer.WriteEndElement ();
			}
			writer.WriteEndElement ();
		}

		static void WriteMember (XmlWriter writer, string name, object value, int depth)
		{
			if (value == null)
				return;
			writer.WriteStartElement ("member");
			writer.WriteElementString ("name", name);
			WriteValue (writer, value, depth + 1);
			writer.WriteEndElement ();
		}
	}
}
