// The tests share process-wide state: the console, the culture, the simulated-dialpad variable and
// WinForms, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
