using Xunit;

// Diagprog4Device, SharedResources and the device handle are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
