using Xunit;

// Several tests set process-wide CYRILIA_* environment variables; they must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
