namespace Telvora.Softphone.CONFIGS
{
    /// <summary>
    /// Where and how the Telvora server is reached.
    /// </summary>
    public class ServerConfig
    {
        public string Schema { get; set; } = "sip";
        /// <summary>
        /// Host of the SIP server.
        /// </summary>
        public string TelvoraServer { get; set; }
        /// <summary>
        /// SIP port of the server, and the local port the phone binds.
        /// </summary>
        public int DefaultSipPort { get; set; } = 5060;
        public string Protocol { get; set; } = "udp";
        public ChannelType ChannelType { get; set; } = ChannelType.UDP;
        /// <summary>
        /// STUN server as host[:port]; empty turns STUN off.
        /// </summary>
        public string StunServer { get; set; }
        /// <summary>
        /// Registration expiry in seconds.
        /// </summary>
        public int RegisterationExpiry { get; set; } = 120;
    }
}
