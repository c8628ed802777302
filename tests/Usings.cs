// The launcher's windows share one UI state, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
