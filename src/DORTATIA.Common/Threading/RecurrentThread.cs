/*
 * Runs a delegate repeatedly on a dedicated thread. After a 500 ms TimeoutStartup, Manage calls
 * execute, then waits up to Timeout ms or until TriggerUpdate sets triggerEvent, and repeats. Stop
 * and Dispose set StopRunning, wake the loop through triggerEvent and wait up to 5 seconds for
 * Manage to signal stopEvent before dropping the thread reference. Exceptions from execute go to
 * OnError unless a stop is under way.
 */
namespace QuaraNo.Common.Threading
{
    using System;
    using System.Threading;

    public class RecurrentThread : IDisposable
    {
        public delegate void ExecuteUpdateDelegate();

        public const int DefaultTimeout = 300000;

        protected AutoResetEvent stopEvent = new AutoResetEvent(false);
        protected AutoResetEvent triggerEvent = new AutoResetEvent(false);
        protected bool StopRunning = false;
        protected Thread ManagerThread;
        protected ExecuteUpdateDelegate execute;
        public Action<Exception> OnError;

        public virtual int Timeout { get; protected set; }
        public virtual int TimeoutStartup { get; protected set; }

        /// <summary>
        /// Starts no thread; a derived class must set execute and call Init itself.
        /// </summary>
        public RecurrentThread()
        {

        }

        public RecurrentThread(int timeout, ExecuteUpdateDelegate updateDelegate)
        {
            this.execute = updateDelegate;
            this.Init(timeout);
        }

        protected virtual void Init(int timeout)
        {
            this.TimeoutStartup = 500;
            this.Timeout = timeout;
            this.ManagerThread = new Thread(new ThreadStart(Manage));
            this.ManagerThread.Start();

        }

        public virtual void TriggerUpdate()
        {
            triggerEvent.Set();
        }

        /// <summary>
        /// Stops the Update call and waits until the last update finishes before exiting
        /// Locks down the thread on stop
        /// </summary>
        public virtual void Stop()
        {
            if (this.ManagerThread == null) { return; }
            this.StopThread();
        }
        private void StopThread()
        {

            // The lock is on the type, so stops of all instances run one at a time. The null check
            // inside it makes a second concurrent Stop return without waiting.
            lock (typeof(RecurrentThread))
            {
                if (this.ManagerThread == null) { return; }
                this.StopRunning = true;

                this.stopEvent.Reset();
                this.triggerEvent.Set();

                this.stopEvent.WaitOne(5000);
                this.ManagerThread = null;
            }
        }

        public virtual void Dispose()
        {
            this.StopThread();
        }


        protected virtual void Manage()
        {
            Thread.Sleep(TimeoutStartup);

            while (!StopRunning)
            {
                // Reset before execute rather than after, so a TriggerUpdate that arrives while
                // execute runs stays set and the next wait returns at once for another run.
                triggerEvent.Reset();

                try
                {
                    if (execute != null) execute();
                }
                catch (Exception ex)
                {
                    if (!this.StopRunning) { this.OnError?.Invoke(ex); }
                }

                // Checked after execute so a stop requested during it skips the wait. Below, a
                // negative Timeout is raised to 0 because WaitOne(-1) would block forever.
                if (StopRunning) break;

                // wait for trigger or timeout
                triggerEvent.WaitOne(Math.Max(Timeout, 0));
            }

            stopEvent.Set();
        }
    }
}
