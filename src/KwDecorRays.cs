/*
 * Casts one downward ray per grid cell, for a range of cells at a time, and fills that cell's
 * height, slope, kind, floor piece and marks from the hits. ReadCell casts into a shared static
 * buffer, sorts the hits top to bottom, and Level picks one of them. Classify then sorts the
 * picked hit into terrain (Heightmap), a floor piece (Deck) or blocked, and Under may turn a
 * blocked cell into a covered floor. Level, Classify, Terrain, Deck and Under all read the buffer
 * left by the latest cast, so they must finish before the next cell is cast.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// Casts one ray down through each cell and reads what it stands on.
public static class KwDecorRays
{
    private const float Above = 4f;
    private const float Below = 8f;
    private const float AboveShare = 0.35f;
    private const float BelowShare = 0.5f;
    private const float Headroom = 2f;
    private const float CoverDrop = 2.5f;
    private const float Wet = 0.05f;
    private const float Sunk = 1.5f;
    private const float SunkCost = 3f;

    /// <summary>
    /// Shared by every cell; RaycastNonAlloc reports at most its 32 slots, so any hits past that
    /// are not seen.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[32];

    public static void Read( KwDecorGrid grid, int from, int to )
    {
        for( int k = from; k < to; k++ )
        {
            ReadCell( grid, k );
        }
    }

    private static void ReadCell( KwDecorGrid grid, int k )
    {
        // The ray's reach grows with the area. For example, Half 20 gives above = max(4, 7) = 7
        // and below = max(8, 10) = 10, so the ray is 17 long; Half 12 keeps the floors of 4 and 8.
        float above = Mathf.Max( Above, grid.Half * AboveShare );
        float below = Mathf.Max( Below, grid.Half * BelowShare );
        int count = Physics.RaycastNonAlloc( grid.At( k ) + Vector3.up * above, Vector3.down, hits, above + below,
            KwDecorSurface.RayMask, QueryTriggerInteraction.Ignore );
        // With no hit the cell is left exactly as it was.
        if( count == 0 )
        {
            return;
        }

        // RaycastNonAlloc returns hits in no set order, and the ray points down, so sorting by
        // distance puts them highest first, which Level and Under rely on.
        System.Array.Sort( hits, 0, count, Nearer.Instance );
        Classify( ref grid.Cells[k], Level( count, grid.Centre.y ), count );
    }

    // The hit nearest the grid's own height, skipping any with too little headroom
    // under the one above and charging those sunk well below.
    private static int Level( int count, float aim )
    {
        int best = 0;
        float bestCost = float.MaxValue;
        for( int i = 0; i < count; i++ )
        {
            // Hit 0 is never skipped, so the result is always a real hit.
            if( i > 0 && hits[i - 1].point.y - hits[i].point.y < Headroom )
            {
                continue;
            }

            float y = hits[i].point.y;
            // For example, with aim 10 and hits at 12 and 8.2 (gap 3.8, so both count), hit 0
            // costs 2 and hit 1 costs 1.8 + 3 = 4.8, so the higher one wins; on equal cost the
            // strict test keeps the higher hit.
            float cost = Mathf.Abs( y - aim ) + ( y < aim - Sunk ? SunkCost : 0f );
            if( cost < bestCost )
            {
                bestCost = cost;
                best = i;
            }
        }

        return best;
    }

    private static void Classify( ref KwCell cell, int pick, int count )
    {
        RaycastHit hit = hits[pick];
        cell.Y = hit.point.y;
        // Normal's y component: 1 on a flat surface, falling towards 0 as it steepens.
        cell.Up = hit.normal.y;
        Heightmap ground = hit.collider.GetComponent<Heightmap>();
        if( ground != null )
        {
            Terrain( ref cell, ground, hit.point );
            return;
        }

        Piece piece = hit.collider.GetComponentInParent<Piece>();
        // A piece counts only if KwDecorSurface.Floor accepts this hit; any other collider leaves
        // the cell blocked.
        if( piece != null && KwDecorSurface.Floor( piece, hit ) )
        {
            Deck( ref cell, piece, hit.point );
            return;
        }

        cell.Kind = KwCellKind.Blocked;
        Under( ref cell, pick, count );
    }

    private static void Terrain( ref KwCell cell, Heightmap ground, Vector3 at )
    {
        cell.Depth = KwDecorSurface.Depth( at );
        cell.Kind = cell.Depth > Wet ? KwCellKind.Water : KwCellKind.Ground;
        // Only dry ground gets the Paint mark; water cells never do.
        if( cell.Kind == KwCellKind.Ground && KwDecorSurface.Painted( ground, at ) )
        {
            cell.Marks |= KwCellMark.Paint;
        }
    }

    private static void Deck( ref KwCell cell, Piece piece, Vector3 at )
    {
        cell.Depth = KwDecorSurface.Depth( at );
        // A deck lying deeper than Wet under the surface is treated as blocked rather than as
        // water.
        cell.Kind = cell.Depth > Wet ? KwCellKind.Blocked : KwCellKind.Deck;
        cell.Floor = piece;
        if( KwDecorSurface.Wood( piece ) )
        {
            cell.Marks |= KwCellMark.Wood;
        }
    }

    // A blocked cell with a floor close below it is a covered floor.
    private static void Under( ref KwCell cell, int pick, int count )
    {
        // Only the very next hit below the pick is looked at; if the pick was the lowest hit,
        // nothing changes.
        if( pick + 1 >= count )
        {
            return;
        }

        RaycastHit hit = hits[pick + 1];
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if( cell.Y - hit.point.y > CoverDrop || piece == null || !KwDecorSurface.Floor( piece, hit ) )
        {
            return;
        }

        // The cell keeps its Blocked kind but takes the lower floor's height and piece, so later
        // code sees a floor under cover.
        cell.Marks |= KwCellMark.Cover;
        cell.Y = hit.point.y;
        cell.Floor = piece;
    }

    private sealed class Nearer : IComparer<RaycastHit>
    {
        public static readonly Nearer Instance = new Nearer();

        public int Compare( RaycastHit a, RaycastHit b )
        {
            return a.distance.CompareTo( b.distance );
        }
    }
}
