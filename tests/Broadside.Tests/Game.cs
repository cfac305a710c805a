using Xunit;

// The engine and the game are one shared world: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Broadside.Tests;

/// <summary>Starts the plug-in and the game once, through the start program's own start-up.</summary>
public class GameFixture
{
    public GameFixture() => Startup.Run();
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
