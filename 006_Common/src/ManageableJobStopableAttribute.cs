using System;

namespace Common
{
    /// <summary>
    /// Marks a job class that may be stopped.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ManageableJobStopableAttribute : Attribute
    { }
}
