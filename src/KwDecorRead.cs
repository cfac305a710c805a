/*
 * Reads the decoration area in a fixed order of phases, spread over many calls so no one call runs
 * long. Step runs work until a real-time deadline. The ray and wall phases go through the cells in
 * batches of 128, piece gathering goes through a KwDecorKeepClear in steps of 48, and each other
 * phase runs whole in one go. After the mark phase a last pass builds the area's fields and the
 * read is done. Each phase reads what earlier phases wrote into the shared Area.
 */
using UnityEngine;

namespace Broadside;

// Reads the area in phases, a slice of work per step.
public sealed class KwDecorRead
{
    private const int Batch = 128;
    private const int PieceBatch = 48;

    private const int Rays = 0;
    private const int Walls = 1;
    private const int Decks = 2;
    private const int Ground = 3;
    private const int Gather = 4;
    private const int Mark = 5;
    /// <summary>
    /// Phase 6 has no name and falls to the default case in Work, which builds the fields.
    /// </summary>
    private const int Finished = 7;

    private int phase;
    private int next;
    private KwDecorKeepClear gather;

    public KwDecorRead( Vector3 centre, float yaw, float half )
    {
        Area = new KwDecorArea( new KwDecorGrid( centre, yaw, half ) );
        KwDecorSurface.Forget();
    }

    public KwDecorArea Area { get; }
    public KwDecorGrid Grid => Area.Grid;
    public bool Done => phase >= Finished;

    public float Progress
    {
        get
        {
            if( phase < Decks )
            {
                // Only the two cell phases are counted. For example, with 1000 cells, phase Walls
                // and next 500 gives (1000 + 500) / 2000 = 0.75; every later phase reports 1.
                return ( phase * Grid.Cells.Length + next ) / ( 2f * Grid.Cells.Length );
            }

            return 1f;
        }
    }

    public void Step( double until )
    {
        // The deadline is checked only between pieces of work, so a single whole-area phase can
        // run past it.
        while( !Done && Time.realtimeSinceStartupAsDouble < until )
        {
            Work();
        }
    }

    private void Work()
    {
        switch( phase )
        {
            case Rays:
            case Walls:
                Cells();
                // Cells advances the phase itself when it reaches the last cell, so the shared
                // increment below is skipped.
                return;
            case Decks:
                KwDecorDecks.Read( Grid, Area.Entries );
                break;
            case Ground:
                KwDecorGround.Read( Area );
                break;
            case Gather:
                if( !Pieces() )
                {
                    // Returning keeps the phase at Gather until the gatherer reports it has
                    // finished.
                    return;
                }

                break;
            case Mark:
                KwDecorClear.Ways( Area );
                KwDecorClear.Mark( Grid, Area.Kept );
                break;
            default:
                Area.Fields = new KwDecorFields( Area );
                break;
        }

        phase++;
    }

    private void Cells()
    {
        int to = Mathf.Min( next + Batch, Grid.Cells.Length );
        if( phase == Rays )
        {
            KwDecorRays.Read( Grid, next, to );
        }
        else
        {
            KwDecorWalls.Read( Grid, next, to, Area.Walls );
        }

        next = to;
        if( next >= Grid.Cells.Length )
        {
            phase++;
            // Resetting next lets the wall phase start again from cell 0.
            next = 0;
        }
    }

    private bool Pieces()
    {
        if( gather == null )
        {
            gather = new KwDecorKeepClear( Area );
        }

        if( !gather.Step( Area, PieceBatch ) )
        {
            return false;
        }

        // Dropped once finished so the gatherer is not kept any longer.
        gather = null;
        return true;
    }
}
