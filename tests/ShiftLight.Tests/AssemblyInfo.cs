using Xunit;

// The driver, the state and the stand-in unit are one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
