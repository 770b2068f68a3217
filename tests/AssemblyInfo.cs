// The game keeps static state (singletons, the state stack), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
