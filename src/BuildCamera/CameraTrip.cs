using UnityEngine;

namespace BuildCamera;

/// <summary>
/// Who is out looking through the camera, and the things that bring them back in.
/// </summary>
internal static class CameraTrip
{
    // who it is out for, and what the trip to them is like
    private static Player owner;
    private static CameraFlight flight;

    // what the camera was set to, and handed back with
    private static GameCamera camera;
    /// <summary>
    /// The zoom distance from the start of the trip, put back by End.
    /// </summary>
    private static float zoom;

    // whether the player has been hurt while it is out
    private static bool hurt;

    /// <summary>The trip under way, while the camera is out for the local player</summary>
    public static CameraFlight Current => owner != null && owner == Player.m_localPlayer ? flight : null;

    /// <summary>Whether the camera is out for them, so its keys and movement are theirs</summary>
    /// <param name="player">Whoever it may be</param>
    public static bool IsOutFor(Player player) => Current != null && player == owner;

    /// <summary>Takes the camera out for them, with the trip to them given</summary>
    /// <param name="player">Whoever may be standing in for the player</param>
    /// <param name="wanted">What the trip is like</param>
    /// <returns>Whether the trip took hold</returns>
    public static bool Begin(Player player, CameraFlight wanted)
    {
        // The old trip's Ended runs with Asked before the new checks. If the new trip then fails,
        // the old one is gone anyway.
        if (Current != null)
        {
            // a trip already under way is ended first
            End(CameraEnd.Asked);
        }

        GameCamera game = GameCamera.instance;
        // Before the first trip, and after any End, camera is null, so ViewTaken only tests the
        // game's state here. A dead, teleporting or attached player cannot start.
        if (player != Player.m_localPlayer || game == null || ViewTaken(player, game) != null || CameraMark.Taken(game))
        {
            return false;
        }

        owner = player;
        flight = wanted;
        camera = game;
        hurt = false;

        zoom = GameAccess.Distance(game);
        CameraPose.Start(game.transform);
        // The start is brought inside the bounds, then held by CameraGround to the height rules.
        CameraPose.Position = CameraGround.Hold(wanted.Bounds.Clamp(CameraPose.Position), wanted);

        // Removed again in End, so a trip never leaves a handler on the player.
        player.m_onDamaged += OnHurt;
        // The mark goes on last, only once every check has passed.
        CameraMark.Set(game);
        return true;
    }

    /// <summary>Brings the camera back to its player, for whatever <paramref name="reason"/> said</summary>
    /// <param name="reason">Why it came back</param>
    public static void End(CameraEnd reason)
    {
        // Read before clearing, so Ended runs with nothing under way and may start a new trip.
        CameraFlight wanted = flight;

        // With nothing out, End still clears the mark and does not call Ended.
        if (owner != null)
        {
            owner.m_onDamaged -= OnHurt;
        }

        if (camera != null)
        {
            GameAccess.Distance(camera) = zoom;
        }

        CameraMark.Clear();

        owner = null;
        flight = null;
        camera = null;

        wanted?.Ended?.Invoke(reason);
    }

    /// <summary>What brings it back on the frame the player has just had</summary>
    /// <param name="player">Whoever has just had their turn on the game</param>
    public static void Tick(Player player)
    {
        if (!IsOutFor(player))
        {
            return;
        }

        CameraEnd? reason = Why(player);
        if (reason != null)
        {
            End(reason.Value);
        }
    }

    private static CameraEnd? Why(Player player)
    {
        // Death and teleporting are checked before ViewTaken, which would also catch them, so they
        // report their own reason.
        if (player.IsDead())
        {
            return CameraEnd.Died;
        }

        if (player.IsTeleporting())
        {
            return CameraEnd.Teleported;
        }

        // hurt is set by any damage event, zero included, and stays set for the rest of the trip.
        if (hurt && flight.LeaveWhenHurt)
        {
            return CameraEnd.Hurt;
        }

        CameraEnd? answer = ViewTaken(player, GameCamera.instance);
        if (answer != null)
        {
            return answer;
        }

        // their own rule, last, so its safety checks have run before it is asked
        if (flight.Stays != null && !flight.Stays(player))
        {
            return CameraEnd.HostRule;
        }

        return null;
    }

    private static CameraEnd? ViewTaken(Player player, GameCamera game)
    {
        // If GameCamera.instance is no longer the camera taken at Begin, the trip ends.
        bool kept = camera == null || game == camera;
        if (game == null || !kept || player.IsDead() || player.IsTeleporting() || player.InCutscene())
        {
            return CameraEnd.ViewTaken;
        }

        // Being attached to something, or the game's own free-fly camera, also takes the view.
        if (player.GetAttachCameraPoint() != null || GameCamera.InFreeFly())
        {
            return CameraEnd.ViewTaken;
        }

        return null;
    }

    private static void OnHurt(float damage, Character attacker) => hurt = true;
}
