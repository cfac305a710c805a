using UnityEngine;

namespace Broadside;

/// <summary>
/// One cannonball's flight through air and water, kept apart from
/// Unity's physics. Once under the water it is slowed by drag and keeps
/// only part of its weight, and it is done when slow and deep enough.
/// </summary>
public sealed class KwBall
{
    public const float Waves = 5f;

    /// <summary>The sea level where it went under.</summary>
    private float top;

    /// <summary>Distance covered since the ball went under.</summary>
    private float path;

    /// <summary>The dragging already paid, since paying the latest of it is enough.</summary>
    private float dragged;

    public KwBall(Vector3 at, Vector3 velocity, float gravity, float dt)
    {
        // Last starts at the muzzle, so the first step's stretch begins there.
        At = Last = at;
        Velocity = velocity;
        Gravity = gravity;
        Dt = dt;
    }

    public Vector3 At { get; private set; }

    /// <summary>Where it was before the last step.</summary>
    public Vector3 Last { get; private set; }

    public Vector3 Velocity { get; private set; }

    public float Gravity { get; private set; }

    public float Dt { get; private set; }

    /// <summary>A frame count kept by the caller.</summary>
    public int Count { get; set; }

    /// <summary>Whether it has been through the sea.</summary>
    public bool Under { get; private set; }

    /// <summary>Where it entered the water.</summary>
    public Vector3 Entered { get; private set; }

    /// <summary>Whether its flight through the water is over.</summary>
    public bool Done { get; private set; }

    /// <summary>The world's water level, or 30 where there is no zone system.</summary>
    public static float Sea => ZoneSystem.instance != null
        ? ZoneSystem.instance.m_waterLevel : 30f;

    /// <summary>Moves it one tick under gravity.</summary>
    public Vector3 Step()
    {
        Last = At;
        // Velocity is updated before position: with gravity 9.81 and Dt 0.02, speed drops 0.196 a
        // tick.
        Velocity += Vector3.down * (Gravity * Dt);
        At += Velocity * Dt;
        return At;
    }

    /// <summary>Takes over the whole flight state of another ball.</summary>
    public void Copy(KwBall other)
    {
        // The private drag state is copied too, so a copied flight keeps its drag accounting.
        At = other.At;
        Last = other.Last;
        Velocity = other.Velocity;
        Gravity = other.Gravity;
        Dt = other.Dt;
        Count = other.Count;
        Under = other.Under;
        Entered = other.Entered;
        Done = other.Done;
        top = other.top;
        path = other.path;
        dragged = other.dragged;
    }

    /// <summary>One tick of flight: a step, then the water.</summary>
    public Vector3 Fly()
    {
        // The water is checked after the step, so Last to At spans a surface crossing.
        Step();
        Water();
        return At;
    }

    /// <summary>
    /// Enters the ball into the sea the frame it crosses, and slows it in
    /// the water from then on. True while it is under.
    /// </summary>
    public bool Water()
    {
        if (Under)
        {
            // Once under, each tick swims the whole last step.
            Swim((Last, At));
            return true;
        }

        // The liquid level is sampled only within 5 units above sea level.
        if (At.y > Sea + Waves)
            return false; // Still well above the sea.

        // The local surface can stand above or below Sea, so it is sampled at the ball.
        float sea = Floating.GetLiquidLevel(At, 1f, LiquidType.All);

        if (At.y >= sea)
            return false;

        // The entry point is interpolated along the last step, so it does
        // not depend on the frame rate.
        float fall = Last.y > At.y ? (Last.y - sea) / (Last.y - At.y) : 0f;

        // Last.y 2, At.y -1 and sea 0 give 2/3 along the step; with no fall, entry is at Last.
        Entered = Vector3.Lerp(Last, At, Mathf.Clamp01(fall));

        Under = true;
        // Depth is measured from the surface where it entered, and path and drag start again from
        // zero.
        top = sea;
        path = 0f;
        dragged = 0f;
        // The first swim covers only the part of the step below the surface.
        Swim((Entered, At));
        return true;
    }

    private void Swim((Vector3 From, Vector3 To) stretch)
    {
        path += Vector3.Distance(stretch.From, stretch.To);

        float extra = path + 0.5f * Velocity.magnitude * Dt;

        // Only the drag beyond what was already paid is applied.
        float kept = Mathf.Max(dragged, extra);
        // The upward term gives back 13% of gravity: with 9.81 and Dt 0.02, +0.026 against −0.196
        // a tick.
        Velocity = Velocity * KwWaterFlight.Kept(dragged, kept)
            + Vector3.up * (Gravity * 0.13f * Dt);
        dragged = kept;

        // Done is judged on speed and depth below the entry surface.
        Done = KwWaterFlight.Done(Velocity.magnitude, top - stretch.To.y);
    }
}
