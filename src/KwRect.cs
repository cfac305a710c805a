/*
 * An immutable axis-aligned rectangle in x and z, with helpers that grow it, join it with another
 * and build a turned footprint.
 */
using UnityEngine;

namespace Broadside;

public readonly struct KwRect
{
    public KwRect( float minX, float minZ, float maxX, float maxZ )
    {
        MinX = minX;
        MinZ = minZ;
        MaxX = maxX;
        MaxZ = maxZ;
    }

    public float MinX { get; }
    public float MinZ { get; }
    public float MaxX { get; }
    public float MaxZ { get; }

    public KwRect Grow( float by )
    {
        // A negative amount shrinks the rectangle by that much on every side.
        return new KwRect( MinX - by, MinZ - by, MaxX + by, MaxZ + by );
    }

    public KwRect Join( KwRect other )
    {
        // The smallest rectangle that holds both.
        return new KwRect( Mathf.Min( MinX, other.MinX ), Mathf.Min( MinZ, other.MinZ ),
            Mathf.Max( MaxX, other.MaxX ), Mathf.Max( MaxZ, other.MaxZ ) );
    }

    // A footprint centred on (x, z); a quarter turn swaps width and depth.
    public static KwRect About( float x, float z, float width, float depth, float yaw )
    {
        float halfX;
        float halfZ;
        // Yaw is taken to the nearest quarter turn. For example, yaw 90 or -90 gives an odd count,
        // so a 2 by 4 footprint at (0, 0) spans x from -2 to 2 and z from -1 to 1.
        if( Mathf.RoundToInt( yaw / 90f ) % 2 == 0 )
        {
            halfX = width / 2f;
            halfZ = depth / 2f;
        }
        else
        {
            halfX = depth / 2f;
            halfZ = width / 2f;
        }

        return new KwRect( x - halfX, z - halfZ, x + halfX, z + halfZ );
    }
}
