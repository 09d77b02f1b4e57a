// Stand-in for the CookComputing.XmlRpc library (XML-RPC.NET), which no registry serves, written
// from the project's callers: the base of the RPC service classes that the Brarodex extension's XmlRpcServer
// hands each HttpListenerContext to. It reads the XML-RPC methodCall from the request body, calls
// the public method whose [XmlRpcMethod] names it, and writes the methodResponse or a fault.
//
// Values read: string, int/i4, boolean, double, struct (XmlRpcStruct), array (object[]); a value
// without a type element is a string. Values written: the method's int, and the fault's struct.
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
					WriteValue (writer, result);
					writer.WriteEndElement ();
					writer.WriteEndElement ();
				});
			} catch (XmlRpcFaultException e) {
				return Fault (e.FaultCode, e.FaultString);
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
					args.Add (ParseValue (value));
				}
			}

			MethodInfo method = FindMethod (name);
			if (method == null)
				throw new XmlRpcFaultException (MethodNotFound, "method not found: " + name);

			ParameterInfo [] parameters = method.GetParameters ();
			if (parameters.Length != args.Count)
				throw new XmlRpcFaultException (InvalidParams, String.Format (
					"method {0} takes {1} parameters, the call gave {2}", name, parameters.Length, args.Count));
			for (int i = 0; i < args.Count; i++) {
				if (!parameters [i].ParameterType.IsInstanceOfType (args [i]))
					throw new XmlRpcFaultException (InvalidParams, String.Format ("method {0}, parameter {1}: a {2} value does not fit a {3}",
						name, i + 1, args [i].GetType ().Name, parameters [i].ParameterType.Name));
			}

			try {
				return method.Invoke (this, args.ToArray ());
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
				// Only an attribute whose Method equals the name is matched here, so a method
				// marked [XmlRpcMethod] without a name is never found; XML-RPC.NET serves such a
				// method under its own name.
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

		static object ParseValue (XmlElement value)
		{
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
				case "struct":
					XmlRpcStruct result = new XmlRpcStruct ();
					foreach (XmlElement member in Children (typed, "member")) {
						XmlElement member_name = Child (member, "name");
						XmlElement member_value = Child (member, "value");
						if (member_name == null || member_value == null)
							throw new FormatException ("a struct member needs a name and a value");
						result [member_name.InnerText] = ParseValue (member_value);
					}
					return result;
				case "array":
					List<object> items = new List<object> ();
					XmlElement data = Child (typed, "data");
					if (data != null)
						foreach (XmlElement item in Children (data, "value"))
							items.Add (ParseValue (item));
					return items.ToArray ();
				}
			} catch (FormatException e) {
				throw new XmlRpcFaultException (InvalidRequest, "invalid " + typed.Name + " value: " + e.Message);
			} catch (OverflowException e) {
				throw new XmlRpcFaultException (InvalidRequest, "invalid " + typed.Name + " value: " + e.Message);
			}
			// Types such as dateTime.iso8601 and base64, which XML-RPC.NET reads, end here as a
			// fault in this stub.
			throw new XmlRpcFaultException (InvalidRequest, "unsupported value type: " + typed.Name);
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
				WriteValue (writer, fault);
				writer.WriteEndElement ();
			});
		}

		// The method's int, or the fault's struct of an int and a string.
		static void WriteValue (XmlWriter writer, object value)
		{
			writer.WriteStartElement ("value");
			if (value is int) {
				writer.WriteElementString ("i4", ((int) value).ToString (CultureInfo.InvariantCulture));
			} else if (value is string) {
				writer.WriteElementString ("string", (string) value);
			} else {
				writer.WriteStartElement ("struct");
				foreach (DictionaryEntry member in (IDictionary) value) {
					writer.WriteStartElement ("member");
					writer.WriteElementString ("name", member.Key.ToString ());
					WriteValue (writer, member.Value);
					writer.WriteEndElement ();
				}
				writer.WriteEndElement ();
			}
			writer.WriteEndElement ();
		}
	}
}
