// The tests block threads and wait on timers: run one class at a time so the thread pool stays free for them
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
