namespace Broadside;

using HarmonyLib;
using UnityEngine;

/// When the local player spawns, the blueprint entries are warmed, one run
/// at a time.
[HarmonyPatch(typeof(Player), "OnSpawned")]
public static class KwBpWarm
{
    static bool warming;

    [HarmonyPostfix]
    static void Postfix(Player __instance) =>
        PatchGuard.Guard.Run<Player>("Broadside blueprint warm", Start, __instance);

    static void Start(Player player)
    {
        // Spawning again during a run does nothing; the flag is cleared only by the run's
        // completion callback.
        if (player != Player.m_localPlayer || warming || !KwShipBody.Drawn) return;
        warming = true;
        KwBpRunner.Run("Broadside blueprint warm", KwBpEntries.Warm(),
            () => { warming = false; });
    }
}
