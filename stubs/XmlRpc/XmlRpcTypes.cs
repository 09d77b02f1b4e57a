// Stand-in for the CookComputing.XmlRpc library (XML-RPC.NET), which no registry serves, written
// from the project's callers: the struct type, the method attribute and the fault exception that
// the Brarodex extension's RPC services (src/Banshee/Brarodex) use.
using System;
using System.Collections;

namespace CookComputing.XmlRpc
{
	// An XML-RPC struct: member names to values. The callers also treat it as a Hashtable.
	public class XmlRpcStruct : Hashtable
	{
	}

	// Names the XML-RPC method that a public method of an XmlRpcListenerService answers.
	[AttributeUsage (AttributeTargets.Method)]
	public class XmlRpcMethodAttribute : Attribute
	{
		public XmlRpcMethodAttribute (string method)
		{
			Method = method;
		}

		public string Method { get; private set; }
	}

	// Thrown by a service method to answer with a fault carrying this code and string.
	public class XmlRpcFaultException : Exception
	{
		public XmlRpcFaultException (int faultCode, string faultString)
			: base (faultString)
		{
			FaultCode = faultCode;
			FaultString = faultString;
		}

		public int FaultCode { get; private set; }

		public string FaultString { get; private set; }
	}
}
