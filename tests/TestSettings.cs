using Xunit;

// The tests share the controller stand-in's boiler id, and with it the cache directories and the app's
// connection list, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
