using System;

namespace Common
{
    /// <summary>
    /// Marks a job class that may be paused and resumed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ManageableJobPausableAttribute : Attribute
    { }
}
