using UnityEngine;

namespace Broadside
{
    // The geometry of a rudder stood at a keel: the height of the keel's post top above the pivot,
    // the post's half width and depth, how far the pivot stands below the keel's base
    // (<see cref="Drop"/>), and the measured water line (<see cref="Water"/>, NaN until measured).
    public readonly struct KwRudderFit
    {
        // The standard fit, named rather than spelled at every call site.
        public static readonly KwRudderFit Standard = new KwRudderFit(3.35f, 0.2f, 0.3f);

        public KwRudderFit(float height, float postHalf, float postDepth,
            float drop = 0f, float water = float.NaN)
        {
            Height = height;
            PostHalf = postHalf;
            PostDepth = postDepth;
            Drop = drop;
            Water = water;
        }

        public float Height { get; }

        public float PostHalf { get; }

        public float PostDepth { get; }

        public float Drop { get; }

        public float Water { get; }

        public KwRudderFit WithWater(float water)
        {
            return new KwRudderFit(Height, PostHalf, PostDepth, Drop, water);
        }

        // The fit's scale: the base rudder (height 3.35) is 1.0.
        public float Scale => Height / 3.35f;

        // The wood's cross-section scale: the square root of the scale, clamped.
        public float Thick => Mathf.Clamp(Mathf.Sqrt(Scale), 0.35f, 1.5f);

        public bool Same(KwRudderFit other)
        {
            // The tolerances keep small float drift from counting as a change of fit; the water
            // line is compared through KwRudderWater.Same, which may treat two NaNs as equal.
            return Mathf.Abs(Height - other.Height) < 0.01f
                && Mathf.Abs(PostHalf - other.PostHalf) < 0.005f
                && Mathf.Abs(PostDepth - other.PostDepth) < 0.005f
                && Mathf.Abs(Drop - other.Drop) < 0.02f
                && KwRudderWater.Same(Water, other.Water);
        }

        // The fit a keel calls for at a point: the height of its nearest post top above the point,
        // the keel body's post measures, and the drop below the keel's base. Null when no post top
        // stands within a metre across or it stands less than 0.3 m above the point.
        public static KwRudderFit? Of(Piece keel, Vector3 point)
        {
            Transform post = null;
            // Only post tops strictly under one metre across from the point qualify; the first one
            // found wins a tie.
            var nearest = 1f;
            foreach (Transform snapPoint in keel.transform)
            {
                var away = snapPoint.position - point;
                var reach = new Vector2(away.x, away.z).magnitude;
                if (snapPoint.name != "Post top" || !snapPoint.CompareTag("snappoint") || reach >= nearest)
                {
                    continue;
                }
                post = snapPoint;
                nearest = reach;
            }

            // A post top less than 0.3 m above the point gives no usable height, so no fit is
            // returned.
            if (post == null || post.position.y - point.y < 0.3f)
            {
                return null;
            }

            var body = KwKeel.BodyOf(keel);
            return new KwRudderFit(post.position.y - point.y, body.PostHalf, body.PostDepth,
                KwRudderDrop.Of(point.y, KwRudderDrop.Bottom(keel, point)));
        }

        // The fit of the keel whose rudder snap point is at this spot, if any.
        public static KwRudderFit? At(Vector3 point)
        {
            // A fresh list on each call, so this does not share the static buffer that
            // KwRudderDrop.Bottom fills inside Of.
            var near = new System.Collections.Generic.List<Piece>();
            Piece.GetAllPiecesInRadius(point, 16f, near);
            foreach (var piece in near)
            {
                if (!KwKeel.IsKeel(piece))
                {
                    continue;
                }
                foreach (Transform snapPoint in piece.transform)
                {
                    if (snapPoint.name != "Rudder" || !snapPoint.CompareTag("snappoint"))
                    {
                        continue;
                    }
                    var away = snapPoint.position - point;
                    // A snap point counts as at the spot when it lies within 0.1 m (0.01 squared).
                    if (away.sqrMagnitude < 0.01f)
                    {
                        return Of(piece, snapPoint.position);
                    }
                }
            }
            return null;
        }
    }
}
