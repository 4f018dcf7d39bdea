using Xunit;

// Each test's server holds pool threads for its listeners and connections: side by side, the tests starve Mono's thread pool.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
