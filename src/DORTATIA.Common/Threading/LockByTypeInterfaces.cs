/*
 * Declares the contract for in-process locks keyed on struct values. GetLock and Release take and
 * free a value directly. The LockedAction overloads run an action only if the value is free, and
 * the WaitForLock overloads keep retrying for a given span before running it. Each action receives
 * a CancellationToken, and the onError overloads take failures as a callback. ILock adds a second
 * type parameter with no members of its own; in LockRunner each distinct T gets its own set of
 * held values.
 */
namespace QuaraNo.Common.Threading
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    // interface definition for TK type specific

    public interface ILockByType<TK>
        where TK : struct
    {
        CancellationToken CancellationToken { get; }
        bool GetLock(TK lockValue);
        void Release(TK lockValue);
        bool LockedAction(TK lockValue, Action<CancellationToken> action);
        bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action);
        bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception> onError);
        bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception> onError, CancellationToken cancellationToken);
        bool WaitForLock(TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action);
        bool WaitForLock(TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action, Action<Exception> onError);
        Task<bool> WaitForLockAsync(TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action, Action<Exception> onError, CancellationToken cancellationToken);
        Task<bool> LockedActionAsync(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception> onError, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Lock on TK values for the type T
    /// </summary>
    public interface ILock<T, TK> : ILockByType<TK>
        where TK : struct
    { }
}
