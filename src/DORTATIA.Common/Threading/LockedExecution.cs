namespace QuaraNo.Common.Threading
{
    using System;

    /// <summary>
    /// LockedExecution class guarantees to execute a callback per uid synchronously
    /// If Execute is called with the same uid, it blocks until the callback initiated with the current (first) uid is finished
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class LockedExecution<T> : UniqueExecuteCallback<T>
    {
        /// <summary>
        /// Receives the uid together with the exception the callback threw.
        /// </summary>
        public delegate void ExecuteException(T uid, Exception ex);

        public virtual bool Execute(T uid, ExecuteCallback callback)
        {
            return this.Execute(uid, callback, null, null);
        }

        public virtual bool Execute(T uid, ExecuteCallback callback, ExecuteException exceptionHandler)
        {
            return this.Execute(uid, callback, exceptionHandler, null);
        }


        /// <summary>
        /// Blocks while another Execute on this instance runs with an equal uid. A null uid throws
        /// ArgumentNullException.
        /// </summary>
        public virtual bool Execute(T uid, ExecuteCallback callback, ExecuteException exceptionHandler, ExecuteCallback onWait)
        {
            if (uid == null) throw new System.ArgumentNullException("uid");

            LockOrWait(uid, onWait);
            return this.InvokeCallback(uid, callback, exceptionHandler);
        }

        protected virtual bool InvokeCallback(T uid, ExecuteCallback callback, ExecuteException errorHandler)
        {
            try
            {
                // execute task
                if (callback != null) callback(uid);
                return true;
            }
            catch (Exception ex)
            {
                // call exception handler
                if (errorHandler != null)
                {
                    errorHandler.Invoke(uid, ex);
                    // With a handler, the exception is handled there and false is returned.
                    // Without one, it is rethrown.
                    return false;
                }

                throw;
            }
            finally
            {
                // Frees the uid and wakes waiters whether the callback succeeded or threw.
                RemoveCurrentWaitEvent(uid);
            }
        }
    }
}
