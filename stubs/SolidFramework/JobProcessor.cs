// A stand-in for the PDF engine SDK's job processor, written from the program's calls: a queue
// served by one worker thread a core. Each job runs on a thread of its own, so that a time-out
// or Kill can end it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using SolidFramework.Services.Plumbing;

namespace SolidFramework.Services
{
    public class JobCompletedEventArgs : EventArgs
    {
        public JobCompletedEventArgs(JobEnvelope jobEnvelope)
        {
            this.JobEnvelope = jobEnvelope;
        }

        public JobEnvelope JobEnvelope { get; private set; }
    }

    public class WorkerStatistics
    {
        public bool Active { get; internal set; }

        public string CurrentPath { get; internal set; }

        public DateTime CurrentStartTime { get; internal set; }

        public int JobsProcessed { get; internal set; }

        internal WorkerStatistics Copy()
        {
            return (WorkerStatistics)this.MemberwiseClone();
        }
    }

    public class JobProcessor
    {
        #region Constructors

        public JobProcessor()
        {
            this.WorkerTimeOut = TimeSpan.FromMinutes(30);
            this.totals.CurrentStartTime = DateTime.Now;
            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                int worker = i;
                this.workers.Add(new WorkerStatistics());
                this.jobThreads.Add(null);
                Thread thread = new Thread(() => this.Work(worker));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        #endregion

        #region Properties

        public event EventHandler<JobCompletedEventArgs> JobCompletedEvent;

        public TimeSpan WorkerTimeOut { get; set; }

        #endregion

        #region Methods

        public void SubmitJob(JobEnvelope jobEnvelope)
        {
            lock (this.sync)
            {
                jobEnvelope.Name = "Job" + (++this.submitted);
                this.queue.Enqueue(jobEnvelope);
                Monitor.PulseAll(this.sync);
            }
        }

        /// <summary>
        /// Entry 0 holds the totals since start or reset, then one entry a worker.
        /// </summary>
        public ReadOnlyCollection<WorkerStatistics> GetStatistics()
        {
            lock (this.sync)
            {
                List<WorkerStatistics> stats = new List<WorkerStatistics>();
                stats.Add(this.totals.Copy());
                foreach (WorkerStatistics worker in this.workers)
                {
                    stats.Add(worker.Copy());
                }
                return stats.AsReadOnly();
            }
        }

        public void ResetStatistics()
        {
            lock (this.sync)
            {
                this.totals.JobsProcessed = 0;
                this.totals.CurrentStartTime = DateTime.Now;
                foreach (WorkerStatistics worker in this.workers)
                {
                    worker.JobsProcessed = 0;
                }
            }
        }

        public bool IsBusy()
        {
            lock (this.sync)
            {
                return this.queue.Count > 0 || this.running > 0;
            }
        }

        /// <summary>
        /// Queued jobs are dropped, each completing as Cancelled.
        /// </summary>
        public void ClearRemainingQueue()
        {
            List<JobEnvelope> dropped;
            lock (this.sync)
            {
                dropped = new List<JobEnvelope>(this.queue);
                this.queue.Clear();
            }
            foreach (JobEnvelope jobEnvelope in dropped)
            {
                jobEnvelope.Status = JobStatus.Cancelled;
                this.JobCompletedEvent?.Invoke(this, new JobCompletedEventArgs(jobEnvelope));
            }
        }

        public void WaitTillComplete()
        {
            lock (this.sync)
            {
                while (this.running > 0)
                {
                    Monitor.Wait(this.sync);
                }
            }
        }

        /// <summary>
        /// Running jobs are ended and complete as Cancelled.
        /// </summary>
        public void Kill()
        {
            lock (this.sync)
            {
                this.killed = true;
                foreach (Thread jobThread in this.jobThreads)
                {
                    if (jobThread != null)
                    {
                        jobThread.Abort();
                    }
                }
            }
        }

        public void Close()
        {
            lock (this.sync)
            {
                this.closed = true;
                Monitor.PulseAll(this.sync);
            }
        }

        private void Work(int worker)
        {
            while (true)
            {
                JobEnvelope jobEnvelope;
                Thread jobThread;
                lock (this.sync)
                {
                    while (this.queue.Count == 0 && !this.closed)
                    {
                        Monitor.Wait(this.sync);
                    }
                    if (this.closed)
                    {
                        return;
                    }
                    jobEnvelope = this.queue.Dequeue();
                    this.running++;
                    this.workers[worker].Active = true;
                    this.workers[worker].CurrentPath = jobEnvelope.SourcePath;
                    this.workers[worker].CurrentStartTime = DateTime.Now;
                    jobThread = new Thread(jobEnvelope.Execute);
                    jobThread.IsBackground = true;
                    jobThread.Start();
                    this.jobThreads[worker] = jobThread;
                }
                if (!jobThread.Join(this.WorkerTimeOut))
                {
                    jobThread.Abort();
                    jobThread.Join();
                    jobEnvelope.Status = JobStatus.Error;
                    jobEnvelope.Message = "The job ran past the worker time-out of " + this.WorkerTimeOut + " and was ended.";
                }
                lock (this.sync)
                {
                    if (this.killed)
                    {
                        jobEnvelope.Status = JobStatus.Cancelled;
                    }
                    this.jobThreads[worker] = null;
                    this.workers[worker].Active = false;
                    this.workers[worker].JobsProcessed++;
                    this.totals.JobsProcessed++;
                }
                try
                {
                    this.JobCompletedEvent?.Invoke(this, new JobCompletedEventArgs(jobEnvelope));
                }
                finally
                {
                    lock (this.sync)
                    {
                        this.running--;
                        Monitor.PulseAll(this.sync);
                    }
                }
            }
        }

        #endregion

        #region Data

        private readonly object sync = new object();
        private readonly Queue<JobEnvelope> queue = new Queue<JobEnvelope>();
        private readonly List<WorkerStatistics> workers = new List<WorkerStatistics>();
        private readonly List<Thread> jobThreads = new List<Thread>();
        private readonly WorkerStatistics totals = new WorkerStatistics();
        private int submitted;
        private int running;
        private bool killed;
        private bool closed;

        #endregion
    }
}
