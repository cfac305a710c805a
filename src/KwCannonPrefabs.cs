using System.Collections.Generic;
using BundlePrefabs;
using HarmonyLib;
using PatchGuard;
using UnityEngine;

namespace Broadside
{
    /// <summary>Pieces made by copying a game wood floor, restyled, and
    /// registered with each scene's prefab list.</summary>
    public static class KwCannonPrefabs
    {
        /// <summary>The prefab it is dressed from.</summary>
        private const string Source = "wood_floor";
        private static readonly List<GameObject> built = new List<GameObject>();

        /// <summary>The built pieces.</summary>
        public static IReadOnlyList<GameObject> All => built;

        /// <summary>Installs the manned weapons, their pass-through shot and
        /// the broadsides, and builds the pieces as each scene wakes.</summary>
        public static void Install(Harmony harmony)
        {
            // A missing game type only warns; the pieces are still built, but cannot be manned.
            IReadOnlyList<string> missing = MannedWeapons.MannedWeapon.Install(harmony);
            if (missing.Count > 0)
            {
                Log.Warn("Broadside cannons: the game has no "
                         + string.Join(", ", missing) + "; cannons cannot be manned.");
            }
            MannedWeapons.MannedWeapon.InstallEscape(harmony);
            MannedWeapons.WeaponShot.InstallPassThrough(harmony);
            KwBroadside.Install();

            NetPrefabs.OnSceneAwake(harmony, scene => Guard.Run("Broadside cannons", () => Build(scene)));
        }

        private static void Build(ZNetScene scene)
        {
            // The pieces are made once, from the first scene, and reused after. If wood_floor was
            // missing they stay empty, so each later scene tries again.
            if (built.Count == 0)
            {
                Create(scene);
                Log.Info($"Broadside cannons: {KwIcons.RenderAll(built)} hammer icons rendered.");
            }

            // Every scene's prefab list needs the pieces, not just the first one's.
            foreach (GameObject piece in built)
            {
                NetPrefabs.Register(scene, piece);
            }
            // Items and shots follow the pieces so the hammer refresh sees all of them.
            KwItems.Install(scene);
            KwShots.Install(scene, KwArmory.Shots());
            KwHammer.Refresh();
            Log.Info($"Broadside cannons ready: {built.Count} pieces, "
                     + $"{KwArmory.Items.Count} items.");
        }

        private static void Create(ZNetScene scene)
        {
            GameObject source = scene.GetPrefab(Source);
            if (source == null || source.GetComponent<Piece>() == null)
            {
                Log.Warn("Broadside cannons: the game's wood_floor was not found; no cannons.");
                return;
            }

            foreach (KwDef def in KwArmory.Pieces())
            {
                built.Add(Make(source, def));
            }
        }

        /// <summary>A copy of the floor, stripped, given its own model and
        /// configured; the definition's own setup runs last.</summary>
        private static GameObject Make(GameObject source, KwDef def)
        {
            // The floor is stripped of its own parts before the new model is added, so only the
            // new model remains on the copy.
            GameObject copy = PrefabBench.Copy(source, def.Name);
            KwPrefabs.Strip(copy);
            GameObject model = Model(copy, def);

            Configure(copy, def, model);
            // The definition's setup runs last, so it can override anything Configure set.
            def.Setup?.Invoke(copy);
            return copy;
        }

        /// <summary>The prefab’s own model, built from the definition, in the
        /// floor planks' material when the game has it.</summary>
        private static GameObject Model(GameObject piece, KwDef def)
        {
            var node = new GameObject("model") { layer = piece.layer };
            node.transform.SetParent(piece.transform, false);
            node.AddComponent<MeshFilter>().sharedMesh = KwMesh.Build(def);
            MeshRenderer renderer = node.AddComponent<MeshRenderer>();
            // Without the game's planks the renderer has no material.
            if (KwPrefabs.Planks != null)
            {
                renderer.sharedMaterial = KwPrefabs.Planks;
            }
            return node;
        }

        /// <summary>Identity and the rules around the prefab, on the copy’s
        /// own components.</summary>
        private static void Configure(GameObject copy, KwDef def, GameObject model)
        {
            Piece piece = copy.GetComponent<Piece>();
            piece.m_name = def.Label;
            piece.m_description = def.Description ?? def.Label;
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
            piece.m_usage = Piece.UsageTagFlags.Salable;

            // Without WearNTear the piece keeps the identity above and nothing more.
            var wear = copy.GetComponent<WearNTear>();
            if (wear == null)
            {
                return;
            }
            wear.m_noSupportWear = false;
            wear.m_noRoofWear = false;
            // Every wear state shows the same model, so damage does not swap in the floor's
            // meshes.
            wear.m_new = wear.m_worn = wear.m_broken = model;
            wear.m_wet = null;
            wear.m_fragmentRoots = null;
        }
    }
}
