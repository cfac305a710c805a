using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// Gives a piece its rider component when it awakens and its ZDO names the ship it rides.
[HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
public static class KwShipRiderWake {
    [HarmonyPostfix]
    private static void Postfix(Piece __instance) {
        ZNetView view = __instance.m_nview;
        ZDO zdo = view != null ? view.GetZDO() : null;
        // Only a piece whose ZDO names a ship gets a rider, and never a second one.
        if (zdo == null || zdo.GetLong(KwShipRider.ShipHash) == 0 || __instance.GetComponent<KwShipRider>() != null) return;
        // A failure is reported rather than thrown, so the piece's own Awake still stands.
        try { __instance.gameObject.AddComponent<KwShipRider>(); }
        catch (System.Exception ex) { PatchGuard.Guard.Report(ex, "Broadside ship rider"); }
    }
}

/// Lets go of a launched hull's riders when the scene destroys it, when its ZDO is destroyed, and
/// when it is unloaded.
[HarmonyPatch]
public static class KwShipRiderScene {
    /// <summary>
    /// Compared with the ZDO's prefab hash, so a hull is recognised even when it is not loaded
    /// here.
    /// </summary>
    private static readonly int ShipPrefab = "KW_ship".GetStableHashCode();

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy), typeof(GameObject))]
    [HarmonyPrefix]
    private static void Destroying(GameObject go) {
        // With no hull loaded, no scene destroy pays for a component lookup.
        if (go == null || KwShipRiders.Loaded.Count == 0 || !go.TryGetComponent(out KwShipRiders ship)) return;
        ZDO zdo = ship.Zdo;
        // Only the owner counts the hull as destroyed. Elsewhere its riders let go as on unload.
        Run(ship, zdo != null && zdo.IsOwner());
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnZDODestroyed))]
    [HarmonyPrefix]
    private static void Gone(ZNetScene __instance, ZDO zdo) {
        if (zdo == null || zdo.GetPrefab() != ShipPrefab) return;
        // A destroyed hull's id is remembered as gone, whether it is loaded here or not.
        KwShipRiders.Destroyed(zdo.GetLong(KwShipRiders.IdHash));
        // As a prefix this runs while the instance is still in m_instances, so a loaded hull is
        // still found.
        if (__instance.m_instances.TryGetValue(zdo, out ZNetView view) && view != null && view.TryGetComponent(out KwShipRiders ship))
            Run(ship, true);
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
    [HarmonyPostfix]
    private static void Unloaded() {
        // A hull that still holds riders but has lost its ZDO was unloaded, not destroyed.
        foreach (KwShipRiders ship in KwShipRiders.Loaded)
            if (ship != null && ship.Riders.Count > 0 && ship.Zdo == null) Run(ship, false);
    }

    private static void Run(KwShipRiders ship, bool destroyed) {
        // Failures are reported rather than thrown, so the scene's own call goes on.
        try { ship.LetGo(destroyed); }
        catch (System.Exception ex) { PatchGuard.Guard.Report(ex, "Broadside ship riders let go"); }
    }
}
