/*
 * Registers a "kwship" console command when the terminal initialises and, for "kwship clear",
 * removes each piece within 40 m of the local player whose prefab name starts with "KW_", then
 * prints how many were removed. Registration and each command run are passed through
 * PatchGuard.Guard.Run.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>The console's one Broadside command: clearing Broadside pieces near the
/// player.</summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
public static class KwDockCommand
{
    private const float Reach = 40f;
    private static bool registered;

    [HarmonyPostfix]
    private static void Postfix() { PatchGuard.Guard.Run("Broadside kwship command", Register); }

    private static void Register()
    {
        // The flag limits registration to the first postfix call, however often InitTerminal runs.
        if (registered) return;
        registered = true;
        new Terminal.ConsoleCommand("kwship", "clear - Broadside: remove every Broadside piece within 40 m", Run,
            true, false, false, false, false, false,
            () => new List<string> { "clear" }, false, false, false);
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        PatchGuard.Guard.Run("kwship", Dispatch, args);
    }

    private static void Dispatch(Terminal.ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        // With no argument the verb is empty and falls through to the usage line; lowercasing lets
        // "CLEAR" match.
        string verb = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        if (player == null || ZNetScene.instance == null) return;

        if (verb != "clear") {
            args.Context?.AddString("kwship clear");
            return;
        }

        args.Context?.AddString(string.Format("Removed {0} Broadside pieces.", Clear(player.transform.position)));
    }

    /// <summary>Remove every Broadside piece within reach, claiming each first and
    /// dropping whatever a shield rack holds.</summary>
    private static int Clear(Vector3 centre)
    {
        var nearby = new List<Piece>();
        Piece.GetAllPiecesInRadius(centre, Reach, nearby);
        int removed = 0;
        foreach (Piece piece in nearby) {
            ZNetView view = piece.GetComponent<ZNetView>();
            // Pieces without a valid network view are skipped, as is anything whose prefab name
            // lacks the "KW_" prefix.
            if (piece == null || view == null || !view.IsValid()) continue;
            if (!Utils.GetPrefabName(piece.gameObject).StartsWith("KW_")) continue;

            // Ownership is claimed before the rack's contents are dropped and the object is
            // destroyed.
            view.ClaimOwnership();
            piece.GetComponent<KwShieldRack>()?.DropAll();
            ZNetScene.instance.Destroy(piece.gameObject);
            removed++;
        }
        return removed;
    }
}
