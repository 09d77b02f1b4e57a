/*
 * Sends a periodic synchronization packet over UDP to every client of the parent streamer. It is
 * driven by repeated calls to Invoke, which counts them and sends on the first call and then on
 * every 126th. Each packet carries the streamer's current RTP time.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace Banshee.AirPortExpress
{
    internal class AirTunes2ControlService : IDisposable
    {
        private UdpClient client;
        private uint counter;
        private AirTunes2Streamer streamer;
        private string name;

		/// <summary>
		/// Reports the port the socket actually bound to, which matters when the constructor was
		/// given port 0 and the system chose one; returns 0 when there is no socket.
		/// </summary>
		public int Port {
			get { if (client != null) { 
					var endpoint = client.Client.LocalEndPoint as IPEndPoint; 
					return endpoint.Port;
				}
				return 0;
			}
		}
			
        
        public AirTunes2ControlService(AirTunes2Streamer parent, int port, string name)
        {
            client = new UdpClient(port);
			this.name = name;
            streamer = parent;
        }
        
        public void Dispose()
        {
            client.Close();
        }
        
        private void Synchronize()
        {
            byte[] packet = new byte[20];
            
            // Counter is 0 only before the first Invoke, so only the very first synchronization
            // packet gets 0x90 and all later ones 0x80.
            if (counter == 0) {
                packet[0] = 0x90;
            } else {
                 packet[0] = 0x80;
            }
            
            packet[1] = 0xd4;
            packet[2] = 0;
            packet[3] = 0x07;
            
            // The bytes of streamer.RTPTime are reversed on little-endian hosts so the timestamp
            // goes out big-endian, starting at byte 4.
            var timestamp = BitConverter.GetBytes(streamer.RTPTime);
            if (BitConverter.IsLittleEndian) {
                Array.Reverse(timestamp, 0, timestamp.Length);
            }
            timestamp.CopyTo(packet, 4);

            // Locking the streamer's client collection keeps the set of devices from changing
            // while packets are sent to each one's control port.
            lock (streamer.Clients) {
                foreach (var device in streamer.Clients) {
                    client.Send(packet, packet.Length, device.Device.Address.ToString(), (int)device.ControlPort);
                }
            }
        }
        
        public void Invoke()
        {
            // Trace: the first call sends and sets counter to 1; later calls raise it to 2 through
            // 126; the next call sees 126, sends, and resets to 1, so a packet goes out once every
            // 126 calls.
            if (counter >= 126 || counter == 0) {
                Synchronize();
                counter = 1;
                return;
            }
            
            counter++;
        }
    }
}
