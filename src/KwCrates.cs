using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BundlePrefabs;
using HarmonyLib;
using PatchGuard;
using UnityEngine;    

namespace Broadside;

// Storage crates made from the game's wood chest: the same container with the crate's
// own size, name and look, made to ride a ship's deck. Four sizes: the small and large
// crates, and the same two slatted.
public static class KwCrates
{
    /// <summary>
    /// The crate prefab names are this prefix plus each definition's id.
    /// </summary>
    public const string Prefix = "BS_crate_";
    private const string Source = "piece_chest_wood";

    // What the four are and what they cost: the small crate, the large one, and each of
    // those slatted.
    public static readonly KwCrateDef[] Defs =
    {
        new KwCrateDef("small", "Small storage crate", 4, 2,
            ("Wood", 8), ("LeatherScraps", 2)),
        new KwCrateDef("large", "Large storage crate", 6, 3,
            ("FineWood", 10), ("LeatherScraps", 4)),
        new KwCrateDef("slat_small", "Small slatted crate", 4, 2, ("Wood", 10)) { Marked = true },
        new KwCrateDef("slat_large", "Large slatted crate", 6, 3, ("FineWood", 12)) { Marked = true },
    };

    /// <summary>
    /// Filled once and kept across scene wakes, so later wakes register the same objects instead of
    /// making new copies.
    /// </summary>
    private static readonly List<GameObject> built = new();

    public static IReadOnlyList<GameObject> All => built;

    // Each time ZNetScene wakes: the crates are made once and registered with every scene.
    public static void Install(Harmony harmony)
    {
        NetPrefabs.OnSceneAwake(harmony, scene =>
            Guard.Run("Broadside storage crates", () => Build(scene)));
    }

    private static void Build(ZNetScene scene)
    {
        // Only builds while nothing is built. If the chest was missing, the list stays empty and
        // the next wake tries again.
        if (built.Count == 0) Create(scene);
        // Runs on every wake, not only the first, so each new scene gets the crates built earlier.
        foreach (var crate in built) NetPrefabs.Register(scene, crate);
        KwHammer.Refresh();
    }

    private static void Create(ZNetScene scene)
    {
        var chest = scene.GetPrefab(Source);
        // Make reads both Container and Piece without checking for null, so a chest lacking either
        // builds no crates.
        if (chest == null || chest.GetComponent<Container>() == null ||
            chest.GetComponent<Piece>() == null)
        {
            Log.Warn("Broadside: the game's " + Source + " was not found; no storage crates.");
            return;
        }

        foreach (var def in Defs) built.Add(Make(chest, def));
        Log.Info("Broadside: " + built.Count + " storage crates built.");
    }

    // The chest as it is, with the crate's own size, name and description, and, where
    // its bundle loads, its own look.
    private static GameObject Make(GameObject chest, KwCrateDef def)
    {
        var crate = PrefabBench.Copy(chest, def.Prefab);
        var container = crate.GetComponent<Container>();

        var piece = crate.GetComponent<Piece>();
        container.m_name = piece.m_name = def.Label;
        container.m_width = def.Width;
        container.m_height = def.Height;
        piece.m_description = def.Description;

        // Misc, with the crate's own usage tag added.
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_usage |= Piece.UsageTagFlags.Free;
        // Without its own model, the copy keeps the chest's look and its open and closed states
        // stay in use.
        if (!KwCrateModel.Wear(crate, chest, def.Bundle, def.Marked)) return crate;
        // Cleared so the container has no open and closed objects of the chest's to switch.
        container.m_open = null;
        container.m_closed = null;
        // The crate's own lid in place of the chest's open and closed states.
        crate.AddComponent<KwCrateLid>();
        // The slatted crates get their bundle's markings painted on.
        if (def.Marked) crate.AddComponent<KwCrateCoat>().Bundle = def.Bundle;

        Liftable(crate);
        return crate;
    }

    private static void Liftable(GameObject copy)
    {
        // Support wear stays on; the crate gets its carrying and its look.
        if (copy.TryGetComponent<WearNTear>(out var wear)) wear.m_noSupportWear = false;
        copy.AddComponent<KwCrate>();
        copy.AddComponent<KwCrateLook>();
    }
}
