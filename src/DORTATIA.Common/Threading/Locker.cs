/*
 * Grants exclusive holds on ids of type T, each carrying a context value U, with a bounded
 * blocking wait. GetLock adds an entry for a free id under a lock on the Locks dictionary, or
 * waits on the holder's ManualResetEvent and tries again. Release signals that event and removes
 * the entry, so a waiter's next attempt can add its own. Release does not check who holds the id,
 * and a caller that runs out of attempts gets ClaimLockFailedException.
 */
namespace QuaraNo.Common.Threading
{
    using System;
    using System.Collections.Generic;
    using System.Threading;


    public class Locker<T, U>
    {

        public class LockObject<M, N>
        {
            public ManualResetEvent WaitForReset;
            public M ID { get; set; }
            public N Context { get; set; }
        };

        public virtual int MaxAttempts { get; protected set; } = 200;
        public virtual int MaxTimeoutWait { get; protected set; } = 50;


        /// <summary>
        /// Accessed only under lock(Locks) in GetLock and Release; an entry exists exactly while
        /// its id is held.
        /// </summary>
        Dictionary<T, LockObject<T, U>> Locks = new Dictionary<T, LockObject<T, U>>();

        /// <summary>
        /// Lock and wait
        /// </summary>
        /// <param name="id"></param>
        /// <param name="current"></param>
        [System.Diagnostics.DebuggerStepThrough]
        public void GetLock(T id, U current)
        {
            GetLock(id, current, MaxAttempts, MaxTimeoutWait);
        }
        /// <summary>
        /// Lock and wait
        /// </summary>
        /// <param name="id"></param>
        /// <param name="current"></param>
        /// <param name="maxAttempts"></param>
        /// <param name="waitTimeout"></param>
        public void GetLock(T id, U current, int maxAttempts, int waitTimeout)
        {
            // wait for the resource to be freed up
            int attemptsLeft = maxAttempts;

            LockObject<T, U> oldLock = null;

            // The first attempt never waits. Later ones wait on the event of the last holder
            // found, for up to waitTimeout ms, and then retry even if that holder has not
            // released. With the defaults of 200 attempts and 50 ms, a held id is given up on
            // after about 199 × 50 ms ≈ 10 s.
            while (attemptsLeft-- > 0)
            {
                if (oldLock != null) oldLock.WaitForReset.WaitOne(waitTimeout);
                lock (Locks)
                {
                    // clear old resetevent
                    oldLock = null;

                    if (!Locks.TryGetValue(id, out oldLock))
                    {
                        Locks.Add(id, new LockObject<T, U>()
                        {
                            ID = id,
                            Context = current,
                            WaitForReset = new ManualResetEvent(false)
                        });
                        return;
                    }
                }

            }
            throw new ClaimLockFailedException<T>(id);
        }

        /// <summary>
        /// Release the resource by ID
        /// </summary>
        /// <param name="id"></param>
        public void Release(T id)
        {
            lock (Locks)
            {
                LockObject<T, U> oldLock = null;
                if (Locks.TryGetValue(id, out oldLock))
                {
                    // Setting the event before removing the entry wakes all waiters on it at once;
                    // they then race under the lock and only one adds the id.
                    oldLock.WaitForReset.Set();
                    Locks.Remove(id);
                }
            }
        }

    }

    public class ClaimLockFailedException<T> : Exception
    {
        public ClaimLockFailedException() : base("Couldn't get a lock")
        { }
        public ClaimLockFailedException(T id) : base(string.Format("Couldn't get a lock, for ID {0}", id))
        { }
    }
}
