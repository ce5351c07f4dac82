using Xunit;

// The tests change process-wide state (IoC providers, settings instances, environment): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
