namespace Broadside
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    // A ship's deck: a slab under the planking, open over the holes cut in it.
    public sealed class KwAnchorDeck : KwAnchorSolid
    {
        public const float Slab = 0.12f;  // the deck's thickness

        private readonly KwAnchorPose pose;
        private readonly Func<float, float> z;
        private readonly List<Vector2> edge;
        private readonly List<Rect> holes;

        public KwAnchorDeck(KwAnchorPose pose, KwDef def, List<Rect> holes) : base("the deck")
        {
            this.pose = pose;
            this.holes = holes;
            z = KwMesh.DeckHeight(def);
            // Without a saved edge, the outline comes from the stations' inside width at the deck
            // height.
            edge = def.Edge ?? KwShapes.DeckEdge(def.Stations, z, KwShapes.InsideWidth);

            float x0 = def.Stations[0].X, x1 = def.Stations[def.Stations.Count - 1].X;
            // The beam starts at 0.1 so an empty or zero-width edge still gives bounds with some
            // width.
            float beam = 0.1f;
            foreach (var e in edge) beam = Mathf.Max(beam, e.y);
            // The slab runs from the lower end's height less its thickness up to the higher end,
            // so a deck with sheer fits inside.
            float floor = Mathf.Min(z(x0), z(x1)) - Slab, roof = Mathf.Max(z(x0), z(x1));
            Round(pose, new Vector3(Mathf.Min(x0, x1), -beam, floor), new Vector3(Mathf.Max(x0, x1), beam, roof));
        }

        // Where the deck lies over a point of its own footprint, or nothing where the plank is not: the
        // inside of the bulwark, or one of the opening's holes.
        public float? Top(float x, float y)
        {
            var b = pose.Local(new Vector3(x, y, 0));
            // Half gives -1 off the outline's ends, so a point past either end never counts as
            // deck.
            if (Mathf.Abs(b.y) >= Half(b.x)) return null;
            foreach (var hole in holes) if (hole.Contains(new Vector2(b.x, b.y))) return null;
            // The deck height is found in the deck's frame and returned as a world height.
            return pose.Out(new Vector3(b.x, b.y, z(b.x))).z;
        }

        // A point blocks where it lies within the slab, widened by r.
        public override bool Blocks(Vector3 p, float r, bool outboard)
        {
            var top = Top(p.x, p.y);
            // The band is the slab from its top down Slab, both widened by r; holes and open water
            // never block.
            return top != null && p.z < top.Value + r && p.z > top.Value - Slab - r;
        }

        private float Half(float x)
        {
            for (int i = 0; i + 1 < edge.Count; i++)
            {
                var a = edge[i];
                var b = edge[i + 1];
                if (x < Mathf.Min(a.x, b.x) || x > Mathf.Max(a.x, b.x)) continue;
                // A segment with no length along x, such as a transom, takes the wider of its two
                // ends.
                return Mathf.Abs(b.x - a.x) < 0.0001f ? Mathf.Max(a.y, b.y) : Mathf.Lerp(a.y, b.y, (x - a.x) / (b.x - a.x));
            }
            return -1f;
        }
    }
}
