namespace Telvora.Softphone.LOGGING
{
    /// <summary>
    /// Log levels from the most to the least severe; an entry passes when its value is at most
    /// the Logger's.
    /// </summary>
    public enum Level
    {
        Error,
        Failure,
        Release,
        Debug,
        All
    }
}
