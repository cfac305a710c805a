using UnityEngine;

namespace Broadside;

/// <summary>What E at the winch means.</summary>
public static class KwTrawlCast
{
    // How far down the ray looks for the ship's own hull under the sheave.
    const float Below = 40f;

    // How far astern of the sheave the depth is sounded.
    const float Astern = 4f;

    /// <summary>
    /// Codes sent to the winch as the wanted action: 1 casts the net, 2 hauls it in.
    /// </summary>
    const int Shoot = 1;
    const int Hoist = 2;

    /// <summary>
    /// Shared buffer; any hits past the sixteenth are not seen.
    /// </summary>
    static readonly RaycastHit[] hits = new RaycastHit[16];
    /// <summary>
    /// Resolved on first use and cached; 0 means not yet resolved.
    /// </summary>
    static int mask;

    /// <summary>Hauls the net in when it is out, otherwise casts it if it can be cast.</summary>
    public static bool Use(KwTrawlWinch winch, Humanoid user)
    {
        var step = KwTrawlState.Step(winch.Zdo);
        // Hauling needs no checks. Only Out hauls, only Stowed may cast, and any other step counts
        // as busy.
        if (step == KwTrawlStep.Out) return Ask(winch, user, Hoist,
            "You haul in the trawl net");
        if (step != KwTrawlStep.Stowed)
        {
            ((Character)user).Message(MessageHud.MessageType.Center, "The net winch is busy");
            return false;
        }

        var why = Why(winch);
        if (why == null) return Ask(winch, user, Shoot, "You cast the trawl net");
        ((Character)user).Message(MessageHud.MessageType.Center, why);
        return false;
    }

    static bool Ask(KwTrawlWinch winch, Humanoid user, int want, string words)
    {
        // The request goes to the winch by RPC; the message is shown locally and true is returned
        // before the winch acts.
        winch.Net.InvokeRPC("BS_Trawl_Use", want);
        ((Character)user).Message(MessageHud.MessageType.Center, words);
        return true;
    }

    /// <summary>Why the net cannot be put out right now, or null if it can.</summary>
    public static string Why(KwTrawlWinch winch)
    {
        var ship = winch.Ship;
        if (ship == null)
            return "Build the net winch on a launched ship to trawl";

        var sheave = winch.Sheave.position;
        if (!OverWater(sheave, ship))
            return "The winch's arm must reach out over the water: build it at the stern or a side rail, facing out";

        // Depth is sounded 4 m astern, where the net trails, not under the sheave.
        var floor = KwTrawlSea.Floor(sheave - ship.transform.forward * Astern);
        // The floor must lie at least 3 m below the water: with water at 30, a floor at 28 is too
        // shallow.
        if (floor > KwTrawlSea.Water - 3f) return "Too shallow to trawl here";
        return null;
    }

    static bool OverWater(Vector3 sheave, KwShipRiders ship)
    {
        var body = ship.GetComponent<Rigidbody>();
        var (position, rotation) = ship.Pose;
        // The sheave point is moved from the ship's transform into the frame of ship.Pose before
        // the ray is cast down.
        var above = KwShipRiderPose.Carry(
            ship.transform.position, ship.transform.rotation,
            position, rotation, sheave);

        // Any hit on the ship's own body means the sheave is over the deck.
        if (mask == 0) mask = LayerMask.GetMask("Default", "piece", "vehicle");
        var n = Physics.RaycastNonAlloc(above, Vector3.down, hits, Below, mask, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < n; i++)
        {
            var collider = hits[i].collider;
            // Hits on any other body, such as terrain or another ship, do not count.
            if (collider != null && collider.attachedRigidbody == body) return false;
        }
        return true;
    }
}
