/*
 * Takes in-process locks on struct values and runs an action while the lock is held. LockRunner
 * keeps held values in one static dictionary per closed generic type. WaitForLockAsync polls that
 * dictionary until the retry span passes, hands the action to TaskRunner.RunWithExpirationAsync
 * and frees the value in a finally block. Every LockedAction and WaitForLock overload ends in
 * WaitForLockAsync, with LockedAction using a zero retry. LockExtensions fills retry and
 * expiration from the writable LockDefaults and turns a false result into LockingTimeoutException.
 */
namespace QuaraNo.Common.Threading
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging;
    public static class LockDefaults
    {
        /// <summary>
        /// Static and writable, so a change applies to every later call in the process. A null or
        /// non-positive RetryTimeout falls back to 30 seconds in DefaultWaitForLockAsync, and a
        /// null ExpirationTimeout makes callers use DefaultMaximumTimeout.
        /// </summary>
        public static TimeSpan? RetryTimeout = TimeSpan.FromSeconds(30);
        public static TimeSpan? ExpirationTimeout = null;
        public static TimeSpan DefaultMaximumTimeout = TimeSpan.FromSeconds(30);
    }

    public static class LockExtensions
    {
        public static void DefaultWaitForLock<T, TK>(this ILock<T, TK> executionLock, TK lockValue, Action<CancellationToken> action)
            where TK : struct
        {
            DefaultWaitForLock(executionLock, executionLock.CancellationToken, lockValue, action);
        }

        public static void DefaultWaitForLock<T, TK>(this ILock<T, TK> executionLock, CancellationToken cancellationToken, TK lockValue, Action<CancellationToken> action)
            where TK : struct
        {
            // Blocks on the async version; GetAwaiter().GetResult() rethrows the exception itself
            // rather than an AggregateException.
            DefaultWaitForLockAsync(executionLock, lockValue, action, null, cancellationToken).GetAwaiter().GetResult();
        }

        public static void DefaultWaitForLock<T, TK>(this ILock<T, TK> executionLock, CancellationToken cancellationToken, TK lockValue, Action<CancellationToken> action, Action<Exception> onError)
            where TK : struct
        {
            DefaultWaitForLockAsync(executionLock, lockValue, action, onError, cancellationToken).GetAwaiter().GetResult();
        }

        
        public static async Task DefaultWaitForLockAsync<T, TK>(this ILock<T, TK> executionLock, TK lockValue, Action<CancellationToken> onAction, CancellationToken cancellationToken)
            where TK : struct
        {
            await DefaultWaitForLockAsync(executionLock, lockValue, onAction, null, cancellationToken).ConfigureAwait(false);
        }

        public static async Task DefaultWaitForLockAsync<T, TK>(this ILock<T, TK> executionLock, TK lockValue
            , Action<CancellationToken> onAction, Action<Exception> onError, CancellationToken cancellationToken)
         where TK : struct
        {
            // With the defaults, retry is 30 s and expiration falls through the null
            // ExpirationTimeout to DefaultMaximumTimeout, also 30 s. A false result is thrown as
            // LockingTimeoutException. That covers a failed retry, and also an action that threw
            // or was cancelled while onError handled it, since WaitForLockAsync returns false for
            // those too.
            var retry = LockDefaults.RetryTimeout;
            var expiration = LockDefaults.ExpirationTimeout ?? LockDefaults.DefaultMaximumTimeout;

            if (!await executionLock.WaitForLockAsync(lockValue
                , retry.HasValue && retry.Value.TotalMilliseconds > 0 ? retry.Value : TimeSpan.FromSeconds(30)
                , expiration.TotalMilliseconds > 0 ? expiration : LockDefaults.DefaultMaximumTimeout
                , onAction, onError, cancellationToken).ConfigureAwait(false)) throw new LockingTimeoutException();
        }


    }

    /// <summary>
    /// In-process lock on TK values for the type T
    /// The held values are shared by every LockRunner of the same T and TK
    /// </summary>
    public class LockRunner<T, TK> : ILock<T, TK>
        where TK : struct
    {
        /// <summary>
        /// Static in a generic class, so there is one dictionary per combination of T and TK,
        /// shared by every instance of that combination. Only the presence of a key marks a held
        /// value; the bool is not read.
        /// </summary>
        static readonly ConcurrentDictionary<TK, bool> HeldValues = new ConcurrentDictionary<TK, bool>();

        public LockRunner() : this(CancellationToken.None) { }

        public LockRunner(CancellationToken cancellationToken)
        {
            this.CancellationToken = cancellationToken;
        }

        public CancellationToken CancellationToken { get; }

        public ILogger Logger { get; set; } = null;

        /// <summary>
        /// Take the lock on the value when it is free, returns false at once when it is held
        /// </summary>
        public bool GetLock(TK lockValue)
        {
            // TryAdd is atomic, so of two concurrent callers for the same value exactly one gets
            // true.
            return HeldValues.TryAdd(lockValue, true);
        }

        public void Release(TK lockValue)
        {
            // Removes the value without checking which caller took it, so calling this without a
            // prior successful GetLock frees another caller's hold.
            HeldValues.TryRemove(lockValue, out _);
        }

        public bool LockedAction(TK lockValue, Action<CancellationToken> action)
        {
            return this.LockedAction(lockValue, LockDefaults.ExpirationTimeout ?? LockDefaults.DefaultMaximumTimeout, action);
        }

        public bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action)
        {
            return this.LockedAction(lockValue, expiration, action, null);
        }

        public bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception> onError)
        {
            return this.LockedAction(lockValue, expiration, action, onError, this.CancellationToken);
        }

        public bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception> onError, CancellationToken cancellationToken)
        {
            return this.LockedActionAsync(lockValue, expiration, action, onError, cancellationToken).GetAwaiter().GetResult();
        }

        public bool WaitForLock(TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action)
        {
            return this.WaitForLock(lockValue, retry, expiration, action, null);
        }

        public bool WaitForLock(TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action, Action<Exception> onError)
        {
            return this.WaitForLockAsync(lockValue, retry, expiration, action, onError, this.CancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Run the action under the lock, returns false at once when the value is held
        /// </summary>
        public Task<bool> LockedActionAsync(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception> onError, CancellationToken cancellationToken)
        {
            // A zero retry puts the deadline at the start time, so WaitForLockAsync returns false
            // on the first failed GetLock.
            return this.WaitForLockAsync(lockValue, TimeSpan.Zero, expiration, action, onError, cancellationToken);
        }

        /// <summary>
        /// Keep trying to take the lock for up to retry, then run the action under it
        /// The value is released when the action ends, whatever happened
        /// </summary>
        public async Task<bool> WaitForLockAsync(TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action, Action<Exception> onError, CancellationToken cancellationToken)
        {
            // This deadline limits only acquiring the lock; the action's own limit is expiration.
            var giveUp = DateTime.UtcNow + retry;
            while (!this.GetLock(lockValue))
            {
                // The deadline is checked before cancellation, so once retry has passed, a
                // cancelled token yields plain false. Before that, cancellation goes to onError
                // with a false result, or is thrown as LockingCancelledException when onError is
                // null.
                if (DateTime.UtcNow >= giveUp) return false;
                if (cancellationToken.IsCancellationRequested)
                {
                    var error = new LockingCancelledException();
                    if (onError != null) onError(error);
                    else throw error;
                    return false;
                }
                // Polls every 10 ms; a release wakes no waiter, so a freed value is noticed on the
                // next poll.
                await Task.Delay(10).ConfigureAwait(false);
            }

            try
            {
                // True only when the action ran to completion without its token being cancelled;
                // expiry and errors handled by onError give false.
                return await TaskRunner.RunWithExpirationAsync(cancellationToken, expiration, action, null, onError, this.Logger).ConfigureAwait(false);
            }
            finally
            {
                // Runs whether RunWithExpirationAsync returned or threw, so the value is freed on
                // every exit from this method.
                this.Release(lockValue);
            }
        }
    }

    public abstract class LockingExceptionBase : Exception
    {
        protected LockingExceptionBase()
        { }
    }

    public class LockingTimeoutException : LockingExceptionBase
    {
        public LockingTimeoutException()
        { }
    }

    public class LockingCancelledException : LockingExceptionBase
    {
        public LockingCancelledException()
        { }
    }
}
