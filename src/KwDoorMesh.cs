using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// A door's leaf: boards laid across its width, ledges and braces on its back, and
/// (<see cref="KwDoorIron"/>) its iron.
/// </summary>
public static class KwDoorMesh
{
    /// <summary>A board's width, roughly: a door gets a whole number of boards.</summary>
    public const float Board = 0.24f;
    /// <summary>An edge chamfer, capped by the board's own size.</summary>
    public const float Bevel = 0.009f;
    public const float Ledge = 0.13f;
    public const float LedgeThick = 0.026f;
    private const float Inset = 0.03f;
    private const float BraceWide = 0.1f;
    /// <summary>How far the lowest and highest ledges sit from the leaf's ends, at most.</summary>
    private const float End = 0.20f;

    public static void Draw(MeshBuilder wood, MeshBuilder iron, KwLeafPlan leaf, KwDoorStyle style, Func<Vector3, Vector3> place)
    {
        KwDoorSpace door = new KwDoorSpace(leaf, place);
        Boards(wood, door);
        Ledges(wood, door);
        KwDoorIron.Draw(iron, door, style);
    }

    /// <summary>
    /// A board count of 2 to 12; e.g. 1.0 m wide gives round(4.17) = 4 boards of 0.25 m.
    /// </summary>
    public static int Count(float wide)
        => Mathf.Clamp(Mathf.RoundToInt(wide / Board), 2, 12);

    /// <summary>The three heights the ledges, hinges and bands sit at.</summary>
    public static float[] Heights(float high)
        => new[] { Mathf.Min(End, high / 6.0f), high / 2.0f, high - Mathf.Min(End, high / 6.0f) };

    /// <summary>Each board's centre across the door, for the iron's own stud rows.</summary>
    public static List<float> Middles(float wide)
    {
        int rows = Count(wide);
        List<float> centres = new List<float>();
        for (int i = 0; i < rows; i++) { centres.Add((i + 0.5f) * wide / rows); }
        return centres;
    }

    /// <summary>The boards side by side across the door, each with its own texture offset so
    /// neighbours do not show the same grain.</summary>
    private static void Boards(MeshBuilder b, KwDoorSpace door)
    {
        int rows = Count(door.Wide);
        float width = door.Wide / rows;
        for (int i = 0; i < rows; i++)
        {
            // Offsets spaced by 0.37 and by i*5 mod 7 so neighbouring boards do not share grain.
            Plank(b, door, i * width, (i + 1) * width, new Vector2(0.37f * i, 0.29f * (i * 5 % 7)));
        }
    }

    /// <summary>A board the full height of the door, its long edges chamfered.</summary>
    private static void Plank(MeshBuilder b, KwDoorSpace door, float a0, float a1, Vector2 shift)
    {
        float depth = door.Half;
        // The chamfer never exceeds a third of the half thickness or a quarter of the width, so
        // the section does not turn inside out.
        float bevel = Mathf.Min(new[] { Bevel, depth / 3.0f, (a1 - a0) / 4.0f });
        List<Vector3> ring = new List<Vector3>
        {
            new Vector3(a0 + bevel, 0.0f, -depth), new Vector3(a1 - bevel, 0.0f, -depth),
            new Vector3(a1, 0.0f, bevel - depth), new Vector3(a1, 0.0f, depth - bevel),
            new Vector3(a1 - bevel, 0.0f, depth), new Vector3(a0 + bevel, 0.0f, depth),
            new Vector3(a0, 0.0f, depth - bevel), new Vector3(a0, 0.0f, bevel - depth),
        };
        door.Prism(b, ring, new Vector3(0.0f, door.High, 0.0f), Vector3.up, shift);
    }

    /// <summary>The ledges across the back at each of <see cref="Heights"/>, and a brace
    /// between each pair.</summary>
    private static void Ledges(MeshBuilder b, KwDoorSpace door)
    {
        float[] at = Heights(door.High);
        float inset = Inset;
        float skirt = door.Wide - inset;
        float face = -door.Half;
        // Ledges stand on the back face, outward by their thickness, from one inset to the other.
        float back = face - LedgeThick;
        // Ledges thin to an eighth of the height on short doors.
        float girth = Mathf.Min(Ledge, door.High / 8.0f) / 2.0f;
        for (int i = 0; i < at.Length; i++)
        {
            door.Box(b, new Vector3(inset, at[i] - girth, back), new Vector3(skirt, at[i] + girth, face), Vector3.right, new Vector2(0.21f * i, 0.53f + 0.17f * i));
        }
        for (int i = 0; i + 1 < at.Length; i++)
        {
            // A brace spans the gap between ledge edges, not their centres.
            Brace(b, door, inset, skirt, at[i] + girth, at[i + 1] - girth, face, back);
        }
    }

    /// <summary>A diagonal brace from one ledge to the next, its width held along its run;
    /// left out where the gap is too short or too narrow for it.</summary>
    private static void Brace(MeshBuilder b, KwDoorSpace door, float a0, float a1, float h0, float h1, float d0, float d1)
    {
        float rise = h1 - h0;
        float run = a1 - a0;
        if (rise < 0.15f || run < 0.20f) { return; }
        // Horizontal width scaled by length over rise so the brace's true width stays 0.1 along
        // its slant.
        float girth = BraceWide * Mathf.Sqrt(run * run + rise * rise) / rise;
        // A steep, narrow gap would cross the two edges, so the brace is left out.
        if (girth > run / 2.0f) { return; }
        List<Vector3> point = new List<Vector3>
        {
            new Vector3(a0, h0, d0), new Vector3(a0 + girth, h0, d0), new Vector3(a1, h1, d0), new Vector3(a1 - girth, h1, d0),
        };
        // The brace's grain runs along its slant.
        door.Prism(b, point, new Vector3(0.0f, 0.0f, d1 - d0), new Vector3(run - girth, rise, 0.0f), new Vector2(0.61f, 0.11f));
    }
}

/// <summary>
/// A leaf's own coordinate space: <c>a</c> along the door's width, <c>h</c> up it, and <c>d</c>
/// through its thickness, mapped into place by the plan's placement.
/// </summary>
public sealed class KwDoorSpace
{
    /// <summary>Texture repeat along the grain.</summary>
    public const float Along = 3.6f;
    /// <summary>Texture repeat across the grain.</summary>
    public const float Across = 4.2f;

    private readonly KwLeafPlan leaf;
    private readonly Func<Vector3, Vector3> place;

    public KwDoorSpace(KwLeafPlan leaf, Func<Vector3, Vector3> place)
    {
        this.leaf = leaf;
        this.place = place;
    }

    public float Wide => leaf.Size.y;
    /// <summary>
    /// Size.x is the leaf's height and Size.y its width.
    /// </summary>
    public float High => leaf.Size.x;

    /// <summary>Half the leaf's thickness.</summary>
    public float Half => leaf.Size.z / 2.0f;

    /// <summary>One point from the door's own space into place.</summary>
    public Vector3 At(Vector3 p) => place(new Vector3(leaf.Rise * (p.y - High / 2.0f), p.x, p.z));

    /// <summary>An axis-aligned box.</summary>
    public void Box(MeshBuilder b, Vector3 min, Vector3 max, Vector3 grain, Vector2 shift)
    {
        List<Vector3> ring = new List<Vector3>
        {
            new Vector3(min.x, min.y, min.z), new Vector3(max.x, min.y, min.z),
            new Vector3(max.x, max.y, min.z), new Vector3(min.x, max.y, min.z),
        };
        Prism(b, ring, new Vector3(0.0f, 0.0f, max.z - min.z), grain, shift);
    }

    /// <summary>A ring lifted into a solid: both caps and its sides.</summary>
    public void Prism(MeshBuilder b, List<Vector3> ring, Vector3 lift, Vector3 grain, Vector2 shift)
        => Solid(b, ring, ring.ConvertAll(p => p + lift), grain, shift);

    public void Solid(MeshBuilder b, List<Vector3> lower, List<Vector3> upper, Vector3 grain, Vector2 shift)
    {
        Face(b, lower, grain, shift);
        Face(b, upper, grain, shift);
        for (int i = 0; i < lower.Count; i++)
        {
            int j = (i + 1) % lower.Count;
            Face(b, new List<Vector3> { lower[i], lower[j], upper[j], upper[i] }, grain, shift);
        }
    }

    /// <summary>A face whose texture runs along <paramref name="grain"/>; where the grain
    /// lies along the face's normal, a direction in the face stands in for it.</summary>
    public void Face(MeshBuilder b, List<Vector3> ring, Vector3 grain, Vector2 shift)
    {
        Vector3 normal = Normal(ring);
        Vector3 across = Vector3.Cross(normal, grain);
        // When the grain lies near the normal, the cross product gets too short to set a
        // direction, so a world axis stands in.
        if (across.sqrMagnitude < 0.04f)
        {
            grain = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            across = Vector3.Cross(normal, grain);
        }
        Vector3 axis = grain.normalized, side = across.normalized;
        // UVs come from door-space positions before placing, so texture scale holds wherever the
        // leaf goes.
        b.Polygon(ring.ConvertAll(At), ring.ConvertAll(p => new Vector2(Vector3.Dot(p, axis) / Along + shift.x, Vector3.Dot(p, side) / Across + shift.y)));
    }

    /// <summary>A flat disc's ring, for a pull's plate.</summary>
    public static List<Vector3> Circle(float a, float h, float d, float r, int sides)
    {
        List<Vector3> disc = new List<Vector3>();
        for (int i = 0; i < sides; i++)
        {
            float angle = (i + 0.5f) * 2.0f * Mathf.PI / sides;
            disc.Add(new Vector3(a + Mathf.Cos(angle) * r, h + Mathf.Sin(angle) * r, d));
        }
        return disc;
    }

    private static Vector3 Normal(List<Vector3> ring)
    {
        Vector3 sum = Vector3.zero;
        for (int i = 0; i < ring.Count; i++)
        {
            Vector3 p = ring[i], q = ring[(i + 1) % ring.Count];
            // Newell's method: sound for a ring that is not quite flat, and its sign follows the
            // winding.
            sum += new Vector3((p.y - q.y) * (p.z + q.z), (p.z - q.z) * (p.x + q.x), (p.x - q.x) * (p.y + q.y));
        }
        return sum.normalized;
    }
}
