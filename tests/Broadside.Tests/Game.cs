using Xunit;

namespace Broadside.Tests;

/// <summary>Starts the plug-in and the game once, through the start program's own start-up.</summary>
public class GameFixture
{
    public GameFixture() => Startup.Run();
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
