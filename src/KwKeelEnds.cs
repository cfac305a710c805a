using UnityEngine;

namespace Broadside
{
    // A built keel's end, as a span sees it: its curve, length, tip, which way it runs back, and its post.
    public sealed class KwKeelEnds
    {
        private KwKeelEnds(string end, float length, Vector3 tip, Vector3 start, float rise, float postTop,
            float postDepth)
        {
            End = end;
            Length = length;
            Tip = tip;
            Rise = rise;
            PostTop = postTop;
            PostDepth = postDepth;
            // Inward runs from the tip back to the keel's start, flat; under a thousandth apart it
            // is zero.
            var inward = start - tip;
            inward.y = 0f;
            Inward = inward.sqrMagnitude > 1e-6f ? inward.normalized : Vector3.zero;
        }

        public float PostDepth { get; }
        public string End { get; }
        public float Length { get; }
        public Vector3 Tip { get; }
        public Vector3 Inward { get; }
        public float Rise { get; }
        public float PostTop { get; }

        public string Token => TokenFrom(0f);

        // The end's token for a span starting that far along the keel.
        public string TokenFrom(float from)
        {
            return End == "transom"
                ? KwSpan.TransomToken(Rise)
                : KwSpan.EndToken(End, Rise, PostTop, PostDepth, from);
        }

        // The end of a keel piece that has a post, or null.
        public static KwKeelEnds Of(Piece piece)
        {
            var zdo = KwKeel.IsKeel(piece) ? piece.GetComponent<ZNetView>()?.GetZDO() : null;
            // Keels without saved specs, or without a post, have no end a span can use.
            if (zdo == null || !KwKeelSpec.TryParse(zdo.GetString("kw_span", ""), out var spec) || !spec.Post)
            {
                return null;
            }
            var depth = spec.Body.Depth;
            // The tip is at the keel's length, the start at zero, both at the body's depth.
            return new KwKeelEnds(Curve(spec.Curve), spec.Length, TipAt(piece, spec.Length, depth),
                TipAt(piece, 0f, depth), spec.Rise, KwKeel.PostTop(spec.Rise, spec.PostAbove), spec.Body.PostDepth);
        }

        private static string Curve(KwKeelCurve curve)
        {
            switch (curve)
            {
                // A flat curve ends in a transom, oval in "o", all else in "q".
                case KwKeelCurve.Flat:
                    return "transom";
                case KwKeelCurve.Oval:
                    return "o";
                default:
                    return "q";
            }
        }

        private static Vector3 TipAt(Piece piece, float kitX, float depth)
        {
            // Kit coordinates are turned to Unity's before placing them on the piece.
            return piece.transform.TransformPoint(KwMesh.ToUnity(new Vector3(kitX, 0f, depth)));
        }
    }
}
