namespace Common
{
    /// <summary>
    /// How a job ended (None while it runs).
    /// </summary>
    public enum JobCompleteonStatus
    {
        None,
        Complete,
        Stop,
        Error
    }
}
