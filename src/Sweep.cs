using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The rudder's surroundings, asked in the kit's own coordinates: where a
    // kit point stands in the world, whether a swept path is clear, and where
    // the deck lies under a point.
    public interface IKwRudderStern
    {
        Vector3 World(Vector3 kit);
        bool Clear(Vector3 from, Vector3 to, float r);
        float? DeckAt(float x, float y, float above);
        bool Capped(Vector3 kit);
    }

    public sealed class KwRudderSweep : IKwRudderStern
    {
        private const float Above = 3f;
        private const float Below = 6f;
        private const float CapNear = 0.2f;
        private static int mask;
        private readonly Transform frame;
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        private static readonly Collider[] Touching = new Collider[32];
        private static readonly List<Piece> Near = new List<Piece>();

        public KwRudderSweep(Transform frame)
        {
            this.frame = frame;
        }

        private static int Mask
        {
            get
            {
                // Zero means not yet looked up; the mask is read once and kept.
                if (mask == 0)
                {
                    return mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
                }
                return mask;
            }
        }

        public Vector3 World(Vector3 kit) => frame.TransformPoint(KwMesh.ToUnity(kit));

        // Whether a sphere swept from one kit point to another meets any piece
        // outside this rudder's own hierarchy, along the way or at the start.
        public bool Clear(Vector3 from, Vector3 to, float r)
        {
            Vector3 a = World(from);
            Vector3 leg = World(to) - a;
            float length = leg.magnitude;
            // A path this short is checked only as a sphere at its start.
            if (length < 0.01f)
            {
                return Free(Physics.OverlapSphereNonAlloc(a, r, Touching, Mask, QueryTriggerInteraction.Ignore));
            }
            int hits = Physics.SphereCastNonAlloc(a, r, leg / length, Hits, length, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                if (Blocks(Hits[i].collider))
                {
                    return false;
                }
            }
            // A cast does not report colliders the sphere already overlaps at its start, so the
            // start is checked apart.
            return Free(Physics.OverlapSphereNonAlloc(a, r, Touching, Mask, QueryTriggerInteraction.Ignore));
        }

        private bool Free(int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (Blocks(Touching[i]))
                {
                    return false;
                }
            }
            return true;
        }

        private bool Blocks(Collider collider)
        {
            // Parts under the same root as this rudder never block it.
            return collider && collider.transform.root != frame.root && collider.GetComponentInParent<Piece>();
        }

        // The highest upward-facing deck or hatch surface under a kit point, in
        // kit height, or none when no deck is met.
        public float? DeckAt(float x, float y, float top)
        {
            Vector3 from = World(new Vector3(x, y, top + Above));
            // The ray starts Above over the point and runs down to Below under it.
            int hits = Physics.RaycastNonAlloc(from, -frame.up, Hits, top + Above + Below, Mask, QueryTriggerInteraction.Ignore);
            float? deck = null;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = Hits[i];
                // Only surfaces within about 53 degrees of up count as deck.
                if (Vector3.Dot(hit.normal, frame.up) < 0.6f || !IsDeck(hit.collider))
                {
                    continue;
                }
                float z = KwMesh.ToKit(frame.InverseTransformPoint(hit.point)).z;
                // Of all deck hits the highest wins.
                deck = Mathf.Max(deck ?? float.MinValue, z);
            }
            return deck;
        }

        private static bool IsDeck(Collider collider)
        {
            Piece owner = collider.GetComponentInParent<Piece>();
            string name = owner ? Utils.GetPrefabName(owner.gameObject) : "";
            return name == "KW_gen_deck" || name.StartsWith("KW_hatch_", StringComparison.Ordinal);
        }

        // Whether a cap piece stands close by a kit point.
        public bool Capped(Vector3 kit)
        {
            Vector3 point = World(kit);
            Near.Clear();
            Piece.GetAllPiecesInRadius(point, 1f, Near);
            foreach (Piece p in Near)
            {
                if (KwCaps.Is(Utils.GetPrefabName(p.gameObject)) && (p.transform.position - point).sqrMagnitude < CapNear * CapNear)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
