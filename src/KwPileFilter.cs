using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

// An ammunition pile only holds what it was built for. Everything that puts items into
// an inventory is checked here; a cart's storage that carries crates refuses everything
// (KwCartBed).
[HarmonyPatch]
public static class KwPileFilter
{
    public const string WrongItem = "$msg_wrongitem";
    private const float Quiet = 0.5f;

    public static void Track(Inventory inventory, KwPile pile) => piles[inventory] = pile;
    public static void Untrack(Inventory inventory) => piles.Remove(inventory);

    // What a pile's own inventory will and will not take, with the cart's refusal
    // checked first.
    public static bool Refuses(Inventory inventory, ItemDrop.ItemData item)
    {
        // The cart check comes first, so a refusing cart storage refuses even when no pile is
        // tracked.
        if (item != null && KwCartBed.Stores > 0 && KwCartBed.Refuses(inventory)) return true;
        if (piles.Count == 0 || item == null || !piles.TryGetValue(inventory, out var pile) || pile == null) return false;

        // While the container loads its saved contents nothing is refused, so items already stored
        // come back in.
        return !pile.Box.m_loading && !pile.Accepts(item);
    }

    /// <summary>
    /// All three AddItem overloads get the same check. An overload left unpatched would let items
    /// in.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
    [HarmonyPrefix]
    private static bool AddItem(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // A prefix returning false skips the game's method, and __result becomes the call's return
        // value.
        return Allow(__instance, item, ref __result);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i))]
    [HarmonyPrefix]
    private static bool AddItemAt(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        return Allow(__instance, item, ref __result);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    [HarmonyPrefix]
    private static bool AddItemInto(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        return Allow(__instance, item, ref __result);
    }

    // Whether there is room: never for an item the inventory refuses.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
    [HarmonyPrefix]
    private static bool CanAddItem(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // True lets the game's own room check run.
        if (!Refuses(__instance, item)) return true;

        __result = false;
        return false;
    }

    // Moving items between inventories by hand. Refusing the landing is not enough on its
    // own: dropping onto an occupied slot swaps, so a swap that would put a refused item
    // into the inventory it came from is refused as well.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    [HarmonyPrefix]
    private static bool DropItem(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
    {
        var into = __instance.m_inventory;
        // Moves within one inventory are not checked. The whole check is skipped when there are
        // neither piles nor refusing carts.
        if ((piles.Count == 0 && KwCartBed.Stores == 0) || into == null || fromInventory == null || fromInventory == into) return true;

        // The landing is checked first, then the swap. The message goes to whichever inventory
        // refuses.
        var refused = Refuses(into, item) ? into
            : Swaps(fromInventory, into, item, pos) ? fromInventory
            : null;
        if (refused == null) return true;

        Say(refused);
        __result = false;
        return false;
    }

    // Whether taking the item out of the first inventory, dropped onto this position in
    // the second, would hand back an item that the first refuses.
    private static bool Swaps(Inventory pile, Inventory into, ItemDrop.ItemData item, Vector2i pos)
    {
        var cart = KwCartBed.Stores > 0 && KwCartBed.Refuses(pile);
        // Only piles and refusing carts have anything to guard.
        if (!cart && !piles.ContainsKey(pile)) return false;

        var there = into.GetItemAt(pos.x, pos.y);
        // For a cart, only a true trade brings an item back. For a pile, any other item in that
        // slot is checked, and Refuses decides.
        return there != null && there != item && (cart ? Trades(there, item) : true) && Refuses(pile, there);
    }

    // Whether dropping the item onto the one there swaps them rather than stacking: a
    // different name, a different quality where qualities exist, or an item that does
    // not stack.
    private static bool Trades(ItemDrop.ItemData there, ItemDrop.ItemData item)
    {
        return there.m_shared.m_name != item.m_shared.m_name
            || (item.m_shared.m_maxQuality > 1 && there.m_quality != item.m_quality)
            || there.m_shared.m_maxStackSize == 1;
    }

    private static bool Allow(Inventory inventory, ItemDrop.ItemData item, ref bool result)
    {
        if (!Refuses(inventory, item)) return true;

        Say(inventory);
        result = false;
        return false;
    }

    // The refusal, said to the player who has the inventory open, at most once every
    // half second.
    private static void Say(Inventory pile)
    {
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        if (gui == null || player == null || gui.m_currentContainer == null ||
            gui.m_currentContainer.GetInventory() != pile || Time.time < said + Quiet) return;

        said = Time.time;
        player.Message(MessageHud.MessageType.Center,
            KwCartBed.Stores > 0 && KwCartBed.Refuses(pile)
                ? "The cart carries crates now: nothing more goes in here"
                : WrongItem);
    }

    private static readonly Dictionary<Inventory, KwPile> piles = new();
    /// <summary>
    /// Starts far in the past, so the first refusal is always said.
    /// </summary>
    private static float said = -99f;
}
