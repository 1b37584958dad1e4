using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SIPSorcery.SIP;
using Telvora.Softphone.CONFIGS;

namespace Telvora.Softphone.SIP
{
    /// <summary>
    /// Owns the phone's SIP transport, and sees each incoming request before SipClient does.
    /// UDP is the only channel type.
    /// </summary>
    public class SIPTransportManager(TelvoraSoftphone phone, int port, ChannelType channelType)
    {
        public SIPTransport SipTransport { get; private set; }

        #region EVENTS
        /// <summary>
        /// Asked for each new INVITE; false answers it 486.
        /// </summary>
        public event Func<SIPRequest, bool> IncomingCall;
        public event Action<SIPRequest> CancelRequestReceived;
        public event Action<string, string> RemotePartyIdReceived;
        #endregion EVENTS

        /// <summary>
        /// Binds the port on the local address that routes to the server, not on Any: a server on
        /// this machine may hold the same port on another loopback address.
        /// </summary>
        public void Start()
        {
            using Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            probe.Connect(phone.ServerConfig.TelvoraServer, phone.ServerConfig.DefaultSipPort);
            SipTransport = new SIPTransport();
            SipTransport.AddSIPChannel(new SIPUDPChannel(((IPEndPoint)probe.LocalEndPoint).Address, port));
            SipTransport.SIPTransportRequestReceived += OnRequest;
        }

        public void Stop()
        {
            SipTransport?.Shutdown();
        }

        /// <summary>
        /// A new INVITE is one with no To tag yet.
        /// </summary>
        private Task OnRequest(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest req)
        {
            if (req.Method == SIPMethodsEnum.INVITE && req.Header.To.ToTag == null)
            {
                foreach ((bool found, string number, string name) in req.Header.UnknownHeaders.ConvertAll(TelvoraSoftphone.GetRemotePartyId))
                {
                    if (found)
                    {
                        RemotePartyIdReceived?.Invoke(number, name);
                    }
                }

                if (IncomingCall?.Invoke(req) == false)
                {
                    return SipTransport.SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.BusyHere, null));
                }
            }
            else if (req.Method == SIPMethodsEnum.CANCEL)
            {
                CancelRequestReceived?.Invoke(req);
            }
            return Task.CompletedTask;
        }
    }
}
