using System.Collections.Generic;
using System.Linq;
using PatchGuard;
using UnityEngine;

namespace Broadside;

// One ammunition pile: a chest that holds nothing but cannon ammunition, which a ship's
// guns reload from. Kind says which of the piles' definitions this one is, and with it
// what it holds and looks like.
public sealed class KwPile : MonoBehaviour
{
    /// <summary>
    /// The caller and the owner register and invoke by these names, so every peer must use the same
    /// strings.
    /// </summary>
    public const string TakeCall = "BS_Pile_Take";
    public const string TookCall = "BS_Pile_Took";

    // The most one ask takes from a pile.
    public const int MostAsked = 10;

    public int Kind;

    private Inventory inventory;

    public ZNetView Net { get; private set; }
    public Container Box { get; private set; }
    public KwPileDef Def => KwPiles.Of(Kind);
    // Until when this pile is not to be asked again. Per pile, not per round.
    public float QuietUntil { get; set; }

    // Whether this pile takes this item: the definition's own word.
    public bool Accepts(ItemDrop.ItemData item) => Def.Accepts(item);

    // How many of an item the pile holds now.
    public int Count(string name) => inventory?.CountItems(name, -1) ?? 0;

    // What was asked for, taken out. Nothing off a pile some other machine answers
    // for: owner only.
    public int Take(string name, int amount)
    {
        // Returns zero rather than throwing when the pile never started (no inventory), when the
        // amount is zero or less, or when this machine does not own the pile.
        if (inventory == null || amount <= 0 || !Net.IsValid() || !Net.IsOwner()) return 0;
        // Never more than the pile holds: asking for 10 with 4 there takes 4.
        var there = Mathf.Min(amount, inventory.CountItems(name));
        if (there > 0) inventory.RemoveItem(name, there);
        return there;
    }

    // The piles aboard a ship: the owned ones, or the others that are not resting from
    // an earlier ask.
    public static void OnShip(KwShipRiders ship, List<KwPile> into, bool owned)
    {
        foreach (var pile in loaded)
        {
            if (!pile.Net.IsValid() || pile.Net.IsOwner() != owned) continue;
            // Resting only applies to piles answered by other machines. Owned piles are taken from
            // directly.
            if (!owned && Time.time < pile.QuietUntil) continue;
            if (pile.Aboard(ship)) into.Add(pile);
        }
    }

    private bool Aboard(KwShipRiders ship)
    {
        var rider = GetComponent<KwShipRider>();
        return rider != null && rider.On == ship;
    }

    private void Start()
    {
        var net = GetComponent<ZNetView>();
        var box = GetComponent<Container>();
        // With no inventory, the pile never registers its calls or joins the loaded set, so it is
        // never asked.
        inventory = net != null && net.GetZDO() != null && box != null ? box.GetInventory() : null;
        if (inventory == null) return;
        (Net, Box) = (net, box);

        // The pile's two calls: the take, answered by its owner, and the answer back.
        Net.Register<int, string, int>(TakeCall, (sender, id, item, amount) =>
            Guard.Run("Broadside pile take", () => Asked(sender, id, item, amount)));
        Net.Register<int, string, int>(TookCall, (_, id, item, amount) =>
            Guard.Run("Broadside pile took", () => KwPileAsk.Answered(this, id, item, amount)));

        // Joins only after both calls are registered, so any pile in the set can answer.
        loaded.Add(this);
        KwPileFilter.Track(inventory, this);
    }

    private void OnDestroy()
    {
        loaded.Remove(this);
        if (inventory != null) KwPileFilter.Untrack(inventory);
    }

    // The owner's half: whatever was asked for taken if the pile has it, at most
    // MostAsked, and said back.
    private void Asked(long sender, int id, string item, int amount)
    {
        // Clamped before taking: an ask for 25 gets at most 10, even from a full pile.
        var there = Take(item, Mathf.Min(amount, MostAsked));
        // Answers even with zero, so the asker counts this ask as done.
        Net.InvokeRPC(sender, TookCall, id, item, there);
    }

    private static readonly HashSet<KwPile> loaded = new();
}
