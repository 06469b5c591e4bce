// The tests share Prefs.Current, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
