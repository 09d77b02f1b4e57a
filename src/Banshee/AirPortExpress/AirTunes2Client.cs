/*
 * Streams audio over RTP on UDP to a set of receivers. AirTunes2Streamer owns the client list, the
 * control and timing services, and the sequence number and RTP time that every client writes into
 * its packet headers. Each PushAudioBuffer hands one buffer to every client and then advances both
 * counters. A client negotiates through ANNOUNCE, SETUP and RECORD requests and opens a UDP socket
 * to the receiver's server port only in Prepare. After that, SendSamples can wrap each buffer in a
 * header, encrypt it for some devices and send it.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

using Hyena;

namespace Banshee.AirPortExpress {
	public class AirTunes2Streamer : IDisposable
	{
		private List<AirTunes2Client> clients;
		private AirTunes2ControlService control_service;
		private AirTunes2TimingService timing_service;
		private string name;

		public List<AirTunes2Client> Clients {
			get { return clients; }
		}

		/// <summary>
		/// All clients share these values: SendSamples reads both when building headers and Record
		/// reports StreamSequence, so they change only after a whole push. Both start at random
		/// values.
		/// </summary>
		public ushort StreamSequence;
		public uint RTPTime;

		/// <summary>
		/// Returns zero until Start creates the timing service, and again after Stop.
		/// </summary>
		public int TimingPort {
			get {
				if (timing_service != null) {
					return timing_service.Port;
				}

				return 0;
			}
		}

		public int ControlPort {
			get {
				if (control_service != null) {
					return control_service.Port;
				}

				return 0;
			}
		}

		public AirTunes2Streamer (string name)
		{
			this.name = name;
			clients = new List<AirTunes2Client> ();
			Random rand = new Random ();
			StreamSequence = (ushort) rand.Next (ushort.MaxValue);
			RTPTime = (uint) rand.Next (Int32.MaxValue);
		}

		public void Dispose ()
		{
			// This loops over a copy because Remove changes the list, and the streamer setter
			// disconnects each removed client.
			foreach (AirTunes2Client client in clients.ToArray ()) {
				Remove (client);
			}
			clients.Clear ();
		}

		public void Start ()
		{
			// Start must run before PushAudioBuffer, which invokes the control service. Only the
			// timing service is started here.
			control_service = new AirTunes2ControlService (this, 0, name);
			timing_service = new AirTunes2TimingService (this, 0, name);

			timing_service.Start ();
		}

		public void Stop ()
		{
			if (control_service != null) {
				control_service.Dispose ();
				control_service = null;
			}
			if (timing_service != null) {
			    timing_service.Stop ();
				timing_service.Dispose ();
				timing_service = null;
			}
		}

		public void Add (AirTunes2Client client)
		{
			lock (clients) {
				// Setting the client's streamer first disconnects it from any earlier session.
				client.AirTunes2Streamer = this;
				clients.Add (client);
			}
		}

		public void Remove (AirTunes2Client client)
		{
			lock (clients) {
				clients.Remove (client);
				client.AirTunes2Streamer = null;
			}
		}

		/// <summary>
		/// This needs Start first. Every client gets the buffer under the lock, so Add and Remove
		/// cannot change the list mid-send.
		/// </summary>
		public void PushAudioBuffer (byte [] buffer, int size, bool compressed, ulong timestamp, bool first)
		{
			control_service.Invoke ();

			lock (clients) {
				foreach (AirTunes2Client client in clients) {
					client.SendSamples (buffer, 0, size, timestamp, first);
				}
			}

			try {
				// The sequence wraps by catching the checked overflow, so 65535 becomes 0.
				StreamSequence = checked ((ushort) (StreamSequence + 1));
			} catch (OverflowException) {
				StreamSequence = 0;
			}
			try {
				// RTP time advances by 352 per push, so 1000 becomes 1352. A sum past
				// uint.MaxValue resets to 0 instead of wrapping modulo.
				RTPTime = checked (RTPTime + 352);
			} catch (OverflowException) {
				RTPTime = 0;
			}
		}
	}

	public class AirTunes2Client : AirPortExpressClient
	{
		private ushort server_port;
		private ushort timing_port;
		private ushort control_port;
		private AirTunes2Streamer streamer;
		private UdpClient stream_socket;

		public ushort ControlPort {
			get { return control_port; }
		}

		public ushort TimingPort {
			get { return timing_port; }
		}

		public AirTunes2Client (AirPortExpressDevice device) : this (device, 0)
		{
		}

		public AirTunes2Client (AirPortExpressDevice device, double volume) : base (device, volume)
		{
		}

		public AirTunes2Streamer AirTunes2Streamer {
			get { return streamer; }
			// Changing the streamer tears down the socket and session first, so the client must be
			// prepared again after Add or Remove.
			set {
				Disconnect ();
				streamer = value;
			}
		}

		private void AnnounceSDP ()
		{
			// The key and IV come from the base class cipher, and the key is passed through
			// RSAEncrypt. Base64 '=' padding is stripped from the key, the IV and the challenge.
			string b64_key = Convert.ToBase64String (RSAEncrypt (alg.Key));
			string b64_iv = Convert.ToBase64String (alg.IV);

			const string format = 
				"v=0\r\n" +
				"o=iTunes {0} 0 IN IP4 {1}\r\n" +
				"s=iTunes\r\n" +
				"c=IN IP4 {2}\r\n" +
				"t=0 0\r\n" +
				"m=audio 0 RTP/AVP 96\r\n" +
				"a=rtpmap:96 AppleLossless\r\n" +
				"a=fmtp:96 4096 0 16 40 10 14 2 255 0 0 44100\r\n" +
				"a=rsaaeskey:{3}\r\n" +
				"a=aesiv:{4}\r\n";

			string data = String.Format (format,
										 session_id,
										 local_host,
										 address,
										 b64_key.Replace ("=", ""),
										 b64_iv.Replace ("=", ""));
			WebHeaderCollection headers = new WebHeaderCollection ();
			headers.Set ("Apple-Challenge", challenge.Replace ("=", ""));

			ExecRequest ("ANNOUNCE", "application/sdp", data, headers, true);
		}

		protected override Hashtable Setup ()
		{
			WebHeaderCollection headers = new WebHeaderCollection ();
			// Without a streamer, the fixed ports 56002 and 56003 are advertised.
			if (streamer != null) {
				headers.Set ("Transport",
							 String.Format ("RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port={0};timing_port={1}",
											streamer.ControlPort,
											streamer.TimingPort));
			} else {
				headers.Set ("Transport", String.Format("RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port=56002;timing_port=56003"));
			}
			Hashtable response = ExecRequest ("SETUP", null, null, headers, true);

			// Session and Transport are both required, and a missing one aborts with an exception.
			if (!response.ContainsKey ("Session")) {
				throw new Exception ("SETUP: no Session key in response");
			}

			session = (string) response ["Session"];

			if (!response.ContainsKey ("Transport")) {
				throw new Exception ("SETUP: no Transport key in response");
			}

			string transport = (string) response ["Transport"];

			// Transport is split on ';' and then on '='. For example,
			// "RTP/AVP/UDP;unicast;server_port=6000;control_port=6001" sets server_port 6000 and
			// control_port 6001, and fields without '=' are skipped. An unparsable number logs a
			// warning and keeps the old value.
			string[] fields = transport.Split (new char [] {';'});
			foreach (string field in fields) {
				string[] split = field.Split (new char [] {'='});
				if (split.Length >= 2 && split [0] == "server_port") {
					try {
						server_port = Convert.ToUInt16 (split [1]);
					} catch {
						Log.WarningFormat ("failed converting server_port string {0} to ushort", split [1]);
					}
				} else if (split.Length >= 2 &&  split [0] == "timing_port") {
					try {
						timing_port = Convert.ToUInt16 (split [1]);
					} catch {
						Log.WarningFormat ("failed converting timing_port string {0} to ushort", split [1]);
					}
				} else if (split.Length >= 2 &&  split [0] == "control_port") {
					try {
						control_port = Convert.ToUInt16 (split [1]);
					} catch {
						Log.WarningFormat ("failed converting control_port string {0} to ushort", split [1]);
					}
				}
			}

			// For example, "connected; type=analog" sets JackConnected and, because the type is
			// not digital, JackType.Analogic.
			if (response.ContainsKey ("Audio-Jack-Status")) {
				fields = response ["Audio-Jack-Status"].ToString ().Split (new char [] {';'});
				foreach (string field in fields) {
					string[] split = field.Split (new char [] {'='});
					if (split.Length == 1 && split [0].Trim ().ToLower () == "connected") {
						Device.JackConnected = true;
					} else if (split.Length >= 2 && split [0].Trim ().ToLower () == "type") {
						if (split [1].Trim ().ToLower() == "digital") {
							Device.JackType = JackType.Digital;
						} else {
							Device.JackType = JackType.Analogic;
						}
					}
				}
			}

			return response;
		}

		protected override void Record ()
		{
			WebHeaderCollection headers = new WebHeaderCollection ();
			headers.Set ("Range", "npt=0-");
			// This reports the streamer's current sequence, so a streamer must be set before
			// Record.
			headers.Set ("RTP-Info", String.Format ("seq={0};rtptime=0", streamer.StreamSequence));

			ExecRequest ("RECORD", null, null, headers, true);
		}

		public override void Connect ()
		{
			// Any state past Idle makes this a no-op.
			if (state > AirPortExpressClientState.Idle) {
				return;
			}

			if (!Connected) {
				base.Connect ();
			}

			AnnounceSDP ();
			Setup ();

			state = AirPortExpressClientState.Setup;
		}

		public override void Prepare ()
		{
			// Each call starts a fresh session. State becomes Record only when the UDP socket
			// connects to the server port; a SocketException leaves it where Connect put it.
			Disconnect ();
			Connect ();
			Record ();

			stream_socket = new UdpClient ();
			try {
				stream_socket.Connect (address, server_port);
				
				state = AirPortExpressClientState.Record;
			} catch (SocketException) {}		
		}

		public override void Disconnect ()
		{
			if (stream_socket != null) {
				stream_socket.Close ();
				stream_socket = null;
			}

			base.Disconnect ();
		}

		private void SampleWriteCallback (IAsyncResult result)
		{
			// AsyncState carries the socket that was passed to BeginSend.
			UdpClient c = (UdpClient) result.AsyncState;
			if (c != null) {
				c.EndSend (result);
			}
		}

		public override void SendSamples (byte [] samples, int offset, int count, ulong timestamp, bool first)
		{
			// The header is 12 bytes, and for the first packet only the second byte differs, by
			// its high bit.
			byte [] rtpHeader = new byte [] {
				0x80,
				first ? (byte) 0xe0 : (byte)0x60,
				0x00, 0x00,
				0x00, 0x00, 0x00, 0x00,
				0x00, 0x00, 0x00, 0x00
			};
												
			// Bytes 2-3 hold the sequence and bytes 4-7 the RTP time, both big-endian, while bytes
			// 8-11 stay zero. On little-endian hosts the bytes are reversed, so sequence 0x1234 is
			// written as 12 34.
			byte [] num = BitConverter.GetBytes (streamer.StreamSequence);
			if (BitConverter.IsLittleEndian) {
				Array.Reverse (num, 0, num.Length);
			}
			num.CopyTo (rtpHeader, 2);
			
			num = BitConverter.GetBytes (streamer.RTPTime);
			if (BitConverter.IsLittleEndian) {
				Array.Reverse (num, 0, num.Length);
			}
			num.CopyTo (rtpHeader, 4);
			
			byte [] buffer = new byte [count + rtpHeader.Length];
			
			rtpHeader.CopyTo (buffer, 0);
			Buffer.BlockCopy (samples, offset, buffer, rtpHeader.Length, count);

			// Only the payload after the header is encrypted, and only for AirPortExpress devices.
			if (Device.DeviceType == AirPortExpressDeviceType.AirPortExpress) {
				EncryptBuffer (buffer, rtpHeader.Length, count);
			}
	
			// This needs the socket from a successful Prepare.
			stream_socket.BeginSend (buffer, buffer.Length, new AsyncCallback (SampleWriteCallback), stream_socket);
		}

	}
}
