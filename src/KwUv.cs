using UnityEngine;

namespace Broadside;

/// <summary>
/// The scale every surface texture is painted at, and how a part's shape maps onto it:
/// hull strakes, gunwales and caps off the plank texture's rows, and decks and boards
/// off their position.
/// </summary>
public static class KwUv
{
    /// <summary>Pixels to the metre.</summary>
    public const float Density = 32.0f;
    /// <summary>
    /// One tile is 128 px, so at 32 px to the metre it repeats every 4 m.
    /// </summary>
    public const float Size = 128.0f;
    public const float Tile = Size / Density;
    public const float PlankLength = 2048.0f;
    public const float PlankHeight = 512.0f;
    /// <summary>
    /// The plank texture is 2048 px long, so it repeats every 64 m along a hull.
    /// </summary>
    public const float PlankRepeat = PlankLength / Density;
    private const int Rows = 16;
    /// <summary>
    /// Sixteen rows of 16 px fill the 256 px outside band; the inside rows take the next 256.
    /// </summary>
    private const float RowPx = 16.0f;
    /// <summary>Where the inside rows start on the plank texture.</summary>
    private const float Band = 256.0f;
    /// <summary>
    /// Pixels a row's start moves along the plank per source row.
    /// </summary>
    public const float RowStep = 4.0f;
    public const float StrakeWidth = 0.5f;

    /// <summary>Distance in metres to texture u at the tile's scale.</summary>
    public static float Along(float metres) => metres / Tile;
    public static float Plank(float metres) => metres / PlankRepeat;

    /// <summary>A strake's texture coordinate: along the plank, and up its row by how far
    /// <paramref name="up"/> reaches across the strake's edge.</summary>
    public static Vector2 Strake(bool outside, float along, int k, float up)
        => new Vector2(Plank(along), V(Top(outside, k) + RowPx - StrakeWidth - Mathf.Clamp01(up / StrakeWidth) * 15.0f));

    /// <summary>A gunwale and its cap, off the outside rows: the <paramref name="outer"/> edge
    /// and the inner one sit at different heights in the row.</summary>
    public static Vector2 Lip(float along, int i, bool outer)
        => new Vector2(Plank(along), V(Top(outside: true, i) + (outer ? 15.5f : 14.0f)));
    public static Vector2 Cap(float along, int i, bool outer)
        => new Vector2(Plank(along), V(Top(outside: true, i) + (outer ? 2.5f : 4.5f)));

    /// <summary>The transom's own planks, on the outside strakes' grid, shifted along.</summary>
    public static Vector2 Transom(float across, int row, float up)
        => Strake(outside: true, across + 2.0f, row, up);

    /// <summary>A deck's texture coordinate: along it and across from <paramref name="x0"/>.</summary>
    public static Vector2 Deck(Vector3 point, float x0)
        => new Vector2(Along(point.y), Along(point.x - x0));

    /// <summary>A board's texture coordinate, offset by <paramref name="shift"/> pixels and
    /// mirrored across when <paramref name="flip"/> is set.</summary>
    public static Vector2 Board(Vector2 point, float x0, int shift, bool flip)
        => new Vector2(Along(point.y), shift / Size + (flip ? -1.0f : 1.0f) * Along(point.x - x0));

    /// <summary>Where a row's grain starts: a hash of the row and side picks one of the
    /// texture's rows, so neighbouring rows do not start alike.</summary>
    public static float RowStart(int k, int side)
    {
        // Hashing rather than k mod Rows keeps rows next to each other from starting at steps in
        // order.
        uint mix = Mix(k, side);
        int src = (int)(mix % (uint)Rows);
        // Example: source row 5 starts 5 * 4 / 64 = 0.3125 along the plank.
        return src * RowStep / PlankRepeat;
    }

    private static uint Mix(int k, int side)
    {
        // unchecked multiplies wrap on overflow, which the mixing needs; side + 2 stops sides 0
        // and -1 hashing like row 0.
        int h = (k * unchecked((int)0x9e3779b1)) ^ ((side + 2) * unchecked((int)0x85ebca77));
        h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x2c1b3c6d);
        h = (h ^ (int)((uint)h >> 12)) * unchecked((int)0x297a2d39);
        return (uint)(h ^ (int)((uint)h >> 15));
    }

    /// <summary>A row's position on the plank texture, in pixels: inside rows start at
    /// <see cref="Band"/>, and rows wrap after <see cref="Rows"/>.</summary>
    private static float Top(bool outside, int i)
        => (outside ? 0.0f : Band) + Mathf.Repeat(i, Rows) * RowPx;

    /// <summary>A height on the plank texture in pixels as texture v, counted from the top.</summary>
    private static float V(float row) => 1.0f - row / PlankHeight;
}
