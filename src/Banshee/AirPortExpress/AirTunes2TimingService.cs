/*
 * Answers timing requests on a UDP socket with NTP-style timestamps taken from a Stopwatch. Start
 * resets the clock and runs MainLoop on a lowest-priority background thread. MainLoop blocks on
 * Receive, validates each request, and replies to the sender with the echoed sequence number, a
 * reference time, a receive time and a transmit time. Stop clears the running flag, closes the
 * socket and aborts the thread. Dispose does nothing, so Stop is what releases the socket.
 */
using System;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Diagnostics;

using Hyena;

namespace Banshee.AirPortExpress
{
    internal class AirTunes2TimingService : IDisposable
    {
        /// <summary>
        /// Seconds from the NTP epoch (1900) to the Unix epoch (1970). Here it is added to the
        /// Stopwatch's elapsed time, so the timestamps count from Start plus this offset, not from
        /// wall-clock time.
        /// </summary>
        private static uint EPOCH_DELTA = 2208988800;
        
        private UdpClient client;
        private Thread timing_thread;
        private string name;
		private bool running;
        private Stopwatch clock;
        private AirTunes2Streamer streamer;
		
		public int Port {
			get { if (client != null) { 
					var endpoint = client.Client.LocalEndPoint as IPEndPoint; 
					return endpoint.Port;
				}
				return 0;
			}
		}
        
        public AirTunes2TimingService(AirTunes2Streamer parent, int port, string name)
        {
            client = new UdpClient(port);
            streamer = parent;
			this.name = name;
            clock = new Stopwatch();
        }
        
        public void Start()
        {
			// The flag is set before the thread starts so MainLoop does not exit on its first
			// check.
			running = true;
            clock.Reset();
            clock.Start();
            timing_thread = new Thread(MainLoop);
			timing_thread.Name = String.Format("AirTunes2 Timing thread {0}", name);
			timing_thread.Priority = ThreadPriority.Lowest;
            timing_thread.Start();
        }
        
        public void Stop()
        {
			// Closing the socket makes a blocked Receive throw ObjectDisposedException, and the
			// loop then sees running as false and ends.
			running = false;
            clock.Stop();
			if (client != null) 
				client.Close();
			if (timing_thread != null) {
				timing_thread.Abort();
				timing_thread = null;
			}
        }
        
        public void Dispose()
        {
			
        }
        
        private void MainLoop()
        {
			while (running)
			{
				try {
		            IPEndPoint client_endpoint = new IPEndPoint(IPAddress.Any, 0);
		            byte[] request = null;
					try {
						request = client.Receive(ref client_endpoint);
					}
					catch (ObjectDisposedException) {
						// Go back to the loop condition, which is false once Stop has run.
						continue;
					}
		
		            // The receive time is captured right after Receive and before logging, so the
		            // logging delay is not counted.
		            TimeSpan receive_timestamp = clock.Elapsed;
		            Log.DebugFormat("received a request ({0} bytes) from {1}", request.Length, client_endpoint.Address.ToString());
		
		            // Only requests starting 0x80 0xd2 get a reply. A request shorter than two
		            // bytes throws here and is logged by the general catch below.
		            if (request[0] != 0x80 || request[1] != 0xd2) {
		                Log.WarningFormat("received invalid timing request from {0}", client_endpoint.Address.ToString());
		            }
		            else {
		                /* magic numbers:
		                    0-1 - constants: 80 d3
		                    2-3 - sequence number (as returned in source's request)
		                    4-7 - padding
		                    8-15 - reference time   
		                    16-23 - receive time
		                    24-31 - send time
		                 */
		
		                byte[] response = new byte[32];
		                Array.Clear(response, 0, response.Length);
		
		                response[0] = 0x80;
		                response[1] = 0xd3;
		                response[2] = request[2];
		                response[3] = request[3];
		
                        // The requester's send time (bytes 24-31) is echoed into the
                        // reference-time slot (bytes 8-15).
                        Buffer.BlockCopy(request, 24, response, 8, 8);
		
		                byte[] seconds = new byte[4];
		                byte[] fractions = new byte[4];
		
		                /* receive time */
		                receive_timestamp += TimeSpan.FromSeconds(EPOCH_DELTA);
		                // Example: 1.5 s elapsed gives 2208988801.5; seconds are 2208988801, and
		                // the fraction 0.5 × 4294967295 = 2147483647.5 truncates to 2147483647.
		                var ntp_time = new decimal(receive_timestamp.TotalSeconds);
		                var fraction = ntp_time - decimal.Truncate(ntp_time);
		                fraction *= new decimal(uint.MaxValue);
		
		                seconds = BitConverter.GetBytes(decimal.ToUInt32(decimal.Truncate(ntp_time)));
		                fractions = BitConverter.GetBytes(decimal.ToUInt32(fraction));
		
		                // NTP fields are big-endian, so the bytes are reversed on little-endian
		                // hosts.
		                if(BitConverter.IsLittleEndian) {
		                    Array.Reverse(seconds);
		                    Array.Reverse(fractions);
		                }
		                
		                Buffer.BlockCopy(seconds, 0, response, 16, 4);
		                Buffer.BlockCopy(fractions, 0, response, 20, 4);
		                
		                /* transmit time */
		                TimeSpan transmit_timestamp = clock.Elapsed + TimeSpan.FromSeconds(EPOCH_DELTA);
		                // The transmit time is read again just before sending, so it is later than
		                // the receive time, with the same conversion.
		                ntp_time = new decimal(transmit_timestamp.TotalSeconds);
		                fraction = ntp_time - decimal.Truncate(ntp_time);
		                fraction *= new decimal(uint.MaxValue);
		
		                seconds = BitConverter.GetBytes(decimal.ToUInt32(decimal.Truncate(ntp_time)));
		                fractions = BitConverter.GetBytes(decimal.ToUInt32(fraction));
		
		                if(BitConverter.IsLittleEndian) {
		                    Array.Reverse(seconds);
		                    Array.Reverse(fractions);
		                }
		                
		                Buffer.BlockCopy(seconds, 0, response, 24, 4);
		                Buffer.BlockCopy(fractions, 0, response, 28, 4);
		                
		                /* send the packet */
						try {
		                	// Send failures are swallowed so the loop keeps serving later
		                	// requests.
		                	client.Send(response, response.Length, client_endpoint);
						} catch {};
		            }
				}
				catch (ThreadAbortException) {}
				catch (Exception e) {
					// Any other failure is logged and the loop continues while running is true.
					Log.Exception(e);
				}
        	}
        }
    }
}
