// The servers under test share one data folder (the kept certificate, the ffmpeg tools) and the
// firewall tests change PATH, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
