/*
 * Progress bookkeeping for a ManagableThreadJob: a subclass calls SetupActionAndIncrement as each
 * action begins and SetupPercent as it goes. Both pass a stopwatch throttle before
 * OnReportProgress is raised through SyncronizedCall. DoOnStart clears the counters and the
 * stopwatch, so each run starts again from action 0.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Common
{
    /// <summary>
    /// A job that counts its actions and the percent done of the current one. The job thread reports them
    /// when they change, at most once per ReportPeriod ms, and once more when the job ends.
    /// </summary>
    public abstract class ReportableThreadJob : ManagableThreadJob
    {
        public delegate void ReportProgressProc(ReportableThreadJob Job, string Action, uint ActionNumber, uint TotalActions, uint Percent);

        public event ReportProgressProc OnReportProgress;

        readonly int __ReportPeriod;
        readonly Stopwatch __SinceReport = new Stopwatch();
        volatile string __CurrentAction = "";
        uint __ActionNumber;
        uint __Percent;

        public ReportableThreadJob(uint TotalActions, int ReportPeriod)
        {
            this.TotalActions = TotalActions;
            __ReportPeriod = ReportPeriod;
        }

        public uint TotalActions { get; set; }

        public string CurrentAction
        {
            get { return __CurrentAction; }
        }

        public uint ActionNumber
        {
            get { return __ActionNumber; }
        }

        public uint Percent
        {
            get { return __Percent; }
        }

        protected void SetupActionAndIncrement(string ActionName)
        {
            __CurrentAction = ActionName;
            __Percent = 0;
            // Action numbers start at 1: the first call moves the counter from 0 to 1.
            Interlocked.Increment(ref __ActionNumber);
            ReportIfDue();
        }

        protected void SetupPercent(uint Percent)
        {
            // Values above 100 are clamped, so SetupPercent(150) reports 100.
            __Percent = Math.Min(Percent, 100);
            ReportIfDue();
        }

        protected override void DoOnStart()
        {
            __ActionNumber = 0;
            __Percent = 0;
            __CurrentAction = "";
            __SinceReport.Reset();
        }

        protected override void DoOnFinish()
        {
            Report();
        }

        void ReportIfDue()
        {
            // The stopwatch is stopped after construction and after DoOnStart's Reset, so the
            // first report of a run always goes out and starts the timing. After that, calls
            // within ReportPeriod ms of the last report are dropped, not queued.
            if (__SinceReport.IsRunning && __SinceReport.ElapsedMilliseconds < __ReportPeriod)
                return;
            __SinceReport.Restart();
            Report();
        }

        void Report()
        {
            // The handler is copied first, so a handler removed on another thread cannot turn it
            // null between the check and the call.
            ReportProgressProc handler = OnReportProgress;
            if (handler != null)
                SyncronizedCall(handler, this, __CurrentAction, __ActionNumber, TotalActions, __Percent);
        }
    }
}
