// Stand-in for the SIPSorcery package, which the package registry here does not serve: its log hook
// and a SIP transport over UDP only, with only the members this project calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery
{
    public static class LogFactory
    {
        private static ILoggerFactory _factory = NullLoggerFactory.Instance;

        public static void Set(ILoggerFactory factory) => _factory = factory;

        public static ILogger CreateLogger<T>() => _factory.CreateLogger<T>();
    }
}

namespace SIPSorcery.SIP
{
    public class SIPEndPoint(IPEndPoint endPoint)
    {
        public override string ToString() => "udp:" + endPoint;
    }

    public class SIPUDPChannel
    {
        internal UdpClient Client;
        public IPEndPoint ListeningEndPoint;

        public SIPUDPChannel(IPAddress listenAddress, int listenPort)
        {
            Client = new UdpClient(new IPEndPoint(listenAddress, listenPort));
            ListeningEndPoint = (IPEndPoint)Client.Client.LocalEndPoint;
        }
    }

    /// <summary>
    /// Sends requests to their Request-URI and responses to their top Via, from the first channel.
    /// </summary>
    public class SIPTransport
    {
        private readonly List<SIPUDPChannel> _channels = new List<SIPUDPChannel>();
        private readonly ILogger _logger = LogFactory.CreateLogger<SIPTransport>();

        public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task> SIPTransportRequestReceived;
        public event Func<SIPEndPoint, SIPEndPoint, SIPResponse, Task> SIPTransportResponseReceived;

        public void AddSIPChannel(SIPUDPChannel sipChannel)
        {
            _channels.Add(sipChannel);
            _ = Receive(sipChannel, new SIPEndPoint(sipChannel.ListeningEndPoint));
        }

        public List<SIPUDPChannel> GetSIPChannels() => _channels;

        public Task SendRequestAsync(SIPRequest sipRequest) => Send(sipRequest.URI.Host, sipRequest.ToString());

        public Task SendResponseAsync(SIPResponse sipResponse) => Send(sipResponse.Header.Vias[0].ContactAddress, sipResponse.ToString());

        /// <summary>
        /// Errors are logged, not thrown: UDP promises no delivery anyway.
        /// </summary>
        private Task Send(string hostPort, string text)
        {
            try
            {
                // Only a literal IP address with an optional port parses here, so a host name
                // fails and is just logged as a warning; SIPSorcery itself resolves host names
                // through DNS. Every send also leaves from the first channel, whatever the
                // destination.
                IPEndPoint dst = IPEndPoint.Parse(hostPort);
                dst.Port = dst.Port == 0 ? 5060 : dst.Port;
                _logger.LogDebug("SIP to {Dst}: {FirstLine}", dst, text[..text.IndexOf('\r')]);
                _channels[0].Client.Send(Encoding.UTF8.GetBytes(text), dst);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("SIP to {Dst} failed: {Error}", hostPort, ex.Message);
            }
            return Task.CompletedTask;
        }

        private async Task Receive(SIPUDPChannel channel, SIPEndPoint local)
        {
            while (true)
            {
                try
                {
                    UdpReceiveResult received = await channel.Client.ReceiveAsync();
                    SIPEndPoint remote = new SIPEndPoint(received.RemoteEndPoint);
                    object message = SIPMessage.Parse(Encoding.UTF8.GetString(received.Buffer));
                    await ((message is SIPRequest request ? SIPTransportRequestReceived?.Invoke(local, remote, request)
                        : SIPTransportResponseReceived?.Invoke(local, remote, (SIPResponse)message)) ?? Task.CompletedTask);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Also an ICMP error for an earlier send; a closed socket ends the loop next time.
                    _logger.LogWarning("SIP receive on {Local}: {Error}", local, ex.Message);
                }
            }
        }

        public void Shutdown() => _channels.ForEach(channel => channel.Client.Dispose());
    }
}
