// Mono's TLS layer fails certificate checks when a process opens its first TLS connections in
// parallel (several tests reach the stand-ins over TLS), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
