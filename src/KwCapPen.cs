using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // What a carving is drawn with: every point it gives is carried through
    // the form's mapping (none for a plain piece), and its stem is stretched
    // by the length and bent by the lean.
    public sealed class KwCapPen
    {
        readonly MeshBuilder b;
        readonly Func<Vector3, Vector3> map;
        readonly float length;
        readonly float lean;

        public KwCapPen(MeshBuilder b, Func<Vector3, Vector3> map, float length, float lean)
        {
            this.b = b;
            this.map = map ?? (p => p);
            this.length = length;
            this.lean = lean;
        }

        public void Hexa(Vector3[] corners) => Solid.Hexa(b, Array.ConvertAll(corners, p => map(p)));

        public void Box(Vector3 min, Vector3 max) => Hexa(new[]
        {
            min, new Vector3(max.x, min.y, min.z), new Vector3(max.x, max.y, min.z), new Vector3(min.x, max.y, min.z),
            new Vector3(min.x, min.y, max.z), new Vector3(max.x, min.y, max.z), max, new Vector3(min.x, max.y, max.z),
        });

        public void Log(Vector3 a, Vector3 c, float radius, int sides) => Solid.Log(b, map(a), map(c), radius, sides);

        public void Polygon(List<Vector3> ring, List<Vector2> uv) => b.Polygon(ring.ConvertAll(p => map(p)), uv);

        // A flat end to close a ring.
        public void Flat(List<Vector3> ring)
        {
            List<Vector3> mapped = ring.ConvertAll(p => map(p));
            b.Polygon(mapped, Solid.Planar(mapped));
        }

        // The stem's top: the length goes into the bend's arc, so the top stays where the form
        // puts it, never at or under the foot.
        public float Rise(float rise, float foot) => Mathf.Max(rise, foot + 0.01f);

        // The stem's bend from its foot to its top, through the lean, its arc stretched by the
        // length.
        public KwCapBend Bend(float foot, float top) => new KwCapBend(foot, top, lean, length);
    }
}
