using Xunit;

// The platform stand-in keeps one shared store and the signed-in user per thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
