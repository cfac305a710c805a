using HarmonyLib;
using UnityEngine;

namespace Broadside {
    // Blueprint ships' looks are built on demand, so once the local player has spawned they are
    // warmed in the background and the first placement does not have to build them.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class KwBpWarm {
        private static bool warming;

        [HarmonyPostfix]
        private static void Postfix(Player __instance) => PatchGuard.Guard.Run(
            "Broadside blueprint warm", Start, __instance
        );

        private static void Start(Player player) {
            // Only the local player's spawn warms, only once at a time, and only when ship bodies
            // are drawn; warming is cleared when the run ends, so a later spawn can warm again.
            if (player != Player.m_localPlayer || warming || !KwShipBody.Drawn) { return; }
            warming = true;
            KwBpRunner.Run("Broadside blueprint warm", KwBpEntries.Warm(), () => warming = false);
        }
    }
}
