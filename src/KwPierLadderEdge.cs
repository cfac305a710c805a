using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>The edges a ladder may hang on.</summary>
    public static class KwPierLadderEdge
    {
        // How near an edge of the dock the aim must be.
        public const float Zone = 1.2f;

        // The step a ladder's place along an edge snaps to.
        public const float Snap = .25f;

        // How near a floor's edge the aim must be.
        private const float FloorZone = .6f;

        // How far in from an edge's ends a ladder may hang, and how far it
        // keeps from a branching dock.
        private const float Beyond = .35f;

        public static KwPierLadderSite Dock(KwPier pier, Vector3 point)
        {
            KwPierDeck deck = KwPierDeck.Of(pier);
            if (deck == null) return KwPierLadderSite.Refused("This dock has not finished building here yet");
            // The nearest of the deck's four edges is the one aimed at.
            Vector3 delta = point - deck.Start;
            // Edges are listed left, right, start, end, matching the order of reach, so deck.Edges
            // must keep that order.
            float along = Vector3.Dot(delta, deck.Forward), across = Vector3.Dot(delta, deck.Right);
            float toLeft = deck.Width * .5f + across, toRight = deck.Width * .5f - across;
            float[] reach = { toLeft, toRight, along, deck.Length - along };
            int i = Array.IndexOf(reach, Mathf.Min(reach));
            if (reach[i] > Zone) return KwPierLadderSite.Refused("Aim at the edge of the dock where the ladder should hang");
            KwPierEdge edge = deck.Edges[i];
            bool sided = i >= 2;
            if (sided && !edge.Open) return KwPierLadderSite.Refused("Another dock carries on from there");
            float span = sided ? deck.Width : deck.Length;
            // Across an end, the place is measured from the left side, giving 0..width.
            float at = Within(sided ? across + deck.Width * .5f : along, span);
            // Only the long sides carry joins to check.
            if (!sided && Meets(edge.Joins, at)) return KwPierLadderSite.Refused("A dock branches off there");
            Vector3 toward = (edge.B - edge.A).normalized;
            Vector3 lip = edge.A + toward * at;
            return new KwPierLadderSite
            {
                Top = new Vector3(lip.x, deck.Top, lip.z),
                Outward = edge.Outward,
                Kind = pier.Material,
                Pier = pier,
                OnDock = true
            };
        }

        // Snaps the place along an edge and keeps it Beyond from the ends;
        // an edge too short for that gets its middle.
        private static float Within(float at, float length)
        {
            float edge = Beyond;
            // Example: length 3, at 1.13 rounds to 1.25 and is clamped to 0.35..2.65. Length 0.6
            // (at most 0.7) gives 0.3.
            return length <= 2 * edge ? length * .5f : Mathf.Clamp(Mathf.Round(at / Snap) * Snap, edge, length - edge);
        }

        private static bool Meets(IReadOnlyList<Vector2> joins, float at)
        {
            // Joins are (from, to) stretches along the edge, refused if any comes within Beyond of
            // the ladder.
            foreach (Vector2 gap in joins) if (gap.x < at + Beyond && gap.y > at - Beyond) return true;
            return false;
        }

        // A loose floor's free edge: a level box collider of a piece named
        // as a floor, and not one of this mod's own pieces.
        public static KwPierLadderSite Floor(Piece piece, RaycastHit hit)
        {
            string prefab = Utils.GetPrefabName(piece.gameObject);
            // Only box colliders tilted less than about 11.5° (dot ≥ 0.98) qualify.
            if (!(hit.collider is BoxCollider box) ||
                prefab.StartsWith("KW_", StringComparison.Ordinal) || prefab.StartsWith("BS_", StringComparison.Ordinal) ||
                prefab.IndexOf("floor", StringComparison.OrdinalIgnoreCase) < 0 ||
                Vector3.Dot(box.transform.up, Vector3.up) < .98f) return null;
            Transform transform = box.transform;
            Vector3 half = box.size * .5f;
            // Distances are taken in the box's own frame, centered on it, then scaled to world
            // units by lossyScale.
            Vector3 p = transform.InverseTransformPoint(hit.point) - box.center;
            Vector3 scale = transform.lossyScale;
            float toSides = (half.x - Mathf.Abs(p.x)) * Mathf.Abs(scale.x);
            float toEnds = (half.z - Mathf.Abs(p.z)) * Mathf.Abs(scale.z);
            // Nearer the x faces means the edge runs along z.
            bool sideways = toSides < toEnds;
            if (Mathf.Min(toSides, toEnds) > FloorZone) return KwPierLadderSite.Refused("Aim at the floor's edge where the ladder should hang");
            float sign = Mathf.Sign(sideways ? p.x : p.z);
            float halfSpan = sideways ? half.z * Mathf.Abs(scale.z) : half.x * Mathf.Abs(scale.x);
            // Shifted to 0..span for Within, then back to centered.
            float at = Within((sideways ? p.z * Mathf.Abs(scale.z) : p.x * Mathf.Abs(scale.x)) + halfSpan, 2 * halfSpan) - halfSpan;
            // Dividing by scale returns to box units; half.y puts the top on the upper face.
            Vector3 onEdge = box.center + (sideways
                ? new Vector3(sign * half.x, half.y, at / Mathf.Abs(scale.z))
                : new Vector3(at / Mathf.Abs(scale.x), half.y, sign * half.z));
            Vector3 top = transform.TransformPoint(onEdge);
            Vector3 outward = transform.TransformDirection(sideways ? Vector3.right * sign : Vector3.forward * sign);
            outward = new Vector3(outward.x, 0, outward.z).normalized;
            if (Continues(piece, top, outward)) return KwPierLadderSite.Refused("Another piece carries on past this edge");
            WearNTear wear = piece.GetComponent<WearNTear>();
            KwPierKind kind = wear != null && wear.m_materialType == WearNTear.MaterialType.HardWood
                ? KwPierKinds.CoreWood : KwPierKinds.Wood;
            return new KwPierLadderSite { Top = top, Outward = outward, Kind = kind, OnDock = false };
        }

        // Whether another piece, not a ladder, lies just past the edge.
        private static bool Continues(Piece piece, Vector3 top, Vector3 outward)
        {
            // The probe is 0.5 × 0.12 × 0.5 m, centered Beyond past the edge and 8 cm below the
            // top.
            int count = Physics.OverlapBoxNonAlloc(top + outward * Beyond + Vector3.down * .08f, new Vector3(Snap, .06f, Snap),
                found, Quaternion.LookRotation(outward), Pieces, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Piece hit = found[i].GetComponentInParent<Piece>();
                if (hit != null && hit != piece && hit.GetComponent<KwPierLadder>() == null) return true;
            }
            return false;
        }

        private static readonly int Pieces = LayerMask.GetMask("piece");
        /// <summary>
        /// Shared buffer: overlaps past 16 are not seen.
        /// </summary>
        private static readonly Collider[] found = new Collider[16];
    }
}
