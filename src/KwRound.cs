/*
 * Adds two rounded solids to a MeshBuilder: a torus ring and a tapered tube capped at both ends.
 * Each builds a unit frame (u, v) at right angles to its axis and steps around it with Around,
 * where step `count` lands back on step zero's direction, so the last quad closes the loop. The
 * ring's quads take their UVs from Solid.Planar, while the tube's sides lay their own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Rounded solids — a tapered tube and a torus ring. Every face builds
/// from the one ring of directions (Around), whose first corner repeats
/// as its last.
public static class KwRound
{
    /// A torus about the axis: `around` steps along the ring, `sides`
    /// steps around the tube.
    public static void Ring(MeshBuilder b, Vector3 centre, Vector3 axis,
        float radius, float tube, int around = 10, int sides = 5)
    {
        axis = axis.normalized;
        // The helper axis is forward unless the axis lies mostly along z, then right, so the cross
        // product never collapses to zero.
        var u = Vector3.Cross(axis, Mathf.Abs(axis.z) < 0.9f
            ? Vector3.forward : Vector3.right).normalized;
        // Axis and u are unit length and at right angles, so v is unit length too.
        var v = Vector3.Cross(axis, u);
        for (int i = 0; i < around; i++)
        {
            var a = Around(u, v, i, around);
            // At i = around - 1 this is step `around`, the same direction as step zero.
            var c = Around(u, v, i + 1, around);
            for (int j = 0; j < sides; j++)
            {
                var quad = new List<Vector3>
                {
                    Tube(centre, a, axis, radius, tube, j, sides),
                    Tube(centre, c, axis, radius, tube, j, sides),
                    Tube(centre, c, axis, radius, tube, j + 1, sides),
                    Tube(centre, a, axis, radius, tube, j + 1, sides),
                };
                b.Polygon(quad, Solid.Planar(quad));
            }
        }
    }

    static Vector3 Around(Vector3 u, Vector3 v, int i, int count)
    {
        float a = i * 2f * Mathf.PI / count;
        return u * Mathf.Cos(a) + v * Mathf.Sin(a);
    }

    static Vector3 Tube(Vector3 centre, Vector3 d, Vector3 axis,
        float radius, float tube, int j, int sides)
    {
        // Step j turns the tube's own circle; j = 0 is the outermost point, radius + tube from the
        // centre.
        float a = j * 2f * Mathf.PI / sides;
        return centre + d * (radius + tube * Mathf.Cos(a))
            + axis * (tube * Mathf.Sin(a));
    }

    /// A tube that narrows from one end to the other, capped at both ends.
    public static void Taper(MeshBuilder b, Vector3 a, Vector3 c,
        float ra, float rc, int sides = 8)
    {
        Vector3 axis = (c - a).normalized;
        var u = Vector3.Cross(axis, Mathf.Abs(axis.z) < 0.9f
            ? Vector3.forward : Vector3.right).normalized;
        var v = Vector3.Cross(axis, u);
        // The side faces' U runs from 0 to half the tube's length.
        float along = (c - a).magnitude * 0.5f;
        for (int i = 0; i < sides; i++)
        {
            Vector3 p = Around(u, v, i, sides);
            Vector3 q = Around(u, v, i + 1, sides);
            // V runs 0 to 1 once around the tube, one slice per side.
            float v0 = (float)i / sides;
            float v1 = (float)(i + 1) / sides;
            b.Polygon(new List<Vector3>
            {
                a + p * ra,
                c + p * rc,
                c + q * rc,
                a + q * ra,
            }, new List<Vector2>
            {
                new Vector2(0f, v0),
                new Vector2(along, v0),
                new Vector2(along, v1),
                new Vector2(0f, v1),
            });
        }
        foreach (var (at, r) in new (Vector3 at, float r)[]
            { (a, ra), (c, rc) })
        {
            var cap = new List<Vector3>();
            for (int i = 0; i < sides; i++)
                cap.Add(at + Around(u, v, i, sides) * r);
            b.Polygon(cap, Solid.Planar(cap));
        }
    }
}
