using System;
using System.Collections.Generic;

namespace Broadside;

public static class KwDecorRuns
{
    // For every cell, the length of the run of equal keys it lies in along `axis`,
    // and its place in that run; runs with a negative key get zero.
    public static void Along( KwDecorGrid grid, int axis, Func<int, int> key, int[] run, int[] pos )
    {
        // Axis 0 walks the first index of Index along each line, and any other axis walks the
        // second.
        for( int line = 0; line < grid.N; line++ )
        {
            Line( grid, axis, line, key, run, pos );
        }
    }

    private static void Line( KwDecorGrid grid, int axis, int line, Func<int, int> key, int[] run, int[] pos )
    {
        int start = 0;
        int n = grid.N;
        // t goes one past the end so the last run is closed.
        for( int t = 1; t <= n; t++ )
        {
            // `key` is called again and again for the same cell, so it must give the same answer
            // each time. Keys 2, 2, -1, 5 give run 2, 2, 0, 1 and pos 0, 1, 0, 0.
            if( t < n && key( Cell( grid, axis, line, t ) ) == key( Cell( grid, axis, line, start ) ) )
            {
                continue;
            }

            bool kept = key( Cell( grid, axis, line, start ) ) >= 0;
            for( int i = start; i < t; i++ )
            {
                int k = Cell( grid, axis, line, i );
                run[k] = kept ? t - start : 0;
                pos[k] = kept ? i - start : 0;
            }

            start = t;
        }
    }

    private static int Cell( KwDecorGrid grid, int axis, int line, int t )
    {
        return axis != 0 ? grid.Index( line, t ) : grid.Index( t, line );
    }

    // Steps from the seeds through the cells `through` lets pass, up to `most` steps;
    // cells never reached stay -1. `toward`, if given, records the way back to a seed.
    public static int[] Spread( KwDecorGrid grid, List<int> seeds, Func<int, bool> through, int most,
                                sbyte[] toward = null )
    {
        int[] steps = new int[grid.Cells.Length];
        for( int k = 0; k < steps.Length; k++ )
        {
            steps[k] = -1;
        }

        Queue<int> queue = new Queue<int>();
        foreach( int seed in seeds )
        {
            // Seeds get step 0 without being tested against `through`.
            steps[seed] = 0;
            queue.Enqueue( seed );
        }

        while( queue.Count > 0 )
        {
            Visit( grid, queue, steps, queue.Dequeue(), through, most, toward );
        }

        return steps;
    }

    private static void Visit( KwDecorGrid grid, Queue<int> queue, int[] steps, int k, Func<int, bool> through,
                               int most, sbyte[] toward )
    {
        // Cells at `most` are reached but not spread from, so no step value exceeds `most`. With
        // most 0, only the seeds are set.
        if( steps[k] >= most )
        {
            return;
        }

        for( int dir = 0; dir < 4; dir++ )
        {
            int next = grid.Next( k, dir );
            if( next >= 0 && steps[next] < 0 && through( next ) )
            {
                steps[next] = steps[k] + 1;
                if( toward != null )
                {
                    // Seed entries in `toward` must be negative beforehand. Every cell then holds
                    // the reversed direction of the first step out of its seed, inherited outward
                    // unchanged.
                    toward[next] = toward[k] >= 0 ? toward[k] : (sbyte)KwDecorGrid.Back( dir );
                }

                queue.Enqueue( next );
            }
        }
    }
}
