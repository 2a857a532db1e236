/*
 * Runs each threading helper once, in turn, and prints one console line about what it did. Each
 * step builds its own helper, so no state passes between steps. The steps that start other threads
 * (the second GetLock, Parallel.For, RecurrentThread and the scheduler) block, wait or are stopped
 * before the next step begins.
 */
namespace QuaraNo.Common.Threading.Example
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// A short run through the threading helpers, one line for each part
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Main gives this item a wildcard minute, so the scheduler may run it in the 200 ms
        /// between Start and Stop.
        /// </summary>
        class PrintItem : SchedularItem
        {
            public override void Execute(DateTime moment)
            {
                Console.WriteLine("Schedular: the item for every minute ran at {0:HH:mm}", moment);
            }
        }

        public static void Main()
        {
            var interlocker = new Interlocker();
            var inner = Interlocker.ExecutionState.Null;
            // The inner Execute is made from inside the outer block, so it finds the interlocker
            // busy and returns Skipped instead of running or waiting.
            interlocker.Execute(() => inner = interlocker.Execute(() => { }));
            Console.WriteLine("Interlocker: a caller that came while the block ran was {0}", inner);

            var locker = new Locker<int, string>();
            locker.GetLock(1, "first");
            var second = Task.Run(() => locker.GetLock(1, "second"));
            // The pause gives the task time to reach GetLock; id 1 is still held, so the task
            // should still be blocked and waited should print True.
            Thread.Sleep(100);
            var waited = !second.IsCompleted;
            locker.Release(1);
            second.Wait();
            Console.WriteLine("Locker: a second GetLock on id 1 waited for Release: {0}", waited);

            var execution = new LockedExecution<string>();
            int inside = 0, most = 0;
            // All four iterations share one uid, so LockedExecution should let only one callback
            // in at a time and keep most at 1.
            Parallel.For(0, 4, i => execution.Execute("uid", uid =>
            {
                most = Math.Max(most, Interlocked.Increment(ref inside));
                Thread.Sleep(20);
                Interlocked.Decrement(ref inside);
            }));
            Console.WriteLine("LockedExecution: 4 callbacks for one uid, at most {0} at a time", most);

            var runs = 0;
            // Leaving the using block disposes the thread, which stops runs from growing before it
            // is printed.
            using (new RecurrentThread(100, () => Interlocked.Increment(ref runs)))
            {
                Thread.Sleep(750);
            }
            Console.WriteLine("RecurrentThread: ran {0} times, every 100 ms, then stopped", runs);

            var schedular = new Schedular();
            var item = new PrintItem();
            item.SetMinute("*");
            schedular.Add(item);
            schedular.Start();
            Thread.Sleep(200);
            schedular.Stop();

            TaskRunner.RunWithExpiration(CancellationToken.None, TimeSpan.FromMilliseconds(100), token => token.WaitHandle.WaitOne(5000), null,
                ex => Console.WriteLine("TaskRunner: the action outlived its 100 ms expiration: {0}", ex.GetType().Name));

            var list = new ThreadSafeList<string>(true);
            foreach (var name in new[] { "a", "b", "a", "c" }) list.Add(name);
            list.Remove("b");
            Console.WriteLine("ThreadSafeList: unique list of a, b, a, c without b holds {0}", string.Join(", ", list.ToArray().OrderBy(i => i)));

            var runner = new LockRunner<Program, int>();
            runner.DefaultWaitForLock(42, token => Console.WriteLine(
                "LockRunner: DefaultWaitForLock ran the action on value 42; another runner could take it meanwhile: {0}", new LockRunner<Program, int>().GetLock(42)));
        }
    }
}
