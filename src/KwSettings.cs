namespace Broadside;

// The player's choices for the whole mod.
public static class KwSettings
{
    // Whether any piece may be built aboard a launched ship, not only the ship fittings.
    public static bool BuildingOnShips { get; set; }

    // Scales the sail and oar forces up and the forward drag down.
    public static float Speed { get; set; } = 1f;
}
