using UnityEngine;

namespace BuildCamera;

/// <summary>
/// A mark on the real camera while it is out, so another build camera will not take it over.
/// </summary>
internal static class CameraMark
{
    /// <summary>What it is called, the same in every build camera</summary>
    public const string Name = "BuildCamera_out";

    /// <summary>
    /// Holds only the mark this mod made, so Taken can tell it from another build camera's mark of
    /// the same name.
    /// </summary>
    private static GameObject mine;

    /// <summary>
    /// Whether somebody else has their camera out, so ours is already taken
    /// </summary>
    public static bool Taken(GameCamera game)
    {
        Transform mark = game.transform.Find(Name);
        // The mark is found by name alone. Any child with this name that is not ours counts as
        // taken.
        return mark != null && mark.gameObject != mine;
    }

    /// <summary>Marks the camera, so nobody else takes it while ours is out</summary>
    public static void Set(GameCamera game)
    {
        // Must follow a Clear. A second Set leaves the first mark on the camera, and Taken then
        // reads it as someone else's.
        mine = new GameObject(Name);
        mine.transform.SetParent(game.transform, false);
    }

    /// <summary>Takes the mark off the camera, if it is ours</summary>
    public static void Clear()
    {
        if (mine != null)
        {
            // Destroyed at once, so a Taken check later in the same frame no longer finds it.
            Object.DestroyImmediate(mine);
        }

        mine = null;
    }
}
