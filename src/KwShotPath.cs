using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Flies a shot ahead of time, step by step, to find where it strikes.
/// </summary>
public static class KwShotPath
{
    // The steps covered by one chord cast.
    public const int Span = 5;

    // Every how many steps above the water a point is kept for the arc.
    public const int Every = 2;

    /// <summary>
    /// Shared hit buffer; a cast reaching more than 64 colliders drops the rest.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[64];
    /// <summary>
    /// One scratch ball reused for chord casts; these calls are not safe to overlap.
    /// </summary>
    private static readonly KwBall ahead = new KwBall(Vector3.zero, Vector3.zero, 0f, 0.02f);

    private static readonly string[] Layers =
    {
        "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
        "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle"
    };

    private static int mask;

    /// <summary>
    /// Fly the arm's shot from its muzzle, spread-free, with the carrier's velocity.
    /// </summary>
    public static KwStrike Fly(KwArm arm, KwShot shot, Player captain, List<Vector3> points)
    {
        Rigidbody body = arm.Carrier;
        Vector3 muzzle = arm.Muzzle.position;
        Vector3 velocity = body != null ? body.GetPointVelocity(muzzle) : Vector3.zero;
        // Flown along the bare barrel with no scatter, so the arc shows the centre of the spread.
        KwBall ball = new KwBall(muzzle, arm.Muzzle.forward * shot.Speed + velocity, shot.Gravity,
            Time.fixedDeltaTime);
        KwShotPass pass = new KwShotPass(body, arm.transform, captain);
        return Fly(ball, shot.Life, pass, points);
    }

    /// <summary>
    /// Fly the ball for its life, keeping points along the way; where it ends is the strike.
    /// </summary>
    public static KwStrike Fly(KwBall ball, float life, KwShotPass pass, List<Vector3> points)
    {
        points.Clear();
        points.Add(ball.At);
        Vector3 start = ball.At;
        // Steps at the physics step length: 8 s at 0.02 s gives 400 steps, cast in chords of 5.
        int steps = Mathf.CeilToInt(life / ball.Dt);
        for (int done = 0; done < steps; done += Span)
        {
            KwStrike? strike = Stretch(ball, Mathf.Min(Span, steps - done), pass, points);
            if (strike.HasValue)
            {
                return strike.Value.From(start);
            }
        }

        // A flight that runs out under water lands where it entered the sea; otherwise it ends in
        // the air where it stopped.
        KwStrike end = ball.Under
            ? new KwStrike(ball.Entered, Vector3.up, KwStrikeKind.Sea)
            : new KwStrike(ball.At, Vector3.up, KwStrikeKind.None);
        return end.From(start);
    }

    private static KwStrike? Stretch(KwBall ball, int count, KwShotPass pass, List<Vector3> points)
    {
        // A stretch whose chord hits nothing skips the per-step casts.
        bool clear = !Chord(ball, count, pass);
        for (int i = 0; i < count; i++)
        {
            ball.Step();
            KwStrike? strike = clear ? null : Hit(ball, pass);
            // Hits from the casts take the lead over landing on the water in the same step.
            if (!strike.HasValue && ball.Water() && ball.Done)
            {
                strike = new KwStrike(ball.Entered, Vector3.up, KwStrikeKind.Sea);
            }

            if (strike.HasValue)
            {
                return strike;
            }

            // Under-water steps add no points, so the arc stops at the surface.
            if (!ball.Under && ++ball.Count % Every == 0)
            {
                points.Add(ball.At);
            }
        }

        return null;
    }

    private static KwStrike? Hit(KwBall ball, KwShotPass pass)
    {
        Vector3 step = ball.At - ball.Last;
        // The cast starts half a step back and runs one and a half steps, overlapping the steps on
        // each side so thin colliders are not passed between.
        if (!Ray(ball.Last - step * 0.5f, step, step.magnitude * 1.5f, pass, out KwStrike strike))
        {
            return null;
        }

        return strike;
    }

    private static bool Chord(KwBall ball, int count, KwShotPass pass)
    {
        ahead.Copy(ball);
        Vector3 first = ahead.Fly() - ball.At;
        Vector3 from = ball.At - first * 0.5f;
        // A ball that ends partway through stops the chord where it ended.
        for (int i = 1; i < count && !ahead.Done; i++)
        {
            ahead.Fly();
        }

        Vector3 way = ahead.At - from;
        return Ray(from, way, way.magnitude, pass, out _);
    }

    private static bool Ray(Vector3 from, Vector3 way, float length, KwShotPass pass,
        out KwStrike strike)
    {
        // The mask is built once, on the first cast.
        if (mask == 0)
        {
            mask = LayerMask.GetMask(Layers);
        }

        // A cast of near-zero length is skipped and counts as hitting nothing.
        int count = length > 0.0001f
            ? Physics.RaycastNonAlloc(from, way.normalized, hits, length, mask)
            : 0;
        strike = default;
        float nearest = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            // Hits come back unsorted, so the nearest is kept; the ship's own colliders are
            // dropped by the pass.
            KwStrikeKind kind = hit.distance < nearest ? pass.Kind(hit.collider) : KwStrikeKind.None;
            if (kind != KwStrikeKind.None)
            {
                nearest = hit.distance;
                // A hit at distance 0 began inside the collider and has no usable point, so the
                // cast start stands in.
                strike = new KwStrike(hit.distance == 0f ? from : hit.point, hit.normal, kind);
            }
        }

        return nearest < float.MaxValue;
    }
}

/// <summary>
/// Where a flown shot ends: the point, the surface's normal, what it struck and how far from
/// the muzzle.
/// </summary>
public readonly struct KwStrike
{
    public KwStrike(Vector3 point, Vector3 normal, KwStrikeKind kind, float range = 0f)
    {
        Point = point;
        Normal = normal;
        Kind = kind;
        Range = range;
    }

    public Vector3 Point { get; }

    public Vector3 Normal { get; }

    public KwStrikeKind Kind { get; }

    public float Range { get; }

    /// <summary>
    /// The same strike with its range measured from the muzzle.
    /// </summary>
    public KwStrike From(Vector3 muzzle)
    {
        return new KwStrike(Point, Normal, Kind, Vector3.Distance(muzzle, Point));
    }
}
