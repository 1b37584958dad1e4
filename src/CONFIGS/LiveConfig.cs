namespace Telvora.Softphone.CONFIGS
{
    /// <summary>
    /// What the phone learns or is given at run time: its endpoint, extension and public address.
    /// </summary>
    public class LiveConfig
    {
        /// <summary>
        /// Endpoint id, used as the SIP user name; fetched from the API when empty.
        /// </summary>
        public string EpId { get; set; }
        public string ExtId { get; set; }
        public string ExtPassword { get; set; }
        /// <summary>
        /// Address for the SIP Contact and SDP when set, as found by STUN.
        /// </summary>
        public string PublicIPAddress { get; set; }
    }
}
