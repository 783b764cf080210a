global using Xunit;

// Tests read pages through PDFium directly too, and PDFium is one per process and not
// thread-safe; the engine serialises its own calls, so the test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
