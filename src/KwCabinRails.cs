using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>The rails running beside a cabin and under it, cut at the cabin's
    /// ends and at the below-deck ribs in line with it.</summary>
    public static class KwCabinRails
    {
        /// <summary>
        /// Matched against the prefab name with its clone suffix stripped, so only generated rails
        /// and ribs are cut or used as cut points.
        /// </summary>
        private static readonly string Rail = "KW_gen_rail";
        private static readonly string Rib = "KW_gen_rib";
        /// <summary>
        /// Search radius around the cabin origin; a rail whose piece origin lies farther out is
        /// never found, however far it runs under the cabin.
        /// </summary>
        private const float Reach = 60f;
        private const float Overlap = 0.05f;

        /// <summary>The rails that would be cut under the cabin.</summary>
        public static List<Piece> Under(Vector3 at, Vector3 forward, KwCabinSpec spec)
        {
            return Plans(at, forward, spec).ConvertAll(delegate (KwRailPlan plan) { return plan.Rail; });
        }

        /// <summary>The cabin reaches the hull on a side and its floor sits low
        /// enough under the sheer for the rails to run beneath it.</summary>
        public static bool Reaches(KwCabinSpec spec)
        {
            // The floor must sit below the sheer plus a 0.78 margin; for a sheer of 2.0 a floor of
            // 2.7 qualifies and one of 2.8 does not.
            return (spec.Left.AtHull || spec.Right.AtHull) && spec.Floor < KwCabinOutline.Sheer(spec) + 0.7f + 0.08f;
        }

        /// <summary>The rails under the cabin that would need new parts, each with the
        /// pieces it becomes.</summary>
        private static List<KwRailPlan> Plans(Vector3 at, Vector3 forward, KwCabinSpec spec)
        {
            List<KwRailPlan> plans = new List<KwRailPlan>();
            // A cabin that reaches neither hull side, or stands too high, cuts nothing and returns
            // an empty list.
            if (!Reaches(spec))
                return plans;
            List<Piece> near = new List<Piece>();
            Piece.GetAllPiecesInRadius(at, Reach, near);
            List<float> ribs = Ribs(near, at, forward);
            foreach (Piece piece in near)
            {
                // Pieces destroyed since the radius search come back null and are skipped.
                KwRailPlan plan = piece != null && Utils.GetPrefabName(piece.gameObject) == Rail ? Plan(piece, at, forward, spec, ribs) : null;
                if (plan != null)
                    plans.Add(plan);
            }
            return plans;
        }

        private static List<float> Ribs(List<Piece> near, Vector3 at, Vector3 forward)
        {
            List<float> ribs = new List<float>();
            foreach (Piece piece in near)
            {
                if (piece != null && Utils.GetPrefabName(piece.gameObject) == Rib && KwCabinHull.InLine(at, forward, piece.transform.position, piece.transform.forward))
                    ribs.Add(Vector3.Dot(piece.transform.position - at, forward));
            }
            return ribs;
        }

        private static KwRailPlan Plan(Piece rail, Vector3 at, Vector3 forward, KwCabinSpec spec, List<float> ribs)
        {
            ZNetView nview = rail.m_nview;
            // A rail without a valid network view or a stored span reads as empty, which fails to
            // parse and so is left uncut.
            string saved = nview != null && nview.IsValid() ? nview.GetZDO().GetString("kw_span", "") : "";
            KwSpan span;
            if (!KwSpan.TryParse(saved, out span) || !Overlaps(rail.transform.position, rail.transform.forward, span.Length, at, forward, spec))
                return null;
            List<KwRailPiece> pieces = Pieces(rail.transform.position, rail.transform.forward, span, at, forward, spec, ribs);
            // A null from the cut planner means this rail needs no new parts.
            return pieces == null ? null : new KwRailPlan(rail, saved, span, pieces);
        }

        /// <summary>A below-deck rail as its own span pieces, cut at the cabin's ends
        /// and at the ribs.</summary>
        public static List<KwRailPiece> Pieces(Vector3 position, Vector3 way, KwSpan span, Vector3 at, Vector3 forward, KwCabinSpec spec, List<float> ribs)
        {
            // Distance of the rail's start along the cabin axis; the cut points are then turned
            // into distances along the rail itself.
            float start = Vector3.Dot(position - at, forward);
            // Sign is -1 when the rail runs against the cabin's forward, so positions are
            // mirrored: with start 4, X0 1 and X1 3, a is 3 and b is 1.
            float sign = Mathf.Sign(Vector3.Dot(way, forward));
            float a = (spec.X0 - start) * sign;
            float b = (spec.X1 - start) * sign;
            List<float> along = ribs.ConvertAll(delegate (float rib) { return (rib - start) * sign; });
            // Min and max put the cabin ends back in order after mirroring.
            return KwRailCut.Plan(span, Mathf.Min(a, b), Mathf.Max(a, b), along, KwRailCut.Taken(spec, sign > 0f));
        }

        /// <summary>In line with the cabin and running under it by more than a
        /// sliver between the cabin's own ends.</summary>
        public static bool Overlaps(Vector3 position, Vector3 way, float length, Vector3 at, Vector3 forward, KwCabinSpec spec)
        {
            if (!KwCabinHull.InLine(at, forward, position, way))
                return false;
            float along = Vector3.Dot(position - at, forward);
            // A rail running backwards ends behind its start, so its far end is start minus
            // length.
            float far = along + Mathf.Sign(Vector3.Dot(way, forward)) * length;
            float from = Mathf.Min(Mathf.Max(along, far), spec.X1);
            float to = Mathf.Max(Mathf.Min(along, far), spec.X0);
            // Clamped to the cabin's X0 to X1; an overlap of 0.05 or less counts as a touch and is
            // not cut.
            return from - to > Overlap;
        }

        /// <summary>Replace every rail that qualifies with its cut pieces. Returns how
        /// many were replaced.</summary>
        public static int Take(Player player, Vector3 at, Vector3 forward, KwCabinSpec spec)
        {
            int cut = 0;
            // Plans are built before any rail is removed, so new pieces spawned in the loop are
            // never planned again.
            foreach (KwRailPlan plan in Plans(at, forward, spec))
                cut += Cut(player, plan) ? 1 : 0;
            return cut;
        }

        private static bool Cut(Player player, KwRailPlan plan)
        {
            Piece rail = plan.Rail;
            if (rail == null || rail.m_nview == null || !rail.m_nview.IsValid())
                return false;
            // Position, direction, rotation, tier and ship tag are read before removal, since the
            // rail's transform and ZDO are gone after it.
            Transform t = rail.transform;
            Vector3 before = t.position, way = t.forward;
            Quaternion turn = t.rotation;
            ZDO zdo = rail.m_nview.GetZDO();
            KwBiomeTier tier = KwRailLooks.Tiered(zdo) ? KwBiomeTiers.Of(zdo) : null;
            string ship = zdo.GetString(KwBlueprintStation.ShipHash, "");
            // Undo record taken before removal so the rail can be restored with its data.
            KwUndoPiece made = KwUndoWork.Kept(rail);
            if (!KwUndoWork.RemoveOne(rail))
                return false;
            List<KwBpValue> keep = new List<KwBpValue>(made.Data);
            if (ship.Length > 0)
                keep.Add(new KwBpValue(KwBlueprintStation.ShipHash, ship));
            foreach (KwRailPiece piece in plan.Pieces)
                KwTools.Spawn(player, "rail", before + way * piece.From, turn, KwRailCut.Text(plan.Saved, plan.Span, piece), tier, keep);
            KwUndo.Taken(player, made);
            return true;
        }
    }

    /// <summary>A rail under a cabin and the pieces it is cut into.</summary>
    public sealed class KwRailPlan
    {
        public KwRailPlan(Piece rail, string saved, KwSpan span, List<KwRailPiece> pieces)
        {
            Rail = rail;
            Saved = saved;
            Span = span;
            Pieces = pieces;
        }

        public Piece Rail { get; }
        public string Saved { get; }
        public KwSpan Span { get; }
        public List<KwRailPiece> Pieces { get; }
    }
}
