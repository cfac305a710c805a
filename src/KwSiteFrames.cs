using UnityEngine;

namespace Broadside;

public readonly struct KwSiteFrame
{
    // Cells are cast a tenth of a metre tight, so a rect that only touches a cell's edge leaves it out.
    private const float Inset = 0.1f;

    public KwSiteFrame( KwDecorGrid grid, int cell, int dir, bool mirror )
    {
        Cell = cell;
        Dir = dir;
        Mirror = mirror;
        Vector3 origin = grid.On( cell );
        Vector3 front = grid.Dir( dir );
        // + binds tighter than &, so this is (dir + 3) & 3, one quarter step back wrapped into
        // 0..3. For example, dir 0 gives 3.
        Vector3 right = grid.Dir( dir + 3 & 3 );
        float yaw = grid.YawOf( dir );
        Origin = origin;
        Front = front;
        Right = right;
        Yaw = yaw;
    }

    // The wall cell the pitch swings out from, and which way it points.
    public int Cell { get; }
    public int Dir { get; }

    // A mirrored frame lays the scene out left for right.
    public bool Mirror { get; }
    public Vector3 Origin { get; }
    public Vector3 Front { get; }
    public Vector3 Right { get; }
    public float Yaw { get; }

    // A point in the frame's own axes, taken out to the world.
    public Vector3 World( float x, float z ) => Origin + Right * ( Mirror ? -x : x ) + Front * z;

    // Where a member sits the way it sits, seen from the corner.
    public float YawOf( KwSceneMember member )
    {
        // Mirroring negates a member's yaw. An Ends member gets 180 - yaw instead, so yaw 0
        // becomes 180 and it is turned end for end as well as reflected.
        return Yaw + ( Mirror ? member.Ends ? 180f - member.Yaw : -member.Yaw : member.Yaw );
    }

    // The bounds `rect` occupies standing where this frame stands.
    public KwDecorBox Box( KwRect rect )
    {
        // Mirroring moves the centre but leaves the half sizes as they are.
        return new KwDecorBox( World( ( rect.MinX + rect.MaxX ) / 2f, ( rect.MinZ + rect.MaxZ ) / 2f ), Right,
            ( rect.MaxX - rect.MinX ) / 2f, ( rect.MaxZ - rect.MinZ ) / 2f );
    }

    // The grid cells `rect` covers the way it stands here, cast a little tight.
    public ( int, int, int, int ) Cells( KwDecorGrid grid, KwRect rect )
    {
        // Both corners go through World before min and max are taken, because a mirror or turn can
        // swap which corner is lower.
        Vector2 a = grid.Coords( World( rect.MinX, rect.MinZ ) );
        Vector2 b = grid.Coords( World( rect.MaxX, rect.MaxZ ) );
        // Coordinates 1.95 to 5.05 give floor(2.05) = 2 and ceil(4.95) = 5, so an overhang under a
        // tenth adds no cell. The tuple order is x1, z1, x2, z2.
        int x1 = Mathf.FloorToInt( Mathf.Min( a.x, b.x ) + Inset );
        int x2 = Mathf.CeilToInt( Mathf.Max( a.x, b.x ) - Inset );
        int z1 = Mathf.FloorToInt( Mathf.Min( a.y, b.y ) + Inset );
        int z2 = Mathf.CeilToInt( Mathf.Max( a.y, b.y ) - Inset );
        return ( x1, z1, x2, z2 );
    }
}

public readonly struct KwSceneSite
{
    public KwSceneSite( int cell, int dir, bool mirror, double score )
    {
        Cell = cell;
        Dir = dir;
        Mirror = mirror;
        Score = score;
    }

    public int Cell { get; }
    public int Dir { get; }
    public bool Mirror { get; }
    public double Score { get; }
}
