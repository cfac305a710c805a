/*
 * Wraps each loaded dockside prefab whose definition carries decor data and whose object has a
 * Piece. The list is cached and rebuilt whenever the loaded count changes. Lookups go by the
 * prefab name with its "BS_dock_" prefix. Collider boxes are read lazily into the prefab's own
 * frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>What one sample prefab is prepared to be.</summary>
    public sealed class KwDecorKind
    {
        private static readonly List<KwDecorKind> kinds =
            new List<KwDecorKind>();

        /// <summary>
        /// Starts at -1, a count the loaded list can never have, so the first call always builds.
        /// </summary>
        private static int madeCount = -1;

        private KwDecorKind(KwDockDef def, GameObject prefab)
        {
            Def = def;
            Fit = def.Decor;
            Prefab = prefab;
            Piece = prefab.GetComponent<Piece>();
        }

        public KwDockDef Def { get; }
        public KwDecorFit Fit { get; }
        public GameObject Prefab { get; }
        public Piece Piece { get; }
        public string Name { get => Def.Prefab; }

        public static KwDecorKind Find(string id)
        {
            // For example, "anchor" matches the kind named "BS_dock_anchor". The search is linear,
            // and null comes back when nothing matches.
            string full = "BS_dock_" + id;
            foreach (KwDecorKind kind in All())
            {
                if (kind.Name == full) return kind;
            }
            return null;
        }

        public static IReadOnlyList<KwDecorKind> All()
        {
            // The rebuild is keyed only on the count, and the same list instance is cleared and
            // refilled in place.
            if (KwDockside.All.Count == madeCount) return kinds;
            kinds.Clear();
            foreach (GameObject prefab in KwDockside.All)
            {
                KwDockDef def = Array.Find(KwDockside.Defs,
                    d => d.Prefab == prefab.name);
                if (def?.Decor == null) continue;
                if (prefab.GetComponent<Piece>() == null) continue;
                kinds.Add(new KwDecorKind(def, prefab));
            }
            madeCount = KwDockside.All.Count;
            return kinds;
        }

        // ------------------------------------------------ the hull

        private List<(Matrix4x4 To, Vector3 Center, Vector3 Size)> solids;

        /// <summary>Each collider's box, in the prefab's own frame.</summary>
        public List<(Matrix4x4 To, Vector3 Center, Vector3 Size)> Solids
            => solids ?? (solids = Read());

        private List<(Matrix4x4, Vector3, Vector3)> Read()
        {
            var groups = new List<(Matrix4x4, Vector3, Vector3)>();
            // Multiplying by the collider's local-to-world matrix maps each box from its own
            // transform into the root's local space. Triggers, disabled colliders and objects
            // named "kw_place" are left out.
            Matrix4x4 world = Prefab.transform.worldToLocalMatrix;
            foreach (BoxCollider c in Prefab
                .GetComponentsInChildren<BoxCollider>(true))
            {
                if (c.isTrigger || !c.enabled
                    || c.gameObject.name == "kw_place") continue;
                groups.Add((world * c.transform.localToWorldMatrix,
                    c.center, c.size));
            }
            return groups;
        }
    }
}
