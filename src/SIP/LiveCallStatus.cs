namespace Telvora.Softphone.SIP
{
    /// <summary>
    /// The state of the phone's one call.
    /// </summary>
    public enum LiveCallStatus
    {
        Idle,
        Dialing,
        TryDialing,
        Ringing,
        Connected,
        Hold
    }
}
