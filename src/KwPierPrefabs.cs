using System.Collections.Generic;
using BundlePrefabs;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The dock sections, their ladders and the tool that places them, all copied from the
    /// game's wood floor and registered with every scene.
    /// </summary>
    public static class KwPierPrefabs
    {
        public const string Prefix = "BS_pier_";
        public const string Tool = "BS_tool_pier";

        private const string Source = "wood_floor";

        /// <summary>The workbench the docks' pieces are built at.</summary>
        private const string Workbench = "piece_workbench";

        /// <summary>
        /// Compared by reference, so each new plan object recomputes the requirements once.
        /// </summary>
        private static KwPierPlan shownFor;

        private static readonly List<GameObject> built = new List<GameObject>();
        private static Piece.Requirement[] shown = new Piece.Requirement[0];
        public static readonly Piece.Requirement[] None = new Piece.Requirement[0];

        public static IReadOnlyList<GameObject> All { get { return built; } }
        public static GameObject ToolPrefab { get; private set; }

        public static void Install(Harmony harmony)
        {
            NetPrefabs.OnSceneAwake(harmony, (ZNetScene scene) =>
                PatchGuard.Guard.Run("Broadside docks", () => Build(scene)));
        }

        private static void Build(ZNetScene scene)
        {
            // Prefabs are made once and only re-registered on later scenes. If the floor is
            // missing, nothing is made, and the next scene tries again.
            if (built.Count == 0) Create(scene);
            foreach (GameObject prefab in built) NetPrefabs.Register(scene, prefab);
            KwHammer.Refresh();
        }

        private static void Create(ZNetScene scene)
        {
            GameObject floor = scene.GetPrefab(Source);
            // Without the floor and its piece and wear parts there is nothing to copy.
            if (floor == null || floor.GetComponent<Piece>() == null || floor.GetComponent<WearNTear>() == null)
            {
                Log.Warn($"Broadside: the game's {Source} was not found; no docks.");
                return;
            }

            // May be null; Configure then leaves the floor's own station.
            CraftingStation bench = scene.GetPrefab(Workbench)?.GetComponent<CraftingStation>();
            foreach (KwPierKind kind in KwPierKinds.All) built.Add(Section(floor, kind, bench));
            built.AddRange(KwPierLadderPrefabs.Make(floor, bench));
            ToolPrefab = KwPierToolLook.Make(floor, bench);
            built.Add(ToolPrefab);
            Log.Info($"Broadside: the Dock tool, {KwPierKinds.All.Length} dock materials and their ladders made.");
        }

        private static GameObject Section(GameObject source, KwPierKind kind, CraftingStation bench)
        {
            GameObject prefab = PrefabBench.Copy(source, kind.Prefab);
            KwPrefabs.Strip(prefab);
            GameObject model = Model(prefab);

            Configure(prefab.GetComponent<Piece>(), "Dock (" + kind.Label.ToLowerInvariant() + ")", bench);
            WearNTear stand = prefab.GetComponent<WearNTear>();
            stand.m_health = kind.Health;
            stand.m_materialType = kind.Wear;
            stand.m_noSupportWear = true;
            stand.m_autoCreateFragments = false;
            // Every wear state shows the same model, so damage never swaps the mesh.
            stand.m_new = model;
            stand.m_worn = model;
            stand.m_broken = model;
            stand.m_wet = null;
            stand.m_fragmentRoots = null;
            // Each section carries its kind id.
            prefab.AddComponent<KwPier>().Kind = kind.Id;
            return prefab;
        }

        /// <summary>The child carrying the dock's own mesh, drawn in that floor's stead.</summary>
        public static GameObject Model(GameObject piece)
        {
            var model = new GameObject("model") { layer = piece.layer };
            model.transform.SetParent(piece.transform, false);
            model.AddComponent<MeshFilter>();
            model.AddComponent<MeshRenderer>();
            return model;
        }

        /// <summary>Names a piece, clears its comfort and costs, and puts it at the workbench when
        /// there is one.</summary>
        public static void Configure(Piece piece, string name, CraftingStation bench)
        {
            piece.m_name = name;
            piece.m_description = "A dock built with the Dock tool. Removing it gives back all it cost.";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_usage = Piece.UsageTagFlags.Outdoor;
            piece.m_enabled = true;
            piece.m_comfort = 0;
            piece.m_comfortGroup = Piece.ComfortGroup.None;
            piece.m_comfortObject = null;
            // Pieces hold no costs of their own; a plan's costs come from Shown.
            piece.m_resources = new Piece.Requirement[0];

            if (bench != null)
            {
                piece.m_craftingStation = bench;
                return;
            }
            Log.Warn("Broadside: the game's piece_workbench was not found; " + piece.name + " keeps the wood floor's station.");
        }

        /// <summary>The requirements shown for a plan, worked out again only when the plan changes.</summary>
        public static Piece.Requirement[] Shown(KwPierPlan plan)
        {
            if (plan != shownFor)
            {
                shown = KwPierCost.Requirements(plan.Kind, plan.Cost, false);
                shownFor = plan;
            }
            return shown;
        }

        /// <summary>Puts the tool's own description back and takes any costs off it.</summary>
        public static void Rest()
        {
            Piece piece = ToolPrefab != null ? ToolPrefab.GetComponent<Piece>() : null;
            if (piece == null) return;
            // Fields are only written when they differ. None is a shared empty array.
            if (piece.m_description != KwPierWords.Description) piece.m_description = KwPierWords.Description;
            if (piece.m_resources.Length != 0) piece.m_resources = None;
        }
    }
}
