using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>The breeching ropes, laid out each frame as a sagging curve from the
    /// anchor to the eye and a straight piece from the eye to the ring on the gun.</summary>
    public sealed class KwBreeching
    {
        /// <summary>The name prefixes of the anchors, eyes, rings and rope pieces.</summary>
        public const string Anchor = "br_anchor_";
        public const string Eye = "br_eye_";
        public const string Ring = "br_ring_";
        public const string Rope = "br_rope_";

        /// <summary>Pieces the curved part of each rope is laid out as.</summary>
        public const int Pieces = 10;

        /// <summary>A part's name on one side: "l" for a positive side, "r" otherwise.</summary>
        public static string Named(string part, float side)
        {
            // Zero counts as the negative side and gives "r".
            return part + (side > 0f ? "l" : "r");
        }

        /// <summary>The two sides a rope is found on.</summary>
        private static readonly float[] Sides = { 1f, -1f };

        /// <summary>One of the two ropes, with its own ends and pieces cached so the
        /// per-frame relayout is pure arithmetic and never a find.</summary>
        private sealed class Side
        {
            public Transform From, Through, To;
            public Transform[] Ropes;

            /// <summary>The rope's length between anchor and eye.</summary>
            public float Length;

            /// <summary>Which side of the hull this rope goes out over.</summary>
            public float Out;
        }

        /// <summary>The cannon's root, which every position is read against.</summary>
        private readonly Transform root;

        /// <summary>The two ropes, with the parts each draws from cached.</summary>
        private readonly Side[] sides;

        /// <summary>The height the curve must not sag below.</summary>
        private readonly float lift;

        /// <summary>Every renderer of the ropes and the model, found once.</summary>
        private Renderer[] drawn;

        /// <summary>Whether the renderers are switched off.</summary>
        private bool hidden;

        /// <summary>The points of one rope's curve, reused every frame.</summary>
        private readonly Vector3[] curve = new Vector3[Pieces + 1];

        private KwBreeching(Transform root, Side[] sides, float lift)
        {
            this.root = root;
            this.sides = sides;
            this.lift = lift;
        }

        /// <summary>Finds both breeching ropes, or neither.</summary>
        public static KwBreeching Of(Transform root, KwShipSpec ship)
        {
            Side[] sides = new Side[Sides.Length];
            for (int s = 0; s < Sides.Length; s++)
            {
                Side side = Find(root, ship, Sides[s]);
                // Either both ropes are found or Of returns null, so Lay never has to deal with a
                // half-built set.
                if (side == null) { return null; }
                sides[s] = side;
            }

            // Kept a few millimetres above the rope height so the curve does not sink into the
            // deck beneath it.
            return new KwBreeching(root, sides, ship.Rope + 0.004f);
        }

        /// <summary>Lays both ropes as a curve from the anchor to the eye and a
        /// straight piece on to the ring on the gun.</summary>
        public void Lay()
        {
            foreach (Side side in sides)
            {
                // Everything is read in the cannon's own space, so the layout is the
                // same however the ship rolls.
                Vector3 from = Local(side.From);
                Vector3 through = Local(side.Through);

                // The sag points down and outward, away from the side the rope leaves, with 0.7 of
                // outward lean before normalizing.
                Vector3 sag = new Vector3(-side.Out * 0.7f, -1f, 0f).normalized;
                Curve(from, through, side.Length, sag, lift, curve);

                // Pieces 0 to 9 follow the curve; the last piece, index Pieces, runs straight from
                // the eye to the ring.
                for (int i = 0; i < Pieces; i++) { Piece(side.Ropes[i], curve[i], curve[i + 1]); }
                Piece(side.Ropes[Pieces], through, Local(side.To));
            }
        }

        /// <summary>Turns every rope on or off. Cheap enough to call every frame: it
        /// only touches the renderers when the state changes.</summary>
        public void Show(bool shown)
        {
            // Hidden equals the opposite of shown while nothing has changed, so the renderers are
            // only touched on a switch.
            if (hidden != shown) { return; }
            hidden = !shown;

            // The renderers are gathered on the first switch and kept, so parts added later are
            // never picked up.
            foreach (Renderer renderer in drawn ?? (drawn = Parts()))
            {
                if (renderer != null) { renderer.enabled = shown; }
            }
        }

        /// <summary>Every drawn part of both ropes, plus the renderers on the model root.</summary>
        private Renderer[] Parts()
        {
            List<Renderer> parts = new List<Renderer>();
            foreach (Side side in sides)
            {
                foreach (Transform piece in side.Ropes)
                {
                    parts.AddRange(piece.GetComponentsInChildren<Renderer>(true));
                }
            }

            Transform model = root.Find("model");
            if (model != null) { parts.AddRange(model.GetComponents<Renderer>()); }
            return parts.ToArray();
        }

        /// <summary>A parabola from one end to the other — drop·4t(1 − t) along the
        /// sag — with its middle dropped according to how much slack there is and
        /// clamped at the lift height. Written into rather than returned, being asked
        /// for every frame.</summary>
        public static void Curve(Vector3 a, Vector3 b, float length, Vector3 sag, float lift, Vector3[] into)
        {
            float gap = Vector3.Distance(a, b);
            float slack = length - gap;

            // A rope stretched past its length carries no sag.
            float drop = slack > 0f ? Mathf.Sqrt(3f * gap * slack / 8f) : 0f;

            for (int i = 0; i < into.Length; i++)
            {
                // Needs at least two points, or this divides by zero; t runs from 0 to 1 across
                // the array.
                float t = (float)i / (into.Length - 1);
                Vector3 through = Vector3.Lerp(a, b, t) + sag * (drop * 4f * t * (1f - t));
                // Clamping only raises single points, so a deep sag flattens out along the lift
                // height instead of going below it.
                through.y = Mathf.Max(through.y, lift);
                into[i] = through;
            }
        }

        /// <summary>A rope's length: from its anchor to the eye with the barrel run
        /// back by its recoil.</summary>
        public static float Taut(KwShipSpec ship, float side)
        {
            // The length is measured with the gun at full recoil, so the rope is taut at full
            // recoil and sags when the gun is run out.
            return Vector3.Distance(ship.Anchor(side), ship.Eye(side) - new Vector3(ship.Recoil, 0f, 0f));
        }

        /// <summary>One rope's cached parts, or null when any of them is missing.</summary>
        private static Side Find(Transform root, KwShipSpec ship, float side)
        {
            Transform anchor = root.Find(Named(Anchor, side));
            Transform yaw = root.Find("yaw");
            Transform gun = KwShipRig.Gun(root);
            Transform eye = yaw != null ? yaw.Find(Named(Eye, side)) : null;
            Transform ring = gun != null ? gun.Find(Named(Ring, side)) : null;

            Transform[] ropes = new Transform[Pieces + 1];
            for (int i = 0; i < ropes.Length; i++)
            {
                Transform rope = root.Find(Named(Rope, side) + i.ToString());
                if (rope == null) { return null; }
                ropes[i] = rope;
            }

            // Checked after the pieces, so a missing piece or a missing end returns null either
            // way.
            if (anchor == null || eye == null || ring == null) { return null; }

            return new Side { From = anchor, Through = eye, To = ring, Ropes = ropes, Length = Taut(ship, side), Out = side };
        }

        /// <summary>Lays one piece along the span between its two points: placed at
        /// the first, turned along the span, and scaled on z to its length.</summary>
        private static void Piece(Transform rope, Vector3 a, Vector3 b)
        {
            Vector3 span = b - a;
            rope.localPosition = a;
            // A zero-length span has no direction, so the piece keeps an identity turn.
            rope.localRotation = span.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(span) : Quaternion.identity;
            // Never scaled to zero on z, which would give the transform a degenerate matrix.
            rope.localScale = new Vector3(1f, 1f, Mathf.Max(0.001f, span.magnitude));
        }

        /// <summary>A transform's position in the cannon root's own space.</summary>
        private Vector3 Local(Transform t)
        {
            return root.InverseTransformPoint(t.position);
        }
    }
}
