namespace QuaraNo.Common.Threading
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging;
    public static class LockDefaults
    {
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
            await DefaultWaitForLockAsync(executionLock, lockValue, onAction, null, cancellationToken);
        }

        public static async Task DefaultWaitForLockAsync<T, TK>(this ILock<T, TK> executionLock, TK lockValue
            , Action<CancellationToken> onAction, Action<Exception> onError, CancellationToken cancellationToken)
         where TK : struct
        {
            var retry = LockDefaults.RetryTimeout;
            var expiration = LockDefaults.ExpirationTimeout ?? LockDefaults.DefaultMaximumTimeout;

            if (!await executionLock.WaitForLockAsync(lockValue
                , retry.HasValue && retry.Value.TotalMilliseconds > 0 ? retry.Value : TimeSpan.FromSeconds(30)
                , expiration.TotalMilliseconds > 0 ? expiration : LockDefaults.DefaultMaximumTimeout
                , onAction, onError, cancellationToken)) throw new LockingTimeoutException();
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
