using Xunit;

// The tests share the settings (some change them for a while) and the stand-in's tables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
