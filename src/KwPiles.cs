using System;
using System.Collections.Generic;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Ammunition packaged as buildables. A pile is the game's wooden chest, copied under its own name
/// and given the pile's label, size and model; one kind holds cannonballs, the other black powder.
/// </summary>
public static class KwPiles
{
    /// <summary>The prefab-name prefix; what a saved cart reads it as.</summary>
    public const string Prefix = "BS_pile_";
    /// <summary>
    /// Not read anywhere in this file; each pile's size comes from its KwPileDef.
    /// </summary>
    public const int Width = 4, Height = 2;

    private const string Source = "piece_chest_wood";
    private static readonly List<GameObject> built = new();

    /// <summary>The kinds, in build order.</summary>
    [PublicAPI] public static readonly KwPileDef[] Defs =
    {
        new("cannonballs", "Cannonball pile", "cannonballs", IsBall,
            new[] { ("Wood", 8), ("Stone", 4) }),
        new("powder", "Black powder pile", "black powder", IsPowder,
            new[] { ("Wood", 10), ("LeatherScraps", 2) }),
    };

    /// <summary>The built piles, for the source-file patch to list.</summary>
    public static IReadOnlyList<GameObject> All => built;

    /// <summary>Registers every pile once the scene is ready.</summary>
    public static void Install(Harmony harmony) =>
        BundlePrefabs.NetPrefabs.OnSceneAwake(harmony,
            scene => PatchGuard.Guard.Run("Broadside ammunition piles", () => Build(scene)));

    /// <summary>
    /// Any kind outside the table falls back to the first definition, so a stray stored value never
    /// indexes past Defs.
    /// </summary>
    public static KwPileDef Of(int kind) => Defs[kind >= 0 && kind < Defs.Length ? kind : 0];

    private static bool IsBall(ItemDrop.ItemData item) =>
        item.m_shared.m_ammoType == "$bs_ammo_cannonball";

    /// <summary>
    /// Looked up on first use and kept. While the lookup gives null it is retried on every call,
    /// and no item counts as powder.
    /// </summary>
    private static string? powder;
    private static bool IsPowder(ItemDrop.ItemData item)
    {
        powder ??= KwArmWords.SharedName("BS_BlackPowder");
        return powder != null && item.m_shared.m_name == powder;
    }

    private static void Build(ZNetScene scene)
    {
        // Piles are copied only once. A later scene wake re-registers the same objects instead of
        // copying the chest again.
        if (built.Count == 0) Create(scene);
        foreach (var pile in built) BundlePrefabs.NetPrefabs.Register(scene, pile);
        KwHammer.Refresh();
    }

    private static void Create(ZNetScene scene)
    {
        var chest = scene.GetPrefab(Source);
        // Make needs both the Container and the Piece, so a chest lacking either builds no piles
        // at all.
        if (chest == null || chest.GetComponent<Container>() == null || chest.GetComponent<Piece>() == null)
        {
            Log.Warn($"Broadside: the game's {Source} was not found; no ammunition piles.");
            return;
        }
        // The index becomes the pile's Kind, which Of reads back. Reordering Defs would pair each
        // pile with a different definition.
        for (var i = 0; i < Defs.Length; i++) built.Add(Make(chest, Defs[i], i));
        Log.Info($"Broadside: {built.Count} ammunition piles built.");
    }

    private static GameObject Make(GameObject chest, KwPileDef def, int kind)
    {
        var pile = BundlePrefabs.PrefabBench.Copy(chest, def.Prefab);
        var container = pile.GetComponent<Container>();
        (container.m_name, container.m_width, container.m_height) =
            (def.Label, def.Width, def.Height);
        var piece = pile.GetComponent<Piece>();
        (piece.m_name, piece.m_description, piece.m_category, piece.m_usage) =
            (def.Label, def.Description, Piece.PieceCategory.Misc, piece.m_usage | Piece.UsageTagFlags.small);
        pile.AddComponent<KwPile>().Kind = kind;
        if (KwPileModel.Wear(pile, chest, def.Bundle))
        {
            (container.m_open, container.m_closed) = (null, null);
            pile.AddComponent<KwPileFill>();
        }
        return pile;
    }
}

/// <summary>
/// The ammunition a captain can draw on: the ship's own piles, other piles on the ship when
/// planning, the spent-credit ledger and the captain's pack.
/// </summary>
public sealed class KwPileStore : KwAmmoStore
{
    private readonly Inventory? pack;
    private readonly bool planning;
    private readonly List<KwPile> owned = new();
    private readonly List<KwPile> others = new();

    /// <summary>What the order still needs of a pile other than this ship's own.</summary>
    [PublicAPI] public List<(KwPile Pile, string Word, int Amount)> Asks { get; } = new();

    private KwPileStore(KwShipRiders? ship, Player captain, bool planning)
    {
        pack = captain.GetInventory();
        this.planning = planning;
        // With no ship, only the credit and the pack are counted or drawn.
        if (ship == null) return;
        KwPile.OnShip(ship, owned, true);
        // Other piles are gathered only when planning, so a real take never draws from them.
        if (planning) KwPile.OnShip(ship, others, false);
    }

    /// <summary>The advisory read: what the ship's piles hold.</summary>
    public static KwPileStore Plan(KwShipRiders ship, Player captain) => new(ship, captain, true);

    /// <summary>The real one: the credit and the ship's own piles draw first, then the pack.</summary>
    public static KwPileStore Take(KwShipRiders ship, Player captain) => new(ship, captain, false);

    public override int Count(string name)
    {
        // In a real take, others is empty and adds nothing here.
        var total = KwPileCredit.Count(name) + (pack?.CountItems(name) ?? 0);
        foreach (var pile in owned) total += pile.Count(name);
        foreach (var pile in others) total += pile.Count(name);
        return total;
    }

    public override void Remove(string name, int amount)
    {
        // Planning removes nothing; it only records what other piles would have to give.
        if (planning) { Ask(name, amount); return; }
        // Draw order is the credit, then this ship's piles, then the pack for whatever is still
        // short.
        amount -= KwPileCredit.Spend(name, amount);
        foreach (var pile in owned) amount -= pile.Take(name, amount);
        if (amount > 0) pack?.RemoveItem(name, amount);
    }

    private void Ask(string name, int amount)
    {
        // The credit and own piles are counted first, and only the rest is asked of others. For
        // example, needing 10 with 2 credit and 5 owned leaves 3. Pile A holding 1 is asked 1, and
        // pile B holding 5 is asked 2. Once amount reaches zero or below, every later ask is
        // skipped.
        amount -= KwPileCredit.Count(name);
        foreach (var pile in owned) amount -= pile.Count(name);
        foreach (var pile in others)
        {
            var ask = Math.Min(amount, pile.Count(name));
            if (ask <= 0) continue;
            Asks.Add((pile, name, ask));
            amount -= ask;
        }
    }
}
