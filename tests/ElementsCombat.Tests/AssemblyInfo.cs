using Xunit;

// The engine stand-in holds one world per process, so tests that run it take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
