using Xunit;

// The client keeps its state in statics (Globals, Options, the descriptor lookups, the trial delay):
// the test classes run one after the other so that none sees another's state half set.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
