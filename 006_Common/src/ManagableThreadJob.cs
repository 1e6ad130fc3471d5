using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Common
{
    /// <summary>
    /// A job that runs JobProc in its own thread and can be stopped, paused and resumed
    /// (stop and pause only for job classes marked with ManageableJobStopable / ManageableJobPausable).
    /// </summary>
    public abstract class ManagableThreadJob
    {
        /// <summary>
        /// The job's thread. Abort() interrupts a thread that waits or sleeps.
        /// </summary>
        protected class JobThread
        {
            readonly Thread __Thread;

            internal JobThread(ThreadStart Start)
            {
                __Thread = new Thread(Start);
                __Thread.IsBackground = true;
            }

            public string Name
            {
                get { return __Thread.Name; }
                set { __Thread.Name = value; }
            }

            internal Thread Thread
            {
                get { return __Thread; }
            }

            public void Abort()
            {
                __Thread.Interrupt();
            }
        }

        protected JobThread __TargetThread;
        /// <summary>
        /// Written by Start on the caller's thread and by Run on the job thread.
        /// </summary>
        protected ManageableThreadJobState __State = ManageableThreadJobState.Unititialized;

        /// <summary>
        /// Volatile because Stop sets it on the caller's thread while the job thread polls
        /// IsStopping.
        /// </summary>
        volatile JobCompleteonStatus __CompleteonStatus = JobCompleteonStatus.None;
        readonly ManualResetEvent __Completed = new ManualResetEvent(false);
        readonly object __PauseLock = new object();
        bool __Paused;
        /// <summary>
        /// How many pausable sections the job thread is inside. Nested sections are counted one by
        /// one.
        /// </summary>
        int __PausableSections;
        readonly object __CallLock = new object();
        Exception __JobException;

        public ManagableThreadJob()
        {
            Priority = ThreadPriority.Normal;
            // Until Start, the holder's thread is never started: aborting it does nothing.
            __TargetThread = new JobThread(delegate { });
        }

        public ThreadPriority Priority { get; set; }

        /// <summary>
        /// When set, an exception escaping JobProc ends the job quietly; otherwise WaitCompletion rethrows it.
        /// </summary>
        public bool SuppressJobException { get; set; }

        public ManageableThreadJobState State
        {
            get { return __State; }
        }

        public JobCompleteonStatus CompleteonStatus
        {
            get { return __CompleteonStatus; }
        }

        public bool IsStopping
        {
            get { return __CompleteonStatus == JobCompleteonStatus.Stop; }
        }

        protected abstract void JobProc(object Context);

        protected virtual void SetThreadName()
        {
            __TargetThread.Name = GetType().Name;
        }

        protected virtual void DoOnStart()
        { }

        protected virtual void DoOnFinish()
        { }

        protected virtual void DoOnPause(ManagableThreadJob Job)
        { }

        protected virtual void DoOnResume(ManagableThreadJob Job)
        { }

        /// <summary>
        /// Starts JobProc(Context) in a new thread.
        /// </summary>
        public void Start(object Context)
        {
            // A stopped job may be started again; completion status, exception and completion
            // signal are reset for each run.
            if (__State == ManageableThreadJobState.Working || __State == ManageableThreadJobState.Paused)
                throw new InvalidOperationException("The job is already running");

            __CompleteonStatus = JobCompleteonStatus.None;
            __JobException = null;
            // Reset before the thread starts, so WaitCompletion for this run cannot return on the
            // previous run's signal.
            __Completed.Reset();
            __TargetThread = new JobThread(() => Run(Context));
            __TargetThread.Thread.Priority = Priority;
            SetThreadName();
            // Working is set before the thread starts, so a Pause right after Start is not
            // ignored.
            __State = ManageableThreadJobState.Working;
            DoOnStart();
            __TargetThread.Thread.Start();
        }

        void Run(object Context)
        {
            try
            {
                JobProc(Context);
                // A pending Stop keeps status Stop whether JobProc returns or throws.
                if (__CompleteonStatus != JobCompleteonStatus.Stop)
                    __CompleteonStatus = JobCompleteonStatus.Complete;
            }
            catch (Exception e)
            {
                if (__CompleteonStatus != JobCompleteonStatus.Stop)
                    __CompleteonStatus = JobCompleteonStatus.Error;
                // An interrupt from JobThread.Abort ends the job with status Error (Stop if
                // requested), but WaitCompletion never rethrows it.
                if (!SuppressJobException && !(e is ThreadInterruptedException))
                    __JobException = e;
            }
            finally
            {
                // A finished job holds no pausable section and no pause: a waiting Pause returns, a restart runs.
                lock (__PauseLock)
                {
                    __Paused = false;
                    __PausableSections = 0;
                    __State = ManageableThreadJobState.Stopped;
                    Monitor.PulseAll(__PauseLock);
                }
                DoOnFinish();
                // Set after DoOnFinish, so WaitCompletion returns only once the hook has run.
                __Completed.Set();
            }
        }

        /// <summary>
        /// Asks the job to stop: IsStopping becomes true and a paused job is released.
        /// </summary>
        public virtual void Stop()
        {
            CheckMarked(typeof(ManageableJobStopableAttribute));
            // Stop does not wait: JobProc has to check IsStopping itself. Use WaitCompletion to
            // wait for the end.
            __CompleteonStatus = JobCompleteonStatus.Stop;
            lock (__PauseLock)
            {
                __Paused = false;
                Monitor.PulseAll(__PauseLock);
            }
        }

        /// <summary>
        /// Pauses the job: returns when the job thread is outside its pausable sections;
        /// it then waits at the next EnterPausableSection until Resume.
        /// </summary>
        public void Pause()
        {
            CheckMarked(typeof(ManageableJobPausableAttribute));
            lock (__PauseLock)
            {
                if (__State != ManageableThreadJobState.Working)
                    return;
                __Paused = true;
                __State = ManageableThreadJobState.Paused;
                // The job thread pausing itself does not wait for its own sections, which could
                // never be left while it waits.
                while (__PausableSections > 0 && Thread.CurrentThread != __TargetThread.Thread)
                    Monitor.Wait(__PauseLock);
            }
            DoOnPause(this);
        }

        public void Resume()
        {
            CheckMarked(typeof(ManageableJobPausableAttribute));
            lock (__PauseLock)
            {
                if (__State != ManageableThreadJobState.Paused)
                    return;
                __Paused = false;
                __State = ManageableThreadJobState.Working;
                Monitor.PulseAll(__PauseLock);
            }
            DoOnResume(this);
        }

        /// <summary>
        /// Blocks the job thread while the job is paused, then marks the code up to LeavePausableSection as running.
        /// </summary>
        protected void EnterPausableSection()
        {
            lock (__PauseLock)
            {
                while (__Paused && !IsStopping)
                    Monitor.Wait(__PauseLock);
                // Counted even when a stop releases the wait, so every EnterPausableSection still
                // needs its LeavePausableSection.
                __PausableSections++;
            }
        }

        protected void LeavePausableSection()
        {
            lock (__PauseLock)
            {
                // Extra Leave calls cannot drive the count below zero.
                if (__PausableSections > 0)
                    __PausableSections--;
                // Wakes a Pause that waits for the count to reach zero.
                Monitor.PulseAll(__PauseLock);
            }
        }

        /// <summary>
        /// Waits until JobProc has returned; rethrows its exception unless SuppressJobException is set.
        /// </summary>
        public void WaitCompletion()
        {
            // Returns at once if the job was never started. A stored exception is rethrown on
            // every call until the next Start.
            if (__State == ManageableThreadJobState.Unititialized)
                return;
            __Completed.WaitOne();
            if (__JobException != null)
                ExceptionDispatchInfo.Capture(__JobException).Throw();
        }

        /// <summary>
        /// Calls the delegate; calls made by the job thread and its reporting are run one at a time.
        /// </summary>
        protected void SyncronizedCall(Delegate Method, params object[] Args)
        {
            if (Method == null)
                return;

            lock (__CallLock)
                Method.DynamicInvoke(Args);
        }

        void CheckMarked(Type attribute)
        {
            // Checked on the runtime type with inheritance, so marking a base job class covers its
            // subclasses.
            if (!GetType().IsDefined(attribute, true))
                throw new InvalidOperationException(GetType().Name + " is not marked with " + attribute.Name);
        }
    }
}
