using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The auto-decorate tool: a build piece made from a copy of a floor tile, stripped down and
    /// registered with the scene, that places decoration scenes instead of itself.
    /// </summary>
    public static class KwDecorTool
    {
        public const string Prefab = "BS_tool_decorate";

        private const string Source = "wood_floor";
        private const string IconFrom = "BS_dock_creels";

        private static GameObject made;

        /// <summary>
        /// Built each time the scene wakes; the guard keeps a failure from stopping the rest.
        /// </summary>
        public static void Install(Harmony harmony) =>
            BundlePrefabs.NetPrefabs.OnSceneAwake(harmony, scene => PatchGuard.Guard.Run(
                "Broadside auto-decorate tool", () => Build(scene)));

        private static void Build(ZNetScene scene)
        {
            // Made once and registered again with each later scene. A failed Make leaves null, so
            // the next scene tries again.
            made ??= Make(scene);
            if (made == null) return;
            BundlePrefabs.NetPrefabs.Register(scene, made);
            KwHammer.Refresh();
        }

        // A copy of the floor tile, stripped, without its WearNTear, with an empty model child.
        private static GameObject Make(ZNetScene scene)
        {
            var source = scene.GetPrefab(Source);
            if (source == null || source.GetComponent<Piece>() == null)
            {
                Log.Warn("Broadside: the game's wood_floor was not found; no Auto-decorate tool.");
                return null;
            }

            var tool = BundlePrefabs.PrefabBench.Copy(source, Prefab);
            KwPrefabs.Strip(tool);
            // Destroyed at once rather than at the end of the frame, so it is already gone when
            // Configure runs.
            Object.DestroyImmediate(tool.GetComponent<WearNTear>());

            var model = new GameObject("model") { layer = tool.layer };
            // false keeps the model's local position, rotation and scale.
            model.transform.SetParent(tool.transform, false);
            KwPrefabs.Anchor(model);

            Configure(tool.GetComponent<Piece>());
            return tool;
        }

        // Name, tip, category and usage; free, not rotatable, no station; the icon of a dockside
        // piece when there is one.
        private static void Configure(Piece piece)
        {
            piece.m_name = "Auto-decorate";
            piece.m_description = "Dresses a shipyard with the dockside decorations in scenes that belong together: a carpentry yard, steam bending, a ship slip, rope works, a sail loft, a fishing corner, a ship gear store, quay furniture along the docks.\nAim at the ground, a dock or the water and click to read the area; click again inside it to place. Alt + wheel or [ ]: the area's size, then how busy. N: another layout. Esc: let it go. Ctrl + Z: take the last back.\nKeeps docks' lanes and ends, doors, ladders, stations and paths clear; nothing in water but what is made for it.";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_usage = Piece.UsageTagFlags.ToolBuild | Piece.UsageTagFlags.StandOnShip;
            (piece.m_enabled, piece.m_canRotate, piece.m_randomInitBuildRotation) = (true, false, false);
            // Costs nothing to place.
            piece.m_resources = System.Array.Empty<Piece.Requirement>();
            piece.m_craftingStation = null;
            var iconFrom = KwDockside.All.Count > 0
                ? KwDockside.All.FirstOrDefault(p => p.name == IconFrom) ?? KwDockside.All[0]
                : null;
            if (iconFrom != null) piece.m_icon = iconFrom.GetComponent<Piece>().m_icon;
        }

        public static GameObject Made => made;

        public static bool Is(Piece piece) => piece != null && piece.name == Prefab;

        // The player is in place mode with the tool selected.
        public static bool Held(Player player) => player != null && player.InPlaceMode() &&
            Is(player.GetSelectedPiece());

        public static void AddTo(List<GameObject> pieces)
        {
            // Added only once, however often the list is rebuilt.
            if (made != null && !pieces.Contains(made)) pieces.Add(made);
        }
    }
}
