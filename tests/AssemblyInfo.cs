using Xunit;

// The engine stand-in keeps one static world (scenes, objects, input, time), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
