using UnityEngine;

namespace Broadside
{
    /// <summary>A surface inside a cut through a plank face: it answers every question from the face
    /// behind it, except that its way out is the opening's own and its fibres bend toward it.</summary>
    public sealed class KwOpeningTunnel : KwOpeningSurface
    {
        /// <summary>
        /// Floor on how flat the way out may meet the wall's normal, keeping the division in Bend
        /// bounded.
        /// </summary>
        private const float Grazing = 0.2f;

        public KwOpeningTunnel(KwPlankSurface face, KwOpening o) : base(face.Wall)
        {
            Face = face;
            Way = Square(face, o);
        }

        public KwPlankSurface Face { get; }

        /// <summary>The way out of the hole only — never the wall's.</summary>
        public Vector3 Way { get; }

        /// <summary>The width of the plain band a ringed tunnel keeps around its hole, in metres.</summary>
        public float Ring { get; private set; }

        /// <summary>How far the fibres bend toward the way out, from none to all of it.</summary>
        public float Strength { get; private set; } = 1f;

        public void Size(float ring, float strength)
        {
            Ring = ring;
            Strength = Mathf.Clamp01(strength);
        }

        public override float Thick => Face.Thick;
        public override float Proud => Face.Proud;
        public override (float, float) Reach => Face.Reach;
        public override (float, float) Range(float u) => Face.Range(u);
        public override float Rise(float u, float z, float metres) => Face.Rise(u, z, metres);
        public override Vector2 Upright(float u, float z, float metres) => Face.Upright(u, z, metres);
        public override float Run(float u, float z, float metres) => Face.Run(u, z, metres);
        public override float Metres(float u0, float u1, float z) => Face.Metres(u0, u1, z);

        public override Vector3 Point(float u, float z, float depth)
        {
            var outside = Face.Point(u, z, 0f);
            // At zero depth the point is the face's own outside, so the hole's mouth lines up with
            // the wall exactly.
            return Mathf.Abs(depth) < 1e-6f ? outside : outside + Fibre(u, z) * depth;
        }

        public override Vector3 Out(float u, float z) => Way;

        public Vector3 Fibre(float u, float z) => Bend(Face.Fibre(u, z), Face.Out(u, z), 1f);

        /// <summary>What a fibre of the wall stands out as once it wraps <paramref name="share"/> of
        /// the way round to the opening's own normal.</summary>
        public Vector3 Bend(Vector3 fibre, Vector3 normal, float share)
        {
            float lay = Vector3.Dot(fibre, normal);
            // The fibre's share along the normal is rescaled onto Way; e.g. lay 0.06 with
            // Way·normal 0.1 uses 0.2 and gives Way*0.3.
            var toward = Way * (lay / Mathf.Max(Vector3.Dot(Way, normal), Grazing));
            // Share and Strength together set how far the fibre moves, 0 leaving it as it was and
            // 1 taking it all the way.
            return fibre + (toward - fibre) * (share * Strength);
        }

        private static Vector3 Square(KwPlankSurface face, KwOpening o)
        {
            var lip = face.Fit(o, new Vector2(o.U, o.Sill + o.Height / 2f));
            var (lo, hi) = face.Range(lip.x);
            // The centre of the opening is clamped into the face's height at its u before asking
            // for the normal.
            lip.y = Mathf.Clamp(lip.y, lo, hi);
            var normal = face.Out(lip.x, lip.y);
            // A normal of near-zero length falls back to the face's fibre there.
            return normal.sqrMagnitude > 0.5f ? normal : face.Fibre(lip.x, lip.y);
        }
    }
}
