using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using CookComputing.XmlRpc;
using Xunit;

namespace Brarodex.Tests
{
	// The XML-RPC stand-in's answer rules that 002's RPC services rest on: a struct argument comes
	// in as an XmlRpcStruct (struct arrays as XmlRpcStruct[], read through object[] casts), the
	// answered struct goes out with its nested arrays, and an unknown method gets a fault.
	public class XmlRpcListenerServiceTests
	{
		public class CoversService : XmlRpcListenerService
		{
			[XmlRpcMethod ("get_covers")]
			public XmlRpcStruct GetCovers (XmlRpcStruct param)
			{
				object [] urls = (object []) param ["urls"];
				XmlRpcStruct covers = new XmlRpcStruct ();
				for (int i = 0; i < urls.Length; i++) {
					XmlRpcStruct cover = (XmlRpcStruct) urls [i];
					XmlRpcStruct answer = new XmlRpcStruct ();
					answer.Add ("url", (string) cover ["url"]);
					answer.Add ("width", (int) cover ["max_width"] * 2);
					answer.Add ("error", !(bool) cover ["resize"]);
					answer.Add ("sizes", new object [] { 1, "two" });
					covers.Add ((i + 1).ToString (), answer);
				}
				return covers;
			}
		}

		static XmlDocument Call (string body)
		{
			TcpListener probe = new TcpListener (IPAddress.Loopback, 0);
			probe.Start ();
			int port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop ();

			string url = "http://127.0.0.1:" + port + "/";
			HttpListener listener = new HttpListener ();
			listener.Prefixes.Add (url);
			listener.Start ();
			try {
				IAsyncResult pending = listener.BeginGetContext (null, null);
				HttpWebRequest request = (HttpWebRequest) WebRequest.Create (url);
				request.Proxy = null;
				request.Method = "POST";
				request.ContentType = "text/xml";
				byte [] data = Encoding.UTF8.GetBytes (body);
				using (Stream stream = request.GetRequestStream ())
					stream.Write (data, 0, data.Length);
				IAsyncResult answer = request.BeginGetResponse (null, null);
				new CoversService ().ProcessRequest (listener.EndGetContext (pending));
				using (WebResponse response = request.EndGetResponse (answer)) {
					XmlDocument doc = new XmlDocument ();
					doc.Load (response.GetResponseStream ());
					return doc;
				}
			} finally {
				listener.Close ();
			}
		}

		[Fact]
		public void StructArgumentIsAnsweredWithStruct ()
		{
			XmlDocument doc = Call ("<?xml version=\"1.0\"?><methodCall><methodName>get_covers</methodName><params>"
				+ "<param><value><struct><member><name>urls</name><value><array><data>"
				+ "<value><struct><member><name>url</name><value>http://a/b.jpg</value></member>"
				+ "<member><name>resize</name><value><boolean>1</boolean></value></member>"
				+ "<member><name>max_width</name><value><i4>150</i4></value></member></struct></value>"
				+ "</data></array></value></member></struct></value></param></params></methodCall>");

			string cover = "/methodResponse/params/param/value/struct/member[name='1']/value/struct/";
			Assert.Equal ("http://a/b.jpg", doc.SelectSingleNode (cover + "member[name='url']/value/string").InnerText);
			Assert.Equal ("300", doc.SelectSingleNode (cover + "member[name='width']/value/i4").InnerText);
			Assert.Equal ("0", doc.SelectSingleNode (cover + "member[name='error']/value/boolean").InnerText);
			Assert.Equal ("two", doc.SelectSingleNode (cover + "member[name='sizes']/value/array/data/value[2]/string").InnerText);
		}

		[Fact]
		public void UnknownMethodIsAnsweredWithFault ()
		{
			XmlDocument doc = Call ("<methodCall><methodName>no_such_method</methodName><params/></methodCall>");

			Assert.Null (doc.SelectSingleNode ("/methodResponse/params"));
			Assert.Equal ("-32601", doc.SelectSingleNode (
				"/methodResponse/fault/value/struct/member[name='faultCode']/value/i4").InnerText);
		}
	}
}
