namespace QuaraNo.Common.Threading
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;





    /// <summary>
    /// UniqueExecuteCallback class
    /// Allows to atomically execute a callback on a unique object (id, type T)
    /// If Execute is called with the same id twice in parallel, the second (and any additional parallel) call is/are blocked until
    /// the first task is finished (atomic operation)
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class UniqueExecuteCallback<T>
    {
        /// <summary>
        /// Callback delegate executed for a specific ID/Object
        /// </summary>
        /// <param name="uid"></param>
        public delegate void ExecuteCallback(T uid);

        /// <summary>
        /// Base callback execute...
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="callback"></param>
        /// <param name="onWait">optional, when calling Execute with the same ID, it will wait for the current task to finish. Before waiting on the other task to complete there might be asynchronous operations happen. This callback enabled such functionality. The implementer has full controll over these waiting event.</param>
        /// <returns></returns>
        public virtual bool Execute(T uid, ExecuteCallback callback, ExecuteCallback onWait = null)
        {
            // A null uid throws ArgumentNullException.
            if (uid == null) throw new System.ArgumentNullException("uid");

            // Returns only once this call owns the uid.
            this.LockOrWait(uid, onWait);
            return this.InvokeCallback(uid, callback);
        }

        /// <summary>
        /// Invokes the callback
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        protected virtual bool InvokeCallback(T uid, ExecuteCallback callback)
        {
            try
            {
                // execute task
                if (callback != null) callback(uid);
                // Always true. An exception from the callback propagates after the uid is freed.
                return true;
            }
            finally
            {
                // In finally, so waiting threads are freed even when the callback throws.
                RemoveCurrentWaitEvent(uid);
            }
        }

        /// <summary>
        /// Locks (adds to current dictionary) or waits (add if not exists, waits if exists)
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="onWait">optional, when calling Execute with the same ID, it will wait for the current task to finish. Before waiting on the other task to complete there might be asynchronous operations happen. This callback enabled such functionality. The implementer has full controll over these waiting event.</param>
        protected virtual void LockOrWait(T uid, ExecuteCallback onWait = null)
        {
            // Each call brings its own event. The call whose event GetOrAdd stores owns the uid.
            var myResetEvent = new ManualResetEvent(false);
            ManualResetEvent waitForEvent = null;

            while ((waitForEvent = this.AddOrReturnCurrentWaitEvent(uid, myResetEvent)) != null)
            {
                // Called on every pass, so at least every 100 ms while waiting.
                if (onWait != null) onWait(uid);
                // The 100 ms cap makes waiters retry even if a wake-up is missed. After a release,
                // waiters race on GetOrAdd with no fixed order.
                waitForEvent.WaitOne(100);
            }

        }

        /// <summary>
        /// Lock this current uid, if uid is already locked return currently locked uid
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="myThreadResetEvent"></param>
        /// <returns></returns>
        protected virtual ManualResetEvent AddOrReturnCurrentWaitEvent(T uid, ManualResetEvent myThreadResetEvent)
        {

            // Reference comparison: only the call whose own event was stored gets null back.
            var curWaitEvent = this._unique.GetOrAdd(uid, myThreadResetEvent);

            // test if we are the first or not
            if (curWaitEvent != myThreadResetEvent)
            {
                // other was faster, wait for other to finish
                return curWaitEvent;
            }

            return null;
        }

        protected virtual void RemoveCurrentWaitEvent(T uid)
        {
            // remove atomic (fifo moment)
            ManualResetEvent waitForEventTemp = null;
            // Throws when the uid is not held, for example when this runs without a matching
            // LockOrWait.
            if (!this._unique.TryRemove(uid, out waitForEventTemp)) throw new Exception("Waitlock is missing");

            // wake up other waiting threads
            waitForEventTemp.Set();
        }


        /// <summary>
        /// One dictionary per instance, so two instances never exclude each other on the same uid.
        /// </summary>
        protected ConcurrentDictionary<T, ManualResetEvent> _unique = new ConcurrentDictionary<T, ManualResetEvent>();

    }
}
