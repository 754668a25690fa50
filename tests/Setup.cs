using Xunit;

// The game's clock, keys and the plugin's state are static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
