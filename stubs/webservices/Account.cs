// Part of the web services stand-in (see Server.cs): the account service's JSON addresses under
// /account/1.0/: the sign-in of the users in data/users.xml, and the statistics service, which
// registers instances, opens activities and keeps the statistics posted (see Store).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace WebServices
{
	public static class Account
	{
		static List<XElement> users;

		public static void Load ()
		{
			users = Program.LoadData ("users.xml").Elements ("user").ToList ();
		}

		// GET  user/NAME (Basic authorization NAME:PASSWORD)   {"response":"OK","user":{...}}, or 401 {"response":"NOK"}
		// POST instance   {"instance":{"iid":...,...}}         {"response":"OK","instance":{the instance}}
		// POST activity   {"activity":{"instance":{"iid":...},"version":...}}
		//                 {"response":"OK","activity":{"id":N,"ip","version","activity_date","instance":{...}}},
		//                 or 404 {"response":"NOK"} for an instance that was never registered
		// POST statistics {"usages":[...],"playbacks":[...]}   {"response":"OK","usages":N,"playbacks":M},
		//                 or 404 {"response":"NOK"} when an entry's "instance" was never registered
		// A body that is no such JSON object gets 400 {"response":"NOK"}.
		public static Reply Handle (Request request)
		{
			string what = request.Path.Substring ("/account/1.0/".Length).Trim ('/');
			if (what.StartsWith ("user/") && request.Method == "GET")
				return SignIn (request, what.Substring ("user/".Length));
			if (what != "instance" && what != "activity" && what != "statistics")
				return null;
			if (request.Method != "POST")
				return Reply.Error (405, "POST only");

			Dictionary<string, object> body;
			try {
				body = Store.Serializer.DeserializeObject (request.BodyText) as Dictionary<string, object>;
			} catch (ArgumentException e) {
				return Nok (400, "The body is not JSON: " + e.Message);
			}
			if (body == null)
				return Nok (400, "The body is not a JSON object");
			if (what == "instance")
				return RegisterInstance (request, body);
			if (what == "activity")
				return OpenActivity (request, body);
			return KeepStatistics (request, body);
		}

		static Reply Nok (int status, string error)
		{
			Reply reply = Reply.Json (new Dictionary<string, object> { { "response", "NOK" }, { "error", error } });
			reply.Status = status;
			return reply;
		}

		static Reply Ok (string key, object value)
		{
			return Reply.Json (new Dictionary<string, object> { { "response", "OK" }, { key, value } });
		}

		static Reply SignIn (Request request, string name)
		{
			XElement user = users.FirstOrDefault (u => Program.Attr (u, "username") == request.User);
			if (user == null || Program.Attr (user, "password") != request.Password || name != request.User)
				return Nok (401, "Wrong user or password");

			Dictionary<string, object> account = new Dictionary<string, object> ();
			foreach (string field in new[] { "id", "validated", "active", "step", "wallet" })
				account[field] = Program.IntAttr (user, field);
			foreach (string field in new[] { "username", "email", "name", "picture", "country", "language" })
				account[field] = Program.Attr (user, field);
			account["ip"] = request.ClientIp;
			return Ok ("user", account);
		}

		static Dictionary<string, object> Object (Dictionary<string, object> parent, string key)
		{
			object value;
			return parent.TryGetValue (key, out value) ? value as Dictionary<string, object> : null;
		}

		static string Text (Dictionary<string, object> parent, string key)
		{
			object value;
			return parent != null && parent.TryGetValue (key, out value) && value != null ? value.ToString () : "";
		}

		// The latest registration of an instance id, or null.
		static Dictionary<string, object> FindInstance (string iid)
		{
			return Store.All ("instances").LastOrDefault (i => Text (i, "iid") == iid);
		}

		static Reply RegisterInstance (Request request, Dictionary<string, object> body)
		{
			Dictionary<string, object> instance = Object (body, "instance");
			if (instance == null || Text (instance, "iid") == "")
				return Nok (400, "instance.iid is missing");
			Dictionary<string, object> record = new Dictionary<string, object> (instance);
			record["received"] = DateTime.UtcNow.ToString ("o");
			record["client_ip"] = request.ClientIp;
			Store.Add ("instances", record);
			return Ok ("instance", instance);
		}

		static Reply OpenActivity (Request request, Dictionary<string, object> body)
		{
			Dictionary<string, object> activity = Object (body, "activity");
			string iid = activity == null ? "" : Text (Object (activity, "instance"), "iid");
			if (iid == "")
				return Nok (400, "activity.instance.iid is missing");
			Dictionary<string, object> instance = FindInstance (iid);
			if (instance == null)
				return Nok (404, "Unknown instance " + iid);

			Dictionary<string, object> record;
			lock (typeof (Account)) {
				record = new Dictionary<string, object> {
					{ "id", Store.All ("activities").Count + 1 },
					{ "iid", iid },
					{ "version", Text (activity, "version") },
					{ "ip", request.ClientIp },
					{ "activity_date", DateTime.UtcNow.ToString ("yyyy-MM-dd HH:mm:ss") } };
				Store.Add ("activities", record);
			}
			Dictionary<string, object> answer = new Dictionary<string, object> (record);
			answer.Remove ("iid");
			answer["instance"] = instance.Where (f => f.Key != "received" && f.Key != "client_ip").ToDictionary (f => f.Key, f => f.Value);
			return Ok ("activity", answer);
		}

		static Reply KeepStatistics (Request request, Dictionary<string, object> body)
		{
			object[] usages = body.ContainsKey ("usages") ? body["usages"] as object[] : null;
			object[] playbacks = body.ContainsKey ("playbacks") ? body["playbacks"] as object[] : null;
			if (usages == null && playbacks == null)
				return Nok (400, "Neither usages nor playbacks");
			foreach (object entry in (usages ?? new object[0]).Concat (playbacks ?? new object[0])) {
				string iid = Text (entry as Dictionary<string, object>, "instance");
				if (FindInstance (iid) == null)
					return Nok (404, "Unknown instance " + iid);
			}
			Store.Add ("statistics", new Dictionary<string, object> {
				{ "received", DateTime.UtcNow.ToString ("o") },
				{ "client_ip", request.ClientIp },
				{ "usages", usages ?? new object[0] },
				{ "playbacks", playbacks ?? new object[0] } });
			Dictionary<string, object> answer = new Dictionary<string, object> {
				{ "response", "OK" }, { "usages", usages == null ? 0 : usages.Length }, { "playbacks", playbacks == null ? 0 : playbacks.Length } };
			return Reply.Json (answer);
		}
	}
}
