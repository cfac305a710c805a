using UnityEngine;

namespace Broadside
{
    // How each point of a sail moves between stowed and full, measured once per raising. A
    // square sail is held near its corners and hangs from its yard; a fore-and-aft sail is held
    // along its mast and its head.
    public static class KwSailPoints
    {
        public static KwSailPoint[] Of(KwSailLayout s, float f, Vector3[] slack, Vector3[] full, float most)
        {
            // Only the shorter of the two arrays is used, so any extra vertices get no point.
            var n = Mathf.Min(slack.Length, full.Length);
            var sheets = new KwSailPoint[n];
            var clews = s.Square ? KwSailCanvas.Corners(s, f) : new Vector3[0];

            for (var i = 0; i < n; i++)
            {
                var kit = KwMesh.ToKit(slack[i]);

                // how free a point is: on a square sail, less so the closer it is to a corner
                var rig = full[i] - slack[i];
                // Fore-and-aft sails are never eased at corners; their holding comes from Along.
                var free = s.Square ? 1f - Held(s, kit, clews) : 1f;

                var p = s.Square ? Square(s, f, kit, free) : Along(s, f, kit);
                p.Rest = slack[i];
                p.Delta = rig * free;
                // Belly is this point's travel as a share of the largest on the sail, from 0 to 1,
                // and zero when nothing travels at all.
                p.Belly = (most > 0.001f ? Mathf.Clamp01(rig.magnitude / most) : 0f) * free;

                // the distance across, eased so that it grows slowly near the line
                p.Wide = Mathf.Sqrt(p.Across * p.Across + 0.25f) - 0.5f;

                sheets[i] = p;
            }
            return sheets;
        }

        public static float Most(Vector3[] slack, Vector3[] full)
        {
            var most = 0f;
            for (var i = 0; i < Mathf.Min(slack.Length, full.Length); i++)
            {
                most = Mathf.Max(most, (full[i] - slack[i]).magnitude);
            }
            return most;
        }

        // A square sail hangs by its yard, and everything below it is the wind's to lift.
        static KwSailPoint Square(KwSailLayout s, float f, Vector3 kit, float free)
        {
            // The 0.1 floor keeps an almost fully lowered sail from dividing by zero.
            var length = Mathf.Max(f * s.Height, 0.1f);
            var hang = Mathf.Max(0f, -kit.z);
            var t = hang / length;

            var span = Mathf.Clamp01(Mathf.Abs(kit.y) / Mathf.Max(s.Width / 2f, 0.1f));
            var flap = t <= 1f
                ? Mathf.Pow(t, 1.3f) * (0.45f + 0.55f * Mathf.Max(span * span * span * span, t * t * t))
                : 1f - 0.6f * Mathf.Clamp01((hang - length) / 0.8f);

            return new KwSailPoint { Flap = flap * free, Hang = hang * free, Across = kit.y, Down = hang };
        }

        // How held a point is by the nearest corner, scaled by the cloth's own size so that a wide
        // cut does not open up its own corners.
        static float Held(KwSailLayout s, Vector3 kit, Vector3[] clews)
        {
            // Example: a 10 by 8 sail gives near = 1.21, so at that distance from a corner held is
            // e⁻¹, about 0.37.
            var near = 0.12f * Mathf.Min(s.Width, s.Height) + 0.25f;
            var held = 0f;
            foreach (var c in clews)
            {
                held = Mathf.Max(held,
                    Mathf.Exp(-new Vector2(kit.y - c.y, kit.z - c.z).sqrMagnitude / (near * near)));
            }
            return held;
        }

        // A fore-and-aft sail stands on its mast: only the cloth away from it can belly, and
        // nothing below the head moves at all. A gaff sail's height follows its gaff across.
        static KwSailPoint Along(KwSailLayout s, float f, Vector3 kit)
        {
            var height = f * s.Height;
            var head = s.Bundle(f);
            var across = Mathf.Max(0f, -kit.x);
            // Cloth below the bundled head is left out of the swing entirely: no flap and no hang.
            if (height <= 0.01f || kit.z < head - 0.005f)
            {
                return new KwSailPoint { Across = across };
            }

            var gaff = s.Spec.Shape == 2;
            var span = kit.z - head;
            var u = Mathf.Clamp01(across / Mathf.Max(s.Width, 0.1f));

            // cross the sail first, to find how high the cloth reaches there, and then up
            var v = Mathf.Clamp01(gaff ? span / (height * KwSailCanvas.Gaff(u)) : span / height);
            u = gaff ? u : Mathf.Clamp01(across / Mathf.Max(s.Width * (1f - v), 0.05f));

            // Flap is zero at the foot and at the head and largest at mid height, growing away
            // from the mast.
            var pinned = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * v)), 0.6f) * Mathf.Pow(u, 1.3f);

            var reach = head + (gaff ? height * KwSailCanvas.Gaff(u) : height);
            return new KwSailPoint
            {
                Flap = pinned,
                Hang = pinned * 0.5f * Mathf.Min(s.Width, height),
                Across = across,
                Down = Mathf.Max(0f, reach - kit.z),
            };
        }
    }
}
