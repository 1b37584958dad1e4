namespace Telvora.Softphone.CONFIGS
{
    /// <summary>
    /// The SIP transport channel.
    /// </summary>
    public enum ChannelType
    {
        UDP
    }
}
