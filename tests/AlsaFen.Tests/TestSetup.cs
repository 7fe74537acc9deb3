using Xunit;

// Tests share process-wide state (environment variables such as ALSAFEN_DATA_DIR, the engine
// stand-in, worker processes), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
