using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// Everything an edit needs to know about one wall segment: the raw
    /// text that is saved back, the structured view, and the hull's end
    /// clearances.
    public sealed class KwOpeningSite
    {
        public const float EndClear = 0.1f;

        public KwOpeningSite (string tool, string saved, KwBiomeTier tier,
                              KwOpeningSurface surface,
                              KwCabinWall own = null, Piece piece = null)
        {
            Tool = tool; Saved = saved; Tier = tier;
            Surface = surface;
            Own = own;
            // Of starts as the piece; callers may point it elsewhere afterwards.
            Piece = piece; Of = piece;
            Openings = KwOpeningText.Of (saved);
            // Only a cabin tool's text is read as a cabin spec; anything else that parses as a
            // span is hull planking, and otherwise both stay null.
            if (KwHouses.Owns (tool) && KwCabinSpec.TryParse (saved, out var spec)) {
                Spec = spec;
                Floor = spec.Floor;
            } else if (KwSpan.TryParse (saved, out var span))
                Span = span;
        }

        KwOpeningSite (KwOpeningSite of, float u, float z)
        {
            Tool = of.Tool; Saved = of.Saved; Tier = of.Tier;
            Surface = of.Surface;
            Own = of.Own;
            Piece = of.Piece; Of = of.Of;
            Openings = of.Openings; Spec = of.Spec; Span = of.Span;
            U = u; Z = z;
            // Floor is reset from the spec so a copy never carries a floor changed on the
            // original.
            if (Spec != null) Floor = Spec.Floor;
        }

        /// The same surface with its hit point replaced.
        public KwOpeningSite At (float u, float z)
        {
            return new KwOpeningSite (this, u, z);
        }
        /// Where along the panel a point lies: its x on a hull panel, or
        /// its place along a cabin wall's own path.
        public float AlongOf (Vector3 kit)
        {
            return Own == null ? kit.x
                : KwOpeningAim.OnPath (Own, kit).Item1;
        }

        public string Tool { get; }
        public string Saved { get; }
        public KwBiomeTier Tier { get; }
        /// The panel being edited.
        public KwOpeningSurface Surface { get; }
        /// The cabin wall outline when this site is one of the cabin's
        /// own walls.
        public KwCabinWall Own { get; }
        public string Wall { get { return Surface.Wall; } }
        public Piece Piece { get; }
        /// The edited part; the site's piece unless set otherwise.
        public object Of { get; set; }
        public KwSpan Span { get; }
        public KwCabinSpec Spec { get; }
        public List<KwOpening> Openings { get; }
        /// Where the player was aiming along the panel.
        public float U { get; set; }
        public float Z { get; set; }
        public float? Floor { get; set; }
        public bool Planking { get { return Tool == "planking"; } }
        /// A cabin's own wall.
        public bool OwnWall { get { return Own != null; } }
        public bool Raised { get { return Wall == "hl" || Wall == "hr"; } }
        /// The tool an edit goes back to: planking for planking,
        /// otherwise the cabin.
        public string EditTool { get { return Planking ? "planking" : "cabin"; } }
        /// How far along its floor a cabin housing runs.
        public float Head
        {
            // With no cabin spec there is no housing limit, so MaxValue never restricts.
            get { return Spec == null ? float.MaxValue : KwCabinWalls.Head (Spec); }
        }

        /// The wall's saved text with this list of openings: the cabin's
        /// spec gets the new openings, the hull's span gets the new
        /// list. Null when the saved text is neither.
        public string Text (List<KwOpening> openings)
        {
            if (Spec != null) return Spec.Opened (openings).ToString ();
            // Parses Saved afresh so the stored Span is not altered.
            if (Span == null || !KwSpan.TryParse (Saved, out var span))
                return null;
            span.Openings = KwOpeningText.Write (openings);
            return span.ToString ();
        }

        /// The run a new opening's centre may take along the panel, kept
        /// back from the ends by its frame. With clear off, the ends give
        /// nothing more back.
        public (float, float) Allowed (float half, float wide, float z0, float z1,
                                       bool clear = true)
        {
            // The frame reaches half the opening plus the frame width on each side of the centre;
            // e.g. half 0.3 and wide 0.1 keep the centre 0.4 from each usable end.
            var frame = half + wide;
            if (Own != null) {
                // The usable run of the cabin's own wall across the band.
                var (open0, open1) = Within (z0, z1);
                // Cabin walls use the larger 0.24 clearance at both ends, not EndClear.
                float clearance = clear ? 0.24f : 0f;
                return (open0 + clearance + frame, open1 - clearance - frame);
            }
            var (start, end) = Surface.Reach;
            // With clear off, only the frame keeps the centre back from the reach.
            var (first, last) = clear ? Clear () : (0f, 0f);
            return (start + first + frame, end - last - frame);
        }

        /// Where the frame may stand along a cabin wall's own outline:
        /// the run every height in the band holds across.
        public (float, float) Within (float z0, float z1)
        {
            float near = float.MinValue, far = float.MaxValue;
            // A hull panel has no outline, so the whole reach is usable.
            if (Own == null) return Surface.Reach;
            var (lowest, highest) = KwCabinWall.Heights (Own.Outline);
            // Kept just inside the outline's height range, so every sampled height crosses it.
            float start = Mathf.Clamp (z0, lowest + 0.001f, highest - 0.001f);
            float stop = Mathf.Clamp (z1, lowest + 0.001f, highest - 0.001f);
            // Samples every EndClear from start, and always includes stop itself; e.g. 0.0 to 0.25
            // checks 0.0, 0.1, 0.2 and 0.25.
            for (float z = start; ; z = Mathf.Min (z + KwOpeningSite.EndClear, stop)) {
                var (from, to) = Across (Own.Outline, z);
                near = Mathf.Max (near, from);
                far = Mathf.Min (far, to);
                if (z >= stop) break;
            }
            // The narrowest crossing across the band, so the frame fits at every height.
            return (near, far);
        }

        (float, float) Clear ()
        {
            return Spec == null
                ? (EndClear, EndClear)
                // A closed end keeps the usual clearance, an open one
                // keeps further back.
                : (KwCabinOutline.Closed (Spec, Spec.Back) ? EndClear : 0.24f,
                   KwCabinOutline.Closed (Spec, Spec.Front) ? EndClear : 0.24f);
        }

        /// The run of an outline that a height actually crosses. The
        /// outline may not span the whole level, or it may bend inward,
        /// so the band's extremes are not the answer.
        public static (float, float) Across (List<Vector2> outline, float z)
        {
            float first = float.MaxValue, last = float.MinValue;
            for (int i = 0; i < outline.Count; i++) {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Count];
                // Skips edges wholly above or below z, and flat edges that would divide by near
                // zero.
                if ((a.y - z) * (b.y - z) > 0f || Mathf.Abs (b.y - a.y) < 1e-6f)
                    continue;
                float at = Mathf.Lerp (a.x, b.x, (z - a.y) / (b.y - a.y));
                first = Mathf.Min (first, at);
                last = Mathf.Max (last, at);
            }
            // A height that crosses no edge gives an empty run at zero.
            return first <= last ? (first, last) : (0f, 0f);
        }
    }
}
