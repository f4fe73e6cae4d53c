// The service, the registry stand-in and isolated storage are shared state.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
