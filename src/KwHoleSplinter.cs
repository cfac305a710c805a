using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
    public static class KwHoleSplinter {
        // A chip of plank at an outline corner: a four-sided wedge from a
        // small mouth halfway through the plank out to a tip, leaning
        // 20-50 degrees off the plank's plane.
        public static void Add(KwHoleMesh cut, List<int> into, KwHoleShape hole, KwRimSample at) {
            if (!at.Solid) return;
            var corner = at.Corner;
            // Seeded by hole and corner, so the same hole rebuilds the same chips.
            var a = KwHoleShape.Noise(hole.Seed + 7, corner);
            var b = KwHoleShape.Noise(hole.Seed + 8, corner);
            var face = hole.Point(at.At, (at.Outer + at.Inner) / 2);
            var lean = Way(hole, at.At, a);
            // a share of the hole's radius, never under 6cm
            var length = Clear(hole, at.At, lean, Mathf.Max(0.06f, hole.Radius * (0.3f + 0.35f * b)));
            var thick = 0.018f + 0.022f * a;
            // Half the plank's thickness, kept between 1cm and 5cm.
            var wide = Mathf.Clamp((at.Outer - at.Inner) * 0.5f, 0.010f, 0.050f);
            var across = Vector3.Cross(lean, hole.Normal).normalized;
            var breadth = Vector3.Cross(across, lean).normalized;
            // The tip is shifted sideways by up to half the chip's thickness.
            var tip = face + lean * length + across * ((b - 0.5f) * thick);
            var mouth = new[] { face - across * (thick / 2) - breadth * (wide / 2), face + across * (thick / 2) - breadth * (wide / 2),
                face + across * (thick / 2) + breadth * (wide / 2), face - across * (thick / 2) + breadth * (wide / 2) };
            // faces point away from a point a quarter along the chip
            var root = face + lean * (length * 0.25f);
            var uvs = new[] { at.Uv, at.Uv + new Vector2(3, 0) * 0.001f,
                at.Uv + new Vector2(12, 4) * 0.001f };
            for (var f = 0; f < 4; f++) {
                var cut3 = new[] { mouth[f], mouth[(f + 1) % 4], tip };
                var n = Vector3.Cross(cut3[1] - cut3[0], cut3[2] - cut3[0]).normalized;
                KwHoleRim.Polygon(cut, into, cut3, uvs, Vector3.Dot(n, (cut3[0] + cut3[1] + cut3[2]) / 3 - root) >= 0 ? n : -n);
            }
        }

        // Shortens the chip, at most eight times, while its tip seen on the
        // hole's plane stays within two thirds of the inradius.
        static float Clear(KwHoleShape hole, Vector2 at, Vector3 lean, float length) {
            var da = hole.Along; var du = hole.Up;
            var across = new Vector2(Vector3.Dot(lean, da), Vector3.Dot(lean, du));
            var tries = 0;
            // Each try keeps 70% of the length; eight tries leave about 6% of the start.
            while (tries < 8 && (at + across * length).magnitude < 0.67f * hole.Inner) { length *= 0.7f; tries++; }
            return length;
        }

        static Vector3 Way(KwHoleShape hole, Vector2 at, float noise) {
            // Points inward toward the centre, with a sideways bias toward the Along axis.
            var axis = at.sqrMagnitude > 1e-8f ? -at.normalized : Vector2.right;
            var left = (axis * 0.55f + new Vector2(axis.x >= 0 ? 0.45f : -0.45f, 0)).normalized;
            var tilt = (20f + 30f * noise) * Mathf.Deg2Rad;
            // Tilted against the normal, so the chip leans inward from the outer face.
            return ((hole.Along * left.x + hole.Up * left.y) * Mathf.Cos(tilt) - hole.Normal * Mathf.Sin(tilt)).normalized;
        }
    }
}
