using UnityEngine;

namespace BuildCamera;

/// <summary>
/// Builds a player may reach what the camera is pointed at, and what they may not.
/// </summary>
internal static class CameraReach
{
    private const float GameRayLength = 50f;
    private const float Unbounded = 100000f;

    /// <summary>
    /// Lets the player reach what the camera is on, where the game reaches only out of it,
    /// putting the limit back to what it was with <see cref="Close"/>.
    /// </summary>
    /// <param name="player">Whoever is building</param>
    /// <param name="mask">
    ///     What may be reached. A reach decides this from inside the game's own test, so the reach
    ///     stands until the game's own call back puts it to what it is.
    /// </param>
    /// <param name="extra">
    ///     Spare reach on top of the trip's own, for a use that needs a wider cone than the game's
    /// </param>
    /// <returns>What it was, passed back again with <see cref="Close"/></returns>
    public static float Open(Player player, int mask, float extra)
    {
        CameraFlight flight = CameraTrip.Current;
        if (flight == null || !CameraTrip.IsOutFor(player) || GameCamera.instance == null)
        {
            // NaN means nothing was changed, and Close recognises it and leaves the limit alone.
            return float.NaN;
        }

        float restore = player.m_maxPlaceDistance;
        float reach = flight.Reach(player) + extra;
        // The game's own distance test then always passes or always fails, so the raycast here
        // decides. With a reach of 50 and extra 10, a hit at 55 m may be reached and one at 62 m
        // may not.
        player.m_maxPlaceDistance = InReach(mask, reach) ? Unbounded : -Unbounded;
        return restore;
    }

    /// <summary>Puts the limit <see cref="Open"/> set aside back where it was</summary>
    /// <param name="player">Whoever had it lifted</param>
    /// <param name="saved">What it was, as <see cref="Open"/> returned it</param>
    public static void Close(Player player, float saved)
    {
        // Every Open must be matched by a Close with its result, or the limit stays at plus or
        // minus 100000.
        if (!float.IsNaN(saved))
        {
            player.m_maxPlaceDistance = saved;
        }
    }

    private static bool InReach(int mask, float reach)
    {
        Transform eye = GameCamera.instance.transform;
        // The ray runs at least 50 m, and further when the reach is above 50. A hit exactly
        // at the reach does not count.
        return Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, Mathf.Max(GameRayLength, reach), mask)
            && hit.distance < reach;
    }
}
