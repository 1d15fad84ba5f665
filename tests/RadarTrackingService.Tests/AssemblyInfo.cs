using Xunit;

// The service keeps its settings and device leases in static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
