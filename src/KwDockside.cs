using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    // The dockside decorations: harbour furnishings built as copies of the game's
    // own pieces, each wearing its model from a bundle. Every one is crafted at the
    // workbench, weathers like the base it is copied from, and can stand on water.
    public static class KwDockside
    {
        public const string Prefix = "BS_dock_";
        public const string Table = "piece_table";

        private const string Brazier = "piece_brazierfloor01";
        private const string Chest = "piece_chest_wood";
        private const string ChestBody = "woodchest";
        private const string Workbench = "piece_workbench";

        // The prefabs are made once per process; each scene registers them again.
        private static bool made;
        /// <summary>
        /// Holds only the pieces that were made, in Defs order with failures skipped; it is filled
        /// once and registered again on every scene.
        /// </summary>
        private static readonly List<GameObject> built = new List<GameObject>();
        public static IReadOnlyList<GameObject> All => built;

        // The harbour's own furnishings.
        private static readonly KwDockDef[] Harbour =
        {
            new KwDockDef("mooringpost", "Mooring post", "A thick oak bollard, iron-banded, with a hawser wound round it.", 0.4f,
                new[] { ("Wood", 6), ("LeatherScraps", 2) })
                { Fit = KwDockMooring.Fit, Decor = new KwDecorFit(0.45f, 0.45f, 1.05f, KwDecorPlace.Shore) { Spacing = 0.8f, Wet = true } },
            new KwDockDef("anchor", "Stone anchor", "A killick anchor: a stone held in a lashed timber frame, its line coiled.", 0.6f,
                new[] { ("Stone", 6), ("Wood", 4), ("LeatherScraps", 2) })
                { Decor = new KwDecorFit(1.6f, 0.9f, 0.45f, KwDecorPlace.Shore) { Spacing = 0.8f, Wet = true } },
            new KwDockDef("oarrack", "Oar rack", "Eight oars standing blades up in a rack.", 0f,
                new[] { ("Wood", 12) })
                { Decor = new KwDecorFit(2f, 0.7f, 2.9f, KwDecorPlace.Ground | KwDecorPlace.Deck) { Spacing = 0.8f } },
            new KwDockDef("shieldrack", "Shield rack", "Four painted round shields hung ready for a ship's rail.", 0.3f,
                new[] { ("Wood", 10), ("Resin", 2), ("LeatherScraps", 4) })
                { Decor = new KwDecorFit(2f, 0.6f, 1.3f, KwDecorPlace.Ground | KwDecorPlace.Deck) { Spacing = 0.8f } },
            new KwDockDef("netrack", "Net drying rack", "A fishing net drying over a pole, cork floats along its head and stones at its foot.", 0f,
                new[] { ("Wood", 6), ("LeatherScraps", 4), ("Stone", 2) })
                { Decor = new KwDecorFit(3.4f, 0.8f, 2.3f, KwDecorPlace.Ground | KwDecorPlace.Deck | KwDecorPlace.Shore) { Spacing = 1f } },
            new KwDockDef("creels", "Lobster pots", "Three domed lobster pots, a marker buoy and a coil of line.", 0f,
                new[] { ("Wood", 6), ("LeatherScraps", 3), ("Resin", 2) })
                { Decor = new KwDecorFit(1.3f, 0.8f, 0.9f, KwDecorPlace.Ground | KwDecorPlace.Deck | KwDecorPlace.Shore) { Spacing = 0.6f } },
            new KwDockDef("beacon", "Harbour beacon", "A landing beacon: an iron fire basket on a tall post, fed like a standing brazier.", 0.4f,
                new[] { ("Wood", 10), ("Bronze", 2) })
                { Base = Brazier, Usage = Piece.UsageTagFlags.WakeUp, KeepsComfort = true, Fit = KwDockFire.Light,
                  Decor = new KwDecorFit(1.2f, 1.2f, 4.6f, KwDecorPlace.Ground | KwDecorPlace.Deck | KwDecorPlace.Shore) { Spacing = 1.5f } },
            new KwDockDef("vane", "Weather vane", "A gilt vane on a tall post that turns to the wind.", 0.7f,
                new[] { ("Wood", 6), ("Stone", 4), ("Bronze", 2) })
                { Fit = KwDockVane.Fit, Decor = new KwDecorFit(1f, 1f, 4.2f, KwDecorPlace.Ground | KwDecorPlace.Deck | KwDecorPlace.Shore) { Spacing = 1.5f } },
        };

        // The harbour's own pieces, then the yard's and the quay's, each followed by its wood variants where it has them.
        public static readonly KwDockDef[] Defs =
            KwDockTiers.Expand(Harbour.Concat(KwDockYard.Defs).Concat(KwDockQuay.Defs));

        public static void Install(Harmony harmony)
        {
            // Build runs on each scene awake, not once, so every new ZNetScene gets the pieces
            // registered.
            BundlePrefabs.NetPrefabs.OnSceneAwake(harmony, scene => PatchGuard.Guard.Run("Broadside dockside decorations", () => Build(scene)));
        }

        /// <summary>
        /// made is set before Create runs, so a Create that throws partway is not retried on a
        /// later scene; that scene registers whatever was built.
        /// </summary>
        private static void Build(ZNetScene scene)
        {
            // The prefabs are made once; the registration runs for every scene.
            if (!made) { made = true; Create(scene); }
            foreach (GameObject piece in built) { BundlePrefabs.NetPrefabs.Register(scene, piece); }
            // Runs after the registration, so the refresh sees this scene's pieces in place.
            KwHammer.Refresh();
        }

        private static void Create(ZNetScene scene)
        {
            // The game's wooden chest lends its wood material to the decorations.
            GameObject chest = scene.GetPrefab(Chest);
            // When icons cannot render, the material is not borrowed and wood stays null with no
            // warning; the warning below fires only when rendering was possible.
            Material wood = KwIcons.CanRender ? BundlePrefabs.GameMaterials.Borrow(chest, ChestBody) : null;
            if (KwIcons.CanRender && wood == null)
            {
                Log.Warn("Broadside: no woodchest material on the game's " + Chest
                         + "; the dockside decorations wear their bundles' placeholders.");
            }
            // A piece that cannot be made is left out, not fatal to the rest.
            CraftingStation workbench = scene.GetPrefab(Workbench)?.GetComponent<CraftingStation>();
            // Defs already includes the wood variants, so each variant is attempted on its own;
            // one that fails leaves its plain piece and the other variant standing.
            foreach (KwDockDef def in Defs)
            {
                GameObject made = Attempt(scene, def, wood, workbench);
                if (made != null) { built.Add(made); }
            }
            // Icons are rendered only after every piece exists, so one rig serves them all.
            KwDockTiers.Icons(built);
            // The total counts the wood variants, since Defs holds them.
            Log.Info("Broadside: " + built.Count + " of " + Defs.Length
                     + " dockside decorations built.");
        }

        private static GameObject Attempt(ZNetScene scene, KwDockDef def, Material wood, CraftingStation bench)
        {
            // Anything thrown while making one def is logged and turns into a missing piece.
            try { return Make(scene, def, wood, bench); }
            catch (Exception e)
            {
                Log.Warn("Broadside: " + def.Prefab + " could not be made and is left out: " + e);
                return null;
            }
        }

        private static GameObject Make(ZNetScene scene, KwDockDef def, Material wood, CraftingStation bench)
        {
            // The model is loaded before the base is looked up; a null model returns null with no
            // log here.
            var model = KwDockModel.Load(def.Bundle);
            // The base needs both Piece and WearNTear: Configure uses the Piece with no null test,
            // and the copy weathers through its WearNTear.
            GameObject host = scene.GetPrefab(def.Base);
            if (model == null) { return null; }
            // Without its game base the piece cannot be made and is left out.
            if (host == null || host.GetComponent<Piece>() == null || host.GetComponent<WearNTear>() == null)
            {
                Log.Warn("Broadside: the game's " + def.Base + " was not found; no "
                         + def.Label + ".");
                return null;
            }
            GameObject piece = BundlePrefabs.PrefabBench.Copy(host, def.Prefab);
            Configure(piece.GetComponent<Piece>(), def, bench);
            // Worn after Configure, on the copy, never on the game's own prefab.
            KwDockModel.Wear(piece, model.Value.Item1, model.Value.Item2, def, wood);
            return piece;
        }

        // A miscellaneous piece, built and usable on water, crafted at the workbench
        // and free of cost; it gives no comfort unless its def keeps its base's.
        private static void Configure(Piece piece, KwDockDef def, CraftingStation bench)
        {
            piece.m_name = def.Label;
            piece.m_description = def.Description;
            piece.m_category = Piece.PieceCategory.Misc;
            // Replaces the base's usage flags rather than adding to them; Built and OnWater are
            // always set, and def.Usage adds WakeUp for the lights.
            piece.m_usage = Piece.UsageTagFlags.Built | Piece.UsageTagFlags.OnWater | def.Usage;
            piece.m_enabled = true;
            if (bench != null) { piece.m_craftingStation = bench; }
            else { Log.Warn("Broadside: the game's " + Workbench + " was not found; " + def.Prefab + " keeps its base's station."); }
            // The beacon is the only shown def that keeps its base's comfort, the brazier's.
            if (!def.KeepsComfort)
            {
                piece.m_comfort = 0;
                piece.m_comfortGroup = Piece.ComfortGroup.None;
                piece.m_comfortObject = null;
            }
            if (def.NotOnWood) { piece.m_notOnWood = true; }  // a hot pot does not ride a deck or a hull
            // Only ever cleared, never set: a piece without Wet keeps whatever its base had.
            if (def.Decor != null && def.Decor.Wet) { piece.m_noInWater = false; }
            // Empty, so every piece costs nothing whatever its def lists.
            piece.m_resources = new Piece.Requirement[0];
        }
    }
}
