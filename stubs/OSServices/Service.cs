// Stand-in for the Windows service control layer: the state of a kernel-driver service, and the thread's last error code.
using System;

namespace OSServices
{
    public class Service
    {
        [ThreadStatic]
        static int __LastError;

        /// <summary>
        /// The last error code set by a call of this layer on this thread.
        /// </summary>
        public static int GetLastError()
        {
            return __LastError;
        }

        internal static void SetLastError(int error)
        {
            __LastError = error;
        }
    }
}
