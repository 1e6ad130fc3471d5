namespace Logger
{
    /// <summary>
    /// Severity of a log line. The ls-prefixed and short names are the same levels under older names.
    /// </summary>
    public enum LogSeverity
    {
        Verbose,
        Debug,
        Information,
        Info = Information,
        Special,
        lsSpecial = Special,
        Error,
        lsError = Error
    }
}
