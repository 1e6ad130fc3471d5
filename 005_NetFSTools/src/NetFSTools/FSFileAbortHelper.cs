/*
 * A one-shot abort flag: a positive timeout starts a non-repeating System.Timers.Timer whose
 * Elapsed handler sets IsAborted, and readers such as FATChain poll that flag between steps.
 */
using System;
using System.Timers;

namespace NetFSTools
{
    public class FSFileAbortHelper
    {
        private int __Timeout;
        private bool __IsAborted;

        public FSFileAbortHelper(int timeout)
        {
            __Timeout = timeout;
            // A timeout of zero or less starts no timer, so IsAborted stays false for the object's
            // whole life; Infinite relies on this.
            if (__Timeout > 0)
            {
                Timer timer = new Timer(timeout);
                timer.Elapsed += new ElapsedEventHandler(TimerForAbort_Elapsed);
                timer.AutoReset = false;
                timer.Start();
            } //if
        } //c-tor

        private void TimerForAbort_Elapsed(Object sender, ElapsedEventArgs e)
        {
            __IsAborted = true;
        }

        public bool IsAborted { get { return __IsAborted; } }

        /// <summary>
        /// Each read builds a new helper, so TimeoutDefault's 500 ms window starts when the
        /// property is read.
        /// </summary>
        public static FSFileAbortHelper Infinite { get { return new FSFileAbortHelper(0); } }
        public static FSFileAbortHelper TimeoutDefault { get { return new FSFileAbortHelper(500); } }
    } //class
}
