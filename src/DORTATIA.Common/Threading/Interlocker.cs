/*
 * Runs a callback on at most one thread at a time per Interlocker instance, without blocking: a
 * call that finds another one in progress returns Skipped at once. The Locker field is switched
 * atomically from 0 to 1 before the callback runs. An OnDisposeCallback sets it back to 0 when the
 * using block exits, so it is reset even when the callback throws; in that case the exception
 * propagates and Executed is not returned.
 */
namespace QuaraNo.Common.Threading
{
    using System.Threading;

    public class Interlocker
    {
        public enum ExecutionState
        {
            Null = 0,
            Skipped = 1,
            Executed = 2
        };

        public delegate void ExecuteDelegate();

        /// <summary>
        /// Stop processing parallel, prevent other threads from running this block of code until finished
        /// </summary>
        /// <param name="executeCallback"></param>
        public ExecutionState Execute(ExecuteDelegate executeCallback)
        {
            // A null callback is reported as Null without touching Locker.
            if (executeCallback == null) return ExecutionState.Null;
            // monitor callback
            if (Interlocked.Exchange(ref this.Locker, 1) != 0) return ExecutionState.Skipped;
            using (new OnDisposeCallback(() => Unlock()))
            {
                executeCallback();
            }
            return ExecutionState.Executed;
        }

        int Locker;

        void Unlock() { Interlocked.Exchange(ref this.Locker, 0); }


        public class OnDisposeCallback : System.IDisposable
        {
            public delegate void ExecuteDelegate();
            ExecuteDelegate executeCallback;

            public OnDisposeCallback(ExecuteDelegate executeCallback)
            {
                this.executeCallback = executeCallback;
            }

            public void Dispose()
            {
                executeCallback();
            }
        }
    }

}
