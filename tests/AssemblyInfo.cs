using Xunit;

// Tests share fixed ports, stand-in device files and forms, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
