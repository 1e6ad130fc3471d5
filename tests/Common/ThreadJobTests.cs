/*
 * Exercises the managed thread-job base classes through three small jobs that run on their own
 * threads. CountingJob counts up to the limit passed as its start context and reports progress.
 * FailingJob throws at once. GatedJob holds its pausable section open until the test releases a
 * gate. The tests drive Start, Pause, Resume, Stop and WaitCompletion from the test thread and
 * observe State, CompleteonStatus, the jobs' counters and events, and the progress callbacks. One
 * job instance is started again after it finishes, so the same object must support a second run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Xunit;

namespace Tests.Common
{
    public class ThreadJobTests
    {
        /// <summary>
        /// Both marker attributes are needed: the unmarked FailingJob shows that Stop and Pause
        /// throw InvalidOperationException without them.
        /// </summary>
        [ManageableJobStopable, ManageableJobPausable]
        class CountingJob : ReportableThreadJob
        {
            /// <summary>
            /// Only the job thread writes this counter; the tests read it without a lock and
            /// compare only snapshots taken while paused or after steps advance.
            /// </summary>
            public int Steps;
            public readonly ManualResetEventSlim Stepped = new ManualResetEventSlim(false);

            /// <summary>
            /// The 2 matches the two actions the job announces, which the reports show as 1/2 and
            /// 2/2.
            /// </summary>
            public CountingJob(int period) : base(2, period) { }

            protected override void JobProc(object Context)
            {
                SetupActionAndIncrement("counting");
                // The context is the step limit; the loop ends at that limit or once Stop has been
                // requested, and it checks this once per step.
                while (!IsStopping && Steps < (int)Context)
                {
                    // Each step runs inside a pausable section, so a pause takes effect between
                    // steps and the counter stays still while paused.
                    EnterPausableSection();
                    try
                    {
                        Steps++;
                        // The percent is of the limit: with a limit of 40, step 10 reports 10 *
                        // 100 / 40 = 25.
                        SetupPercent((uint)(Steps * 100 / (int)Context));
                        Stepped.Set();
                        Thread.Sleep(5);
                    }
                    finally
                    {
                        // Leaving the section in finally keeps it balanced even if a step throws.
                        LeavePausableSection();
                    }
                }
                // Starting the second action resets the percent, so the last report reads "done
                // 2/2 0".
                SetupActionAndIncrement("done");
            }
        }

        class FailingJob : ManagableThreadJob
        {
            protected override void JobProc(object Context)
            {
                throw new InvalidOperationException("bad context");
            }
        }

        [ManageableJobPausable]
        class GatedJob : ManagableThreadJob
        {
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim(false);
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(false);

            protected override void JobProc(object Context)
            {
                EnterPausableSection();
                Entered.Set();
                Gate.Wait();
                // A true context makes the job fail while still inside its section, so
                // LeavePausableSection is never called.
                if ((bool)Context)
                    throw new InvalidOperationException("failed in its section");
                LeavePausableSection();
            }
        }

        [Fact]
        public void PauseEndsWithTheJobAndARestartedJobRuns()
        {
            // Suppressing the exception keeps WaitCompletion from rethrowing the failure raised
            // inside the section.
            var job = new GatedJob { SuppressJobException = true };
            job.Start(true);
            Assert.True(job.Entered.Wait(5000));
            // Pause runs on another task because it does not return while the job is still inside
            // its section; the state turns Paused before that.
            Task pause = Task.Run(() => job.Pause());
            Assert.True(SpinWait.SpinUntil(() => job.State == ManageableThreadJobState.Paused, 5000));
            job.Gate.Set();
            Assert.True(pause.Wait(5000)); // the job failed inside its section
            job.WaitCompletion();

            // The second run on the same instance uses a false context, leaves the section
            // normally and must complete.
            job.Entered.Reset();
            job.Start(false);
            Assert.True(job.Entered.Wait(5000));
            job.WaitCompletion();
            Assert.Equal(JobCompleteonStatus.Complete, job.CompleteonStatus);
        }

        [Fact]
        public void JobRunsPausesResumesAndStops()
        {
            var job = new CountingJob(0);
            job.Start(int.MaxValue);
            Assert.True(job.Stepped.Wait(5000));

            job.Pause();
            Assert.Equal(ManageableThreadJobState.Paused, job.State);
            int paused = job.Steps;
            // The pause must hold: after 100 ms the counter still equals the snapshot.
            Thread.Sleep(100);
            Assert.Equal(paused, job.Steps);

            job.Resume();
            SpinWait.SpinUntil(() => job.Steps > paused + 2, 5000);
            Assert.True(job.Steps > paused + 2);

            job.Stop();
            job.WaitCompletion();
            Assert.Equal(ManageableThreadJobState.Stopped, job.State);
            Assert.Equal(JobCompleteonStatus.Stop, job.CompleteonStatus);
        }

        [Fact]
        public void UnmarkedJobRefusesStopAndSurfacesItsException()
        {
            var job = new FailingJob();
            // Even before any Start, a job without the stop and pause attributes refuses Stop and
            // Pause.
            Assert.Throws<InvalidOperationException>(() => job.Stop());
            Assert.Throws<InvalidOperationException>(() => job.Pause());

            job.Start(null);
            // Without SuppressJobException, WaitCompletion rethrows the job's exception.
            Assert.Throws<InvalidOperationException>(() => job.WaitCompletion());
            Assert.Equal(JobCompleteonStatus.Error, job.CompleteonStatus);

            job.SuppressJobException = true;
            job.Start(null);
            job.WaitCompletion();
            Assert.Equal(JobCompleteonStatus.Error, job.CompleteonStatus);
        }

        [Fact]
        public void ReportableJobReportsProgress()
        {
            var job = new CountingJob(10);
            var reports = new List<string>();
            job.OnReportProgress += (j, action, number, total, percent) =>
            {
                lock (reports)
                    reports.Add(action + " " + number + "/" + total + " " + percent);
            };
            job.Start(40);
            job.WaitCompletion();

            Assert.Equal(JobCompleteonStatus.Complete, job.CompleteonStatus);
            lock (reports)
            {
                // Reports arrive on the job thread, hence the lock; the percent differs from step
                // to step, so only the prefix is checked.
                Assert.Contains(reports, r => r.StartsWith("counting 1/2 "));
                Assert.Equal("done 2/2 0", reports[reports.Count - 1]);
            }
        }
    }
}
