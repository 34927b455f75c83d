namespace Pelogic.Logging
{
    /// <summary>
    /// Ordered from least to most verbose: a logger set to a level writes that level and every
    /// level above it in this list.
    /// </summary>
    public enum PelogicLogLevel
    {
        Error,
        Normal,
        Info,
        Debug
    }
}
