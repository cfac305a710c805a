using System;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Where a keel part's faces sit on its texture: rows of a 128-texel picture at 32 texels a
/// metre. Carvings keep an aspect ratio either way (see <see cref="Carving"/>).
/// <see cref="Along"/> is metres past the stem; <see cref="Keel"/> maps the flake corners the
/// way <see cref="KwMesh"/> emits them.
/// </summary>
public static class KwKeelUv
{
    private const float Size = 128f;
    private const float Density = 32f;

    /// <summary>
    /// Four metres fill one 128-texel tile: 4 × 32 / 128 = 1.
    /// </summary>
    public static float Along(float metres) => metres * Density / Size;

    /// <summary>Depth 0 is the keel line, height metres above the band's base.</summary>
    public static float Side(float height) => Row(Density - height * Density, 0f, Density);

    /// <summary>
    /// Top faces use rows 32 to 44, starting at 38 on the centreline; Bottom uses 44 to 56 and Rib
    /// 56 to 64.
    /// </summary>
    public static float Top(float across) => Row(38f + across * Density, Density, 44f);

    public static float Bottom(float across) => Row(50f + across * Density, 44f, 56f);

    public static float Rib(float share) => Row(56f + Mathf.Clamp01(share) * 8f, 56f, 64f);

    /// <summary>A carving asks for its proportions rather than for the whole tile.</summary>
    public static Vector2 Carving(Vector2 planar) => new Vector2(planar.x * 0.5f, Mathf.Clamp(0.25f + planar.y * 0.5f, 0.5f / 128f, 63.5f / 128f));

    /// <summary>
    /// Rows are kept half a texel inside their band so filtering does not bleed into a neighbour,
    /// then flipped because v runs upward.
    /// </summary>
    private static float Row(float row, float top, float bottom) => 1f - Mathf.Clamp(row, top + 0.5f, bottom - 0.5f) / Size;

    public static Func<int, int, Vector3, Vector2> Keel(float depth) => (face, corner, p) =>
    {
        // Corners 0 to 3 are the near end and 4 to 7 the far end.
        bool near = corner < 4;
        return face switch
        {
            0 => new Vector2(Along(p.x), Bottom(p.y)),
            1 => new Vector2(Along(p.x), Top(p.y)),
            2 or 4 => new Vector2(Along(p.x), Side(near ? 0f : depth)),
            _ => new Vector2(Along(p.y), Side(near ? 0f : depth)),
        };
    };

    public static Func<int, int, Vector3, Vector2> Post(bool outerFar, float depth) => (face, corner, p) =>
    {
        // Corners 1 and 2 of each end are the inner edge; outerFar flips which edge counts as
        // depth 0.
        bool inner = corner % 4 == 1 || corner % 4 == 2;
        return face switch
        {
            0 or 1 => new Vector2(Along(p.x), Top(p.y)),
            2 or 4 => new Vector2(Along(p.z), Side(inner == outerFar ? 0f : depth)),
            _ => new Vector2(Along(p.z), ((face == 3) == outerFar) ? Bottom(p.y) : Top(p.y)),
        };
    };

    public static Func<int, int, Vector3, Vector2> Bar(float sa, float sc) => (face, corner, p) =>
    {
        // Corners 0 and 3 take the sa length, 1 and 2 the sc length.
        float piece = (corner % 4) is 0 or 3 ? sa : sc;
        float along = Along(piece);
        float share = face switch
        {
            0 or 1 => corner % 4 >= 2 ? 1f : 0f,
            _ => corner >= 4 ? 1f : 0f,
        };
        return new Vector2(along, Rib(share));
    };

    public static Func<int, int, Vector3, Vector2> Floor() => (face, corner, p) =>
    {
        // A flat: y by its run, x across its breadth.
        float along = Along(p.y);
        // Top and bottom faces split by the sign of x; the others by near or far corner.
        float across = face <= 1 ? (p.x > 0f ? 1f : 0f) : corner >= 4 ? 1f : 0f;
        return new Vector2(along, Rib(across));
    };
}
