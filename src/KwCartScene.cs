using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Hooks the cart into the game: a bed on each cargo cart as it wakes, the
/// crates' weight in its mass, and the crates let go when the cart is
/// destroyed or its object unloaded.
/// </summary>
[HarmonyPatch]
public static class KwCartScene
{
    [HarmonyPatch(typeof(Vagon), nameof(Vagon.Awake))]
    [HarmonyPostfix]
    private static void Woke(Vagon __instance)
    {
        var zdo = __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;

        // Only the cargo cart prefab gets a bed, and never a second one.
        if (zdo == null || zdo.GetPrefab() != KwCargoCart.PrefabHash || __instance.GetComponent<KwCartBed>() != null) return;

        try
        {
            __instance.gameObject.AddComponent<KwCartBed>();
        }
        catch (System.Exception e)
        {
            PatchGuard.Guard.Report(e, "Broadside cart bed");
        }
    }

    [HarmonyPatch(typeof(Vagon), nameof(Vagon.UpdateMass))]
    [HarmonyPostfix]
    private static void Mass(Vagon __instance)
    {
        // With no riders the game's own mass stands. Otherwise mass is base plus (store weight +
        // crate weight) × the item factor.
        if (__instance.m_container == null || !__instance.m_nview.IsOwner() || !__instance.TryGetComponent(out KwCartBed bed) || bed.Riders.Count == 0) return;

        var cargo = __instance.m_container.GetInventory().GetTotalWeight() + bed.Weight();

        __instance.SetMass(__instance.m_baseMass + cargo * __instance.m_itemWeightMassFactor);
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy), typeof(GameObject))]
    [HarmonyPrefix]
    private static void Destroying(GameObject go)
    {
        if (go == null || KwCartBed.Carried == 0 || !go.TryGetComponent(out KwCartBed bed)) return;

        var zdo = bed.Zdo;

        // The crates' marks are cleared only where this client owns the cart's data.
        Run(bed, zdo != null && zdo.IsOwner());
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnZDODestroyed))]
    [HarmonyPrefix]
    private static void Gone(ZNetScene __instance, ZDO zdo)
    {
        if (zdo == null || zdo.GetPrefab() != KwCargoCart.PrefabHash) return;

        // Recorded by id even when the cart's object is not loaded, so crates parked away from it
        // can see it is gone.
        KwCartBed.Destroyed(zdo.GetLong(KwCargoCart.IdHash, 0));

        // A prefix, so the cart's object is still in m_instances here.
        if (__instance.m_instances.TryGetValue(zdo, out var view) && view != null && view.TryGetComponent(out KwCartBed bed)) Run(bed, true);
    }

    /// <summary>
    /// Lets the crates go from carts whose data is gone while their object
    /// still holds riders. Sweeps only while some crate rides a cart.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
    [HarmonyPostfix]
    private static void Unloaded()
    {
        if (KwCartBed.Carried == 0) return;

        var beds = KwCartBed.Loaded;

        // Walked from the end, which stays correct if LetGo takes beds out of Loaded.
        for (var at = beds.Count - 1; at >= 0; at--)
        {
            var bed = beds[at];

            // Only beds whose object still holds riders after its data is gone.
            if (bed == null || bed.Riders.Count == 0 || bed.Zdo != null) continue;

            // Not destroyed: the marks stay, so the crates can find the cart again once it loads.
            Run(bed, false);
        }
    }

    /// <summary>A crate riding a cart can be aimed at, rather than the cart or its store.</summary>
    [HarmonyPatch(typeof(Player), "FindHoverObject")]
    [HarmonyPostfix]
    private static void Hover(Player __instance, ref GameObject hover)
    {
        if (hover == null || KwCartBed.Carried == 0) return;

        try
        {
            KwCartHover.Pick(__instance, ref hover);
        }
        catch (System.Exception e)
        {
            PatchGuard.Guard.Report(e, "Broadside cart hover");
        }
    }

    private static void Run(KwCartBed bed, bool destroyed)
    {
        try
        {
            bed.LetGo(destroyed);
        }
        catch (System.Exception e)
        {
            PatchGuard.Guard.Report(e, "Broadside cart crates let go");
        }
    }
}
