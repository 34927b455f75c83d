using Xunit;

// The add-in keeps its state in statics (cultures, caches, licence state), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
