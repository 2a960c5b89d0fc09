using Xunit;

// The program keeps its state in static classes (ICConfig, Command, EncryptUtil, About, Tar),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
