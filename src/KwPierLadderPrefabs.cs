/*
 * Makes one ladder prefab for each kind in KwPierKinds.All. Each is copied from a source piece
 * under a name built from Prefix and the kind's id, stripped, and given piece, wear, climb and
 * ladder components. Make yields lazily, so a prefab is only made when the caller enumerates it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>The dock ladder prefabs, one per kind, copied from a source
    /// piece.</summary>
    public static class KwPierLadderPrefabs
    {
        public const string Prefix = "BS_pier_ladder_";

        public static IEnumerable<GameObject> Make(GameObject source, CraftingStation bench)
        {
            foreach (KwPierKind kind in KwPierKinds.All)
                yield return Ladder(source, kind, bench);
        }

        /// <summary>
        /// The placing tool looks up the prefab in the network scene by this same name, so both
        /// sides must build it the same way.
        /// </summary>
        public static string Name(KwPierKind kind) => Prefix + kind.Id;

        private static GameObject Ladder(GameObject source, KwPierKind kind, CraftingStation bench)
        {
            GameObject ladder = BundlePrefabs.PrefabBench.Copy(source, Name(kind));
            KwPrefabs.Strip(ladder);
            GameObject model = KwPierPrefabs.Model(ladder);
            var piece = ladder.GetComponent<Piece>();
            KwPierPrefabs.Configure(piece, "Dock ladder (" + kind.Label.ToLowerInvariant() + ")", bench);
            piece.m_description = "A ladder hung from a dock's edge with the ladder tool, down to the water. " +
                "Removing it gives back all it cost.";
            WearNTear wear = ladder.GetComponent<WearNTear>();
            wear.m_health = kind.Health * .4f;
            wear.m_materialType = kind.Wear;
            wear.m_noSupportWear = true;
            // The ladder carries nothing, and its own support is set by the support patch, which
            // keeps dock ladders held only while they rest on a dock.
            wear.m_supports = false;
            wear.m_autoCreateFragments = false;
            // All three wear states point at the one model, so damage never swaps out the mesh
            // that Build draws into.
            wear.m_new = model;
            wear.m_worn = model;
            wear.m_broken = model;
            wear.m_wet = null;
            wear.m_fragmentRoots = null;
            ladder.AddComponent<KwLadderClimb>();
            ladder.AddComponent<KwPierLadder>().Kind = kind.Id;
            return ladder;
        }
    }
}
