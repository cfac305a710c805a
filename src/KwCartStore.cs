using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// While carts carry crates their stores take nothing in: this says so on the
/// store, and hands an empty one over to the cart.
/// </summary>
[HarmonyPatch]
public static class KwCartStore
{
    /// <summary>
    /// An interaction with the cart's empty store, handed to the cart itself
    /// while the store takes nothing in.
    /// </summary>
    public static bool Forward(Container box, Humanoid who, bool hold, bool alt, out bool result)
    {
        result = false;

        // Stores == 0 skips the check outright; only a store that refuses goods is handed on.
        if (box.m_wagon == null || KwCartBed.Stores == 0 || !KwCartBed.Refuses(box.GetInventory())) return false;
        // A store still holding goods opens as usual, so they can be taken out.
        if (box.GetInventory().NrOfItems() > 0) return false;

        // true tells the caller the interaction was handled here.
        result = box.m_wagon.Interact(who, hold, alt);

        return true;
    }

    /// <summary>
    /// The cart's store, while it takes nothing in, reads as the cart when
    /// empty and says how to take the goods out when not. A crate riding a
    /// cart adds how to unload it.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    [HarmonyPostfix]
    private static void Hover(Container __instance, ref string __result)
    {
        if (__instance.m_wagon != null)
        {
            __result = PatchGuard.Guard.Run("Broadside cart storage hover", (Container box, string text) => Storage(box, text), __instance, __result);

            return;
        }

        // On null means the crate is not riding a loaded cart, so no unload line is added.
        if (KwCartBed.Carried == 0 || !__instance.TryGetComponent(out KwCartRider rider) || rider.On == null) return;

        __result += Localization.instance.Localize(KwCartText.UnloadLine);
    }

    private static string Storage(Container box, string text)
    {
        if (KwCartBed.Stores == 0 || !KwCartBed.Refuses(box.GetInventory())) return text;

        // An empty store shows the cart's own hover text with a note that it carries crates.
        if (box.GetInventory().NrOfItems() == 0) return Localization.instance.Localize(KwCartText.Empty(box.m_wagon.GetHoverText()));

        return Localization.instance.Localize(KwCartText.Draining(box.m_name));
    }
}
