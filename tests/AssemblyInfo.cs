// The tests share the process-wide APPHOST_CONFIG setting, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
