namespace Telvora.Softphone.CONFIGS
{
    public class ClientConfig
    {
        /// <summary>
        /// Seconds between extension state polls; 0 or less turns polling off.
        /// </summary>
        public int RefreshInterval { get; set; } = 15;
    }
}
