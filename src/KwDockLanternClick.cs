using System;
using HarmonyLib;
using PatchGuard;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The placement of the dock lantern: the ghost hangs where the player aims, built from the same figures the
/// click is judged on (<see cref="KwDockLanternAim"/>); the click is refused where those figures give a reason,
/// and the placed piece is handed the site's spec (<see cref="KwDockLanternPiece.Take"/>).
/// </summary>
[HarmonyPatch(typeof(Player), "TryPlacePiece")]
public static class KwDockLanternClick
{
    /// <summary>
    /// The site from the latest hover. The placed piece gets its spec from this site, so it matches
    /// what the ghost showed.
    /// </summary>
    private static KwDockLanternSite last;
    private static bool dressed;

    /// <summary>
    /// The last cost shown, keyed by kind and wood.
    /// </summary>
    private static (string, Piece.Requirement[]) shown = ("", new Piece.Requirement[0]);

    /// <summary>
    /// The seed of the lantern's look for this placement; a new one is drawn after each placed lantern.
    /// </summary>
    private static int seed = NewSeed();

    /// <summary>
    /// Moves and shapes the ghost to the aimed site and shows its cost, or marks the ghost invalid with the
    /// reason as the hint.
    /// </summary>
    public static void Hover(Player player, GameObject ghost, Piece piece)
    {
        // The hover judges quietly; only the click's check may announce a denial.
        var site = last = KwDockLanternAim.Of(player, false);
        KwLadderTool.Told(site.Why ?? "");

        if (site.Why != null) {
            // A refused site puts the shared prefab's cost back to the default.
            Rest();
            player.m_placementStatus = Player.PlacementStatus.Invalid;
            player.SetPlacementGhostValid(false);
            return;
        }
        ghost.transform.SetPositionAndRotation(site.Origin, site.Turn);
        KwDockLanternLook.Ghost(ghost.transform, site.Kind, site.Length, seed);
        // This writes to the prefab's shared Piece; dressed records it so Rest can undo it.
        piece.m_resources = Cost(site);
        dressed = true;
        player.m_placementStatus = Player.PlacementStatus.Valid;
        player.SetPlacementGhostValid(true);
    }

    /// <summary>
    /// Sets the prefab's cost back to the default lantern's — the ghost's piece is shared data.
    /// </summary>
    public static void Rest()
    {
        if (!dressed) {
            return;
        }
        dressed = false;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("BS_dock_lantern") : null;
        if (prefab != null && ObjectDB.instance != null) {
            prefab.GetComponent<Piece>().m_resources = new KwDockLanternSpec(0f, KwPierKinds.Wood, 0, true).Requirements(true);
        }
    }

    /// <summary>
    /// What the site costs (cached: this runs on every aiming frame).
    /// </summary>
    private static Piece.Requirement[] Cost(KwDockLanternSite site)
    {
        var spec = site.Spec(seed);
        var key = $"{spec.Kind.Id}|{spec.Wood}";
        // The requirement array is rebuilt only when the kind or wood changes; otherwise the same
        // array is returned.
        if (shown.Item1 != key) {
            shown = (key, spec.Requirements(true));
        }
        return shown.Item2;
    }

    [HarmonyPrefix]
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        // Every other piece goes through the game's own placement.
        if (piece == null || piece.name != KwDockLanternPiece.Prefab) {
            return true;
        }
        // The click judges the site again with flash on, so a ward denial is shown.
        var why = Guard.Run("Broadside dock lantern", p => KwDockLanternAim.Of(p, true).Why, __instance);
        if (why == null) {
            return true;
        }
        KwLadderTool.Quiet();
        __instance.Message(MessageHud.MessageType.Center, why);
        __result = false;
        // Returning false skips the game's placement, and the false result reports that nothing
        // was placed.
        return false;
    }

    [HarmonyPostfix]
    private static void Postfix(Player __instance, Piece piece, bool __result)
    {
        // Only a successful placement of this prefab is handed a spec.
        if (!__result || piece == null || piece.name != KwDockLanternPiece.Prefab) {
            return;
        }
        Guard.Run("Broadside dock lantern", LanternPlaced, __instance);
    }

    /// <summary>
    /// Hands the newly placed lantern the spec of the site its click was allowed on.
    /// </summary>
    private static void LanternPlaced(Player player)
    {
        var site = last;
        var placed = KwPierBuild.Newest("BS_dock_lantern", player.GetPlayerID());
        if (site == null || site.Why != null || placed == null) {
            Log.Warn("Broadside: a dock lantern was placed without its site; it keeps a short post.");
            return;
        }
        KwDockLanternPiece.Take(placed.gameObject, site.Spec(seed));
        // A new seed is drawn only once a lantern has its spec, so the ghost's look and the placed
        // look share a seed.
        seed = NewSeed();
    }

    private static int NewSeed()
    {
        // The unsigned shift by one clears the sign bit and the OR sets the lowest bit, so the
        // seed is always positive and odd.
        return Environment.TickCount * -1640531535 >>> 1 | 1;
    }
}
