using Xunit;

// The licence gate and the language are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
