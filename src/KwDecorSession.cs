/*
 * Keeps the one decoration session as static state. While unlocked, the wheel sets the area size;
 * Lock snaps a centre, starts a KwDecorRead and clears any layout. Work then advances the read
 * and, once it is done, builds and steps a seeded KwDecorLayout. Version goes up on each change a
 * viewer can see, so callers can compare it to spot changes. Reroll draws a new layout over the
 * same read by changing only the seed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// The one decoration session: the area being read, the layout drawn over it, and
// the size and density the player has dialled in.
public static class KwDecorSession
{
    public const float MinHalf = 3f;
    public const float MaxHalf = 32f;

    private static int roll;
    private static readonly List<KwDecorPlan> none = new List<KwDecorPlan>();

    public static KwDecorRead Read { get; private set; }
    public static KwDecorLayout Layout { get; private set; }
    public static int Version { get; private set; }
    public static float Half { get; private set; } = 12f;
    public static int Density { get; private set; } = 3;

    public static bool Locked => Read != null;
    public static bool Ready => Layout != null && Layout.Done && Layout.Plans.Count > 0;

    public static void Lock( Vector3 centre, float yaw, Vector3 anchor )
    {
        // The read captures Half as it is now; later resizing does nothing to a locked read, since
        // Turn then changes density instead.
        Read = new KwDecorRead( Snap( centre, yaw, anchor ), yaw, Half );
        Layout = null;
        roll = 0;
        Version++;
    }

    // Snaps the centre to a half-metre grid laid from `anchor` along the yaw.
    private static Vector3 Snap( Vector3 centre, float yaw, Vector3 anchor )
    {
        Quaternion turn = Quaternion.Euler( 0f, yaw, 0f );
        Vector3 right = turn * Vector3.right;
        Vector3 forward = turn * Vector3.forward;
        Vector3 offset = centre - anchor;
        // For example, with the anchor at the origin and yaw 0, a centre of (1.3, 5, 2.74) gives
        // across = round(2.6) = 3 and along = round(5.48) = 5, so the centre is snapped to (1.5,
        // 5, 2.5); the height is kept as given.
        float across = Mathf.Round( Vector3.Dot( offset, right ) / 0.5f );
        float along = Mathf.Round( Vector3.Dot( offset, forward ) / 0.5f );
        Vector3 snapped = anchor + ( right * across + forward * along ) * 0.5f;
        return new Vector3( snapped.x, centre.y, snapped.z );
    }

    public static void Cancel()
    {
        Read = null;
        Layout = null;
        Version++;
    }

    public static void Reroll()
    {
        // Rerolling has an effect only after the read has finished.
        if( Read == null || !Read.Done )
        {
            return;
        }

        roll++;
        Layout = null;
        Version++;
    }

    // Before locking the wheel sizes the area; after, it sets the density.
    public static void Turn( int notches )
    {
        if( Locked )
        {
            Denser( notches );
            return;
        }

        Resize( notches );
    }

    private static void Resize( int notches )
    {
        // Steps are whole metres of half-size, held between 3 and 32; Version moves only if the
        // value really changed.
        float half = Mathf.Clamp( Half + notches, MinHalf, MaxHalf );
        if( half != Half )
        {
            Half = half;
            Version++;
        }
    }

    private static void Denser( int notches )
    {
        int density = Mathf.Clamp( Density + notches, 1, 5 );
        if( density != Density )
        {
            Density = density;
            Version++;
        }
    }

    public static void Work( double until )
    {
        if( Read == null )
        {
            return;
        }

        if( !Read.Done )
        {
            Read.Step( until );
            return;
        }

        // A fresh layout is built on the first call after the read finishes, and again after each
        // reroll, since Reroll clears Layout.
        KwDecorLayout layout = Layout;
        if( layout == null )
        {
            layout = new KwDecorLayout( Read.Area, Seed() );
            Layout = layout;
        }

        bool wasDone = layout.Done;
        layout.Step( until );
        // Version goes up once, on the step where the layout finishes.
        if( layout.Done && !wasDone )
        {
            Version++;
        }
    }

    public static List<KwDecorPlan> Shown()
    {
        if( Layout == null || !Layout.Done )
        {
            // Returns the same static empty list each time until a layout has finished.
            return none;
        }

        return Layout.Shown( Density );
    }

    private static int Seed()
    {
        Vector3 centre = Read.Grid.Centre;
        // The centre is taken at half-metre steps and combined with the size and roll, so the same
        // spot, size and roll always give the same seed, and only a reroll changes it.
        return Mathf.RoundToInt( centre.x * 2f ) * 73856093 ^ Mathf.RoundToInt( centre.z * 2f ) * 19349663 ^
               Mathf.RoundToInt( Read.Grid.Half ) * 83492791 ^ roll * 7919;
    }
}
