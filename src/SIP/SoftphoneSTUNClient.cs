using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Telvora.Softphone.SIP
{
    /// <summary>
    /// Finds the phone's public address with STUN Binding requests (RFC 5389).
    /// </summary>
    public class SoftphoneSTUNClient(TelvoraSoftphone phone)
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public event Action<IPAddress> PublicIPAddressDetected;

        /// <summary>
        /// Asks ServerConfig.StunServer (host[:port], 3478 by default) again and again, in the
        /// background, until it answers or Stop is called.
        /// </summary>
        public void Run()
        {
            string[] server = phone.ServerConfig.StunServer.Split(':');
            byte[] request = new byte[20];
            request[1] = 1; // Binding request, no attributes
            BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), 0x2112A442); // magic cookie
            RandomNumberGenerator.Fill(request.AsSpan(8)); // transaction id
            Task.Run(async () =>
            {
                using UdpClient udp = new UdpClient();
                while (!_cts.IsCancellationRequested)
                {
                    try
                    {
                        await udp.SendAsync(request, server[0], server.Length > 1 ? int.Parse(server[1]) : 3478);
                        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                        timeout.CancelAfter(1000);
                        byte[] response = (await udp.ReceiveAsync(timeout.Token)).Buffer;
                        // In a success response to this request, the attributes after the 20-byte header
                        // are walked to an IPv4 XOR-MAPPED-ADDRESS (type 0x0020, family 1).
                        for (int i = 20; response[0] == 1 && response[1] == 1 && response.AsSpan(4, 16).SequenceEqual(request.AsSpan(4)) && i + 12 <= response.Length;
                            i += 4 + ((response[i + 2] << 8 | response[i + 3]) + 3 & ~3))
                        {
                            if (response[i] == 0 && response[i + 1] == 0x20 && response[i + 5] == 1)
                            {
                                PublicIPAddressDetected?.Invoke(new IPAddress(response.Skip(i + 8).Take(4).Select((b, j) => (byte)(b ^ request[4 + j])).ToArray()));
                                return;
                            }
                        }
                    }
                    catch (Exception) { } // no answer in time, or the server is not up
                    await Task.Delay(1000);
                }
            });
        }

        public void Stop()
        {
            _cts.Cancel();
        }
    }
}
