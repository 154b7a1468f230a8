using Xunit;

// The replay tests play the synthetic fixture against the hub's wall-clock tick; run the test
// classes one after another so that no other test's load stretches their timing.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
