using System;

namespace BuildCamera;

/// <summary>
/// One trip out: where the camera may go, how it travels, what stops it and what it reaches with.
/// </summary>
internal sealed class CameraFlight
{
    /// <summary>
    /// A new trip, with where it may go and the rest of its rules where the game's would be
    /// </summary>
    public CameraFlight(ICameraBounds bounds)
    {
        // Only Bounds is fixed here and cannot be replaced. The rest keep their defaults until
        // set: 10 m/s, 30 m/s with the run key, 50 m reach, collision, staying above water, and
        // both Escape and a hit ending the trip. WheelMoves, FliesWhile, Stays and Ended start
        // null. CameraTrip skips a null Stays or Ended, but a null Bounds throws once Begin clamps
        // the start.
        Bounds = bounds;
    }

    /// <summary>
    /// The way speed changes while the wheel is turned, with the key held
    /// </summary>
    public Func<Player, bool> WheelMoves { get; set; }

    /// <summary>
    /// Whether the player may fly with the camera where it is.
    /// </summary>
    public Func<Player, bool> FliesWhile { get; set; }

    /// <summary>How fast it flies, in metres a second</summary>
    public float Speed { get; set; } = 10f;

    /// <summary>What holding a second key makes it go at, as many times over</summary>
    public float RunMultiplier { get; set; } = 3f;

    /// <summary>How much one notch of the wheel changes the speed by, in metres a second</summary>
    public float WheelSpeed { get; set; } = 10f;

    /// <summary>
    /// Whether no height above the ground is a place to stop.
    /// </summary>
    public bool AboveGround { get; set; }

    /// <summary>Where the camera may be, measured from where it started</summary>
    public ICameraBounds Bounds { get; }

    /// <summary>
    /// Whether the camera stops at what it runs into, so nothing is seen through.
    /// </summary>
    public bool Collide { get; set; } = true;

    /// <summary>Whether no height below the surface of the water is a place to stop</summary>
    public bool AboveWater { get; set; } = true;

    /// <summary>Whether Escape brings the camera back</summary>
    public bool EscapeLeaves { get; set; } = true;

    /// <summary>Whether taking a hit puts the camera back</summary>
    public bool LeaveWhenHurt { get; set; } = true;

    /// <summary>How far out from the camera the player may reach at most, in metres</summary>
    public Func<Player, float> Reach { get; set; } = _ => 50f;

    /// <summary>
    /// Whether they may stay out, checked after the ones above, the way the host's rule is set up
    /// </summary>
    public Func<Player, bool> Stays { get; set; }

    /// <summary>
    /// What to do once the camera is back, for whatever asked for the trip.
    /// </summary>
    public Action<CameraEnd> Ended { get; set; }
}
