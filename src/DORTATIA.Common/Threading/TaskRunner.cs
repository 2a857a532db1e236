/*
 * Runs an action on the thread pool with a time limit and reports the outcome as a bool plus
 * callbacks. The action gets a token from a local CancellationTokenSource, which is cancelled when
 * the caller's token is cancelled or the expiration elapses first. On expiry the runner waits up
 * to a minute more for the action to stop and then reports LockingTimeoutException. onHandled runs
 * only after a completed, uncancelled action, and errors go to onError when it is set and are
 * thrown otherwise.
 */
namespace QuaraNo.Common.Threading
{
    

    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging;
    /// <summary>
    /// Run a task with the ability to custom handle task execution
    /// Supports task expiration
    /// CancellationToken will be triggered when task expires
    /// </summary>
    public static class TaskRunner
    {

        public static async Task<bool> RunWithExpirationAsync(CancellationToken cancellationToken, TimeSpan expiration, Action<CancellationToken> action, Action onHandled, Action<Exception> onError, ILogger logger)
        {
            bool wasExecuted = false;

            // A separate source lets expiry cancel the action without touching the caller's token.
            // The registration links the caller's token to it and is removed when the using block
            // ends.
            var localCancellation = new CancellationTokenSource();

            // add cancellation callback
            using (cancellationToken.Register(() => { localCancellation.Cancel(); }))
            {

                // Written inside the task and read only after WhenAny has seen it finish. If the
                // token is already cancelled when Task.Run is called, the action never runs and
                // the call returns false with no callback.
                bool hasException = false;
                Exception exception = null;

                // use longrunning task type for custom threadpool processing
                Task longRunningTask = Task.Run(() =>
                {
                    try
                    {
                        action?.Invoke(localCancellation.Token);
                        // An action that returns after its token was cancelled is not counted as
                        // executed; the result is then false, and neither onHandled nor onError is
                        // called.
                        if (!localCancellation.IsCancellationRequested)
                            wasExecuted = true;
                    }
                    catch (Exception ex)
                    {
                        hasException = true;
                        exception = ex;
                        logger?.LogError(ex, ex.Message);
                    }

                }, localCancellation.Token);

                // wait for the first to complete
                if((await Task.WhenAny(longRunningTask, Task.Delay(expiration)).ConfigureAwait(false)) != longRunningTask)
                {
                    logger?.LogWarning("Task run expired");

                    // Cancellation only stops an action that watches the token, hence the
                    // following wait of up to 60000 ms. If the action is still running after that,
                    // a plain Exception is thrown and onError is not called.
                    localCancellation.Cancel(); // cancel our task now, because we expired...

                    // before triggering onExpired, give the  task time to finish
                    if(!((IAsyncResult)longRunningTask).AsyncWaitHandle.WaitOne(60000))
                    {
                        logger?.LogWarning("Task expired but didnt finish after waiting 1 minute");
                        throw new Exception("Expired task did not exit within the expected time");
                    }

                    // expired
                    var error = new LockingTimeoutException();
                    // Expiry is reported as LockingTimeoutException: passed to onError with a
                    // false result, or thrown when onError is null.
                    if (onError != null) onError(error);
                    else throw error;
                    return false;
                }
                else
                {
                    // finished
                    if (wasExecuted) onHandled?.Invoke();
                    else if (hasException)
                    {
                        // task error
                        if (onError != null) onError(exception);
                        else throw exception;
                    }
                }
                // else do nothing
            }

            return wasExecuted;

        }
        public static bool RunWithExpiration(CancellationToken cancellationToken, TimeSpan expiration, Action<CancellationToken> action, Action onHandled, Action<Exception> onError)
            => RunWithExpiration(cancellationToken, expiration, action, onHandled, onError, null);


        public static bool RunWithExpiration(CancellationToken cancellationToken, TimeSpan expiration, Action<CancellationToken> action, Action onHandled, Action<Exception> onError, ILogger logger)
        {
            // GetAwaiter().GetResult() blocks the calling thread and rethrows the exception
            // unwrapped.
            return RunWithExpirationAsync(cancellationToken, expiration, action, onHandled, onError, logger).GetAwaiter().GetResult();
        }


    }
}
