namespace Telvora.Softphone.DAL
{
    /// <summary>
    /// The extension's state as the API reports it.
    /// </summary>
    public class LiveExtState
    {
        /// <summary>
        /// True when the extension is logged in on this phone's endpoint.
        /// </summary>
        public bool Login { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Not-ready reason.
        /// </summary>
        public string NRReason { get; set; }
        /// <summary>
        /// Call waiting.
        /// </summary>
        public bool CW { get; set; }
        public bool DialLock { get; set; }
        /// <summary>
        /// Forward target.
        /// </summary>
        public string Fwd { get; set; }
        /// <summary>
        /// Mailbox messages.
        /// </summary>
        public string MbMsg { get; set; }
    }
}
