using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The curving planking a hull's skin is fastened to, read from its stations:
/// each station's half section gives how far out the hull stands at each
/// height, and the planks' normals give the fibre out of it. Between stations
/// both are interpolated along the run.
/// </summary>
public sealed class KwPlankSurface : KwOpeningSurface
{
    private readonly List<Station> stations;
    private readonly float side;

    // The step the rise is walked up the planking in.
    const float RiseStep = .02f;

    public KwPlankSurface(string wall, List<Station> stations, float side) : base(wall)
        => (this.stations, this.side) = (stations, side);

    public override float Thick => 0.08f;

    public override float Proud => 0.025f;

    public override (float First, float Last) Reach
        => (stations[0].X, stations[stations.Count - 1].X);

    public override Vector3 Point(float u, float z, float depth)
    {
        var (i, t) = Between(u);
        float across = Mathf.Lerp(Across(stations[i].Half, z), Across(stations[i + 1].Half, z), t);
        var at = new Vector3(u, side * across, z);
        // A depth of about zero skips working out the fibre.
        if (Mathf.Abs(depth) < 1e-6f)
        {
            return at;
        }
        // The depth runs along the fibre between stations, not along Out.
        return at + Fibre(i, t, z) * depth;
    }

    /// <summary>The fibre's own line at <paramref name="u"/>, <paramref name="z"/> - <see cref="Point"/> standing out of it.</summary>
    public Vector3 Fibre(float u, float z)
    {
        var (i, t) = Between(u);
        return Fibre(i, t, z);
    }

    /// <summary>The fibre between station <paramref name="i"/> and the next, <paramref name="t"/> of the way.</summary>
    Vector3 Fibre(int i, float t, float z)
        => Vector3.Lerp(Way(stations[i], z), Way(stations[i + 1], z), t).normalized;

    /// <summary>A station's plank normal at <paramref name="z"/>, between the two points of its half section around it.</summary>
    Vector3 Way(Station st, float z)
    {
        var half = st.Half;
        int k = 0;
        // Stops at the second-to-last pair, so k + 1 is always a valid index even for z above the
        // section.
        for (; k + 2 < half.Length && z > half[k + 1].y; k++)
        {
        }
        float run = half[k + 1].y - half[k].y;
        float f = run > 1e-5f ? Mathf.Clamp01((z - half[k].y) / run) : 0f;
        return Vector3.Lerp(KwPlanks.Normal(st, k, side), KwPlanks.Normal(st, k + 1, side), f).normalized;
    }

    /// <summary>
    /// The span up the planking at <paramref name="u"/>: the lowest and highest
    /// points of the two stations around it, interpolated between them.
    /// </summary>
    public override (float Low, float High) Range(float u)
    {
        var (i, t) = Between(u);
        var a = stations[i].Half;
        var b = stations[i + 1].Half;
        return (Mathf.Lerp(a[0].y, b[0].y, t), Mathf.Lerp(a[a.Length - 1].y, b[b.Length - 1].y, t));
    }

    /// <summary>
    /// Up the planking by <paramref name="metres"/> measured along it, walked a
    /// step at a time.
    /// </summary>
    public override float Rise(float u, float z, float metres)
    {
        float sign = Mathf.Sign(metres), left = Mathf.Abs(metres);
        var fore = Point(u, z, 0f);
        // A cap of 2000 steps of 0.02 is about 40 m of height; the rest is then added straight.
        for (int guard = 0; guard < 2000 && left > 1e-6f; guard++)
        {
            var newFore = Point(u, z + sign * RiseStep, 0f);
            float run = Vector3.Distance(fore, newFore);
            if (run >= left)
            {
                // The last step is cut to the share of its length that is still left.
                return z + sign * RiseStep * left / run;
            }
            left -= run;
            z += sign * RiseStep;
            fore = newFore;
        }
        return z + sign * left;
    }

    /// <summary>
    /// Up the planking by <paramref name="metres"/> measured along it, each step
    /// kept square to the run where it started, so the rise climbs with the hull.
    /// </summary>
    public override Vector2 Upright(float u, float z, float metres)
    {
        var fore = Point(u, z, 0f);
        var boom = fore;
        // The sling is the run's line where the climb starts; every later step is held square to
        // it.
        var sling = (Point(u + RiseStep, z, 0f) - Point(u - RiseStep, z, 0f)).normalized;
        float sign = Mathf.Sign(metres), left = Mathf.Abs(metres);
        for (int guard = 0; guard < 2000 && left > 1e-6f; guard++)
        {
            float z0 = z + sign * RiseStep;
            float u0 = Plumb(u, z0, boom, sling);
            var newFore = Point(u0, z0, 0f);
            float run = Vector3.Distance(fore, newFore);
            if (run >= left)
            {
                return Vector2.Lerp(new Vector2(u, z), new Vector2(u0, z0), left / run);
            }
            left -= run;
            float pu = u0, pz = z0;
            fore = newFore;
            z = pz;
            u = pu;
        }
        // The u left here is that of the last whole step.
        return new Vector2(u, z + sign * left);
    }

    /// <summary>Where along the surface at <paramref name="z"/> lies square to the sling through the boom - two Newton steps, nothing more.</summary>
    float Plumb(float u, float z, Vector3 boom, Vector3 sling)
    {
        for (int i = 0; i < 2; i++)
        {
            float lift = Vector3.Dot(Point(u, z, 0f) - boom, sling);
            if (Mathf.Abs(lift) < 1e-5f)
            {
                break;
            }
            // The points are 0.02 apart, which is also the value of RiseStep, so this gives the
            // slope per unit of u.
            float slope = Vector3.Dot(Point(u + 0.01f, z, 0f) - Point(u - 0.01f, z, 0f), sling) / RiseStep;
            if (Mathf.Abs(slope) < 1e-4f)
            {
                break;
            }
            u -= lift / slope;
        }
        return u;
    }

    /// <summary>
    /// <paramref name="metres"/> along the planking, stepping station to station
    /// at the hull's own spacing; each step counts at least its run along.
    /// </summary>
    public override float Run(float u, float z, float metres)
    {
        float sign = Mathf.Sign(metres), left = Mathf.Abs(metres);
        // One step for each station plus one is enough to go past the last station; after that the
        // rest is counted as a straight length.
        for (int guard = 0; guard < stations.Count + 1 && left > 1e-6f; guard++)
        {
            float next = Next(u, sign);
            if (float.IsInfinity(next))
            {
                return u + sign * left;
            }
            // Taking at least the plain difference in u means a step never counts as shorter than
            // its run.
            float advance = Mathf.Max(Vector3.Distance(Point(u, z, 0f), Point(next, z, 0f)), Mathf.Abs(next - u));
            if (advance >= left)
            {
                return u + (next - u) * left / advance;
            }
            left -= advance;
            u = next;
        }
        return u + sign * left;
    }

    /// <summary>
    /// The distance along the planking the run between two points takes, station by
    /// station at its real spacing the same way <see cref="Run"/> does.
    /// </summary>
    public override float Metres(float u0, float u1, float z)
    {
        float sign = Mathf.Sign(u1 - u0), sum = 0f;
        for (int guard = 0; guard < stations.Count + 1 && sign * (u1 - u0) > 1e-6f; guard++)
        {
            float next = Next(u0, sign);
            next = sign > 0f ? Mathf.Min(next, u1) : Mathf.Max(next, u1);
            sum += Vector3.Distance(Point(u0, z, 0f), Point(next, z, 0f));
            u0 = next;
        }
        return sign * sum;
    }

    /// <summary>The next station's own position any way <paramref name="way"/> goes, or infinity past the last one.</summary>
    float Next(float u, float way)
    {
        for (int i = way > 0f ? 0 : stations.Count - 1;
             i >= 0 && i < stations.Count;
             i += way > 0f ? 1 : -1)
        {
            // The 1e-5 margin means a u that stands right on a station moves on to the next one.
            if (way * (stations[i].X - u) > 1e-5f)
            {
                return stations[i].X;
            }
        }
        return way * float.PositiveInfinity;
    }

    /// <summary>The two stations <paramref name="u"/> runs between, and where along them.</summary>
    (int Station, float Along) Between(float u)
    {
        var a = 0;
        // Clamped to the last pair, so a u beyond the ends extrapolates nothing; t is clamped to
        // 0..1.
        for (; a + 2 < stations.Count && u > stations[a + 1].X; a++)
        {
        }
        float run = stations[a + 1].X - stations[a].X;
        return (a, run > 1e-5f ? Mathf.Clamp01((u - stations[a].X) / run) : 0f);
    }

    /// <summary>
    /// How far out a half section stands at <paramref name="z"/>, interpolated
    /// between its points and held at its ends.
    /// </summary>
    public static float Across(Vector2[] half, float z)
    {
        if (z <= half[0].y) return half[0].x;
        for (int i = 1; i < half.Length; i++)
        {
            if (z <= half[i].y)
            {
                float run = half[i].y - half[i - 1].y;
                // A flat rise in the section gives its upper point rather than dividing by
                // nothing.
                return run <= 1e-5f ? half[i].x
                    : Mathf.Lerp(half[i - 1].x, half[i].x, (z - half[i - 1].y) / run);
            }
        }
        return half[half.Length - 1].x;
    }
}
