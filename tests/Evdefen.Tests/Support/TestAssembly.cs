using Xunit;

// The stand-in and the add-in keep static state (current application, settings, environment variables), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
