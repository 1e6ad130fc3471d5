/*
 * Lifecycle states of a thread job, from Unititialized through Working and Paused to Stopped.
 */
namespace Common
{
    public enum ManageableThreadJobState
    {
        Unititialized,
        Working,
        Paused,
        Stopped
    }
}
