using Xunit;

// The settings folder and the host stand-in's active document are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
