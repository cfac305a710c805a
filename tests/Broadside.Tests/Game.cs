using Xunit;

// The engine and the game are one shared world: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Broadside.Tests;

/// <summary>Starts the plug-in and the game once, through the start program's own start-up, the camera zoomed all the way in to the player's eyes.</summary>
public class GameFixture
{
    public GameFixture()
    {
        Startup.Run();
        GameCamera.instance.m_minDistance = GameCamera.instance.m_distance = 0f;
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
