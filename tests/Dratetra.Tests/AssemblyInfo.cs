// Tests change process-wide settings (XDG_DATA_HOME, output folders), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
