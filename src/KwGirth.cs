using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>A hull measured around its sections: each station's girth from keel to sheer, split
/// into plank lines, and how far each line runs along the hull from station to station.</summary>
public sealed class KwGirth
{
    // the angles between which a step turns from counting its length to counting its rise
    private const float Bottom = 35f, Side = 55f;

    /// <summary>
    /// The station list is kept by reference, so it must not be changed after construction.
    /// </summary>
    private readonly List<Station> stations;
    /// <summary>
    /// Each array has one entry per half-breadth point; the keel value can be negative where the
    /// keel lies under the level.
    /// </summary>
    private readonly float[][] round;        // raw arc per station into measure: 0 keel, last sheer
    private readonly float[][] along;
    private readonly Vector3[][] middles, ways;
    /// <summary>
    /// Flags for whether the first and last stations stand on ribs; both must be set for the
    /// lengths to be fitted.
    /// </summary>
    private readonly bool ribStart, ribEnd;

    public KwGirth(List<Station> stations, float level = 0f, bool ribStart = false, bool ribEnd = false)
    {
        this.stations = stations;
        (this.ribStart, this.ribEnd) = (ribStart, ribEnd);
        round = stations.ConvertAll(s => Measure(s.Half, level)).ToArray();
        Lowest = int.MaxValue; Highest = int.MinValue;
        foreach (var m in round)
        {
            // Plank lines are half a metre; the .0001 keeps float error from tipping a boundary
            // value down a line.
            Lowest = Mathf.Min(Lowest, Mathf.FloorToInt(m[0] / .5f + .0001f));
            // The last line whose bottom lies below the sheer: a sheer of 2.0 gives ceil(4 -
            // .0001) - 1 = 3.
            Highest = Mathf.Max(Highest, Mathf.CeilToInt(m[m.Length - 1] / .5f - .0001f) - 1);
        }
        // For example a keel at 1.1 and a sheer at 1.3 give Lowest 2 and Highest 2.
        Highest = Mathf.Max(Highest, Lowest);     // a hull shorter than one plank keeps one running line
        middles = new Vector3[stations.Count][];
        for (var s = 0; s < stations.Count; s++) middles[s] = Middles(s);
        along = Lengths();
        ways = Ways();
    }

    /// <summary>The girth of a built part, its openings carried along for the hole cutter.</summary>
    public static KwGirth Of(KwDef def) => new(def.Stations, def.Level, def.RibStart, def.RibEnd) { Holes = KwOpeningSkin.Holes(def.Openings) };

    /// <summary>The openings on the starboard and the port side.</summary>
    public (List<KwOpening> starboard, List<KwOpening> port) Holes { get; set; }

    /// <summary>
    /// A positive side is starboard; zero and below read as port.
    /// </summary>
    public List<KwOpening> HolesOn(float side) => side > 0 ? Holes.starboard : Holes.port;

    /// <summary>The run of plank lines, in half-metre steps, that covers every station from keel
    /// to sheer.</summary>
    public int Lowest { get; }
    public int Highest { get; }

    public Station Station(int s) => stations[s];

    /// <summary>
    /// The array itself is returned, so a caller that writes to it changes the girth.
    /// </summary>
    public float[] Of(int s) => round[s];

    public float Keel(int s) => round[s][0];
    public float Sheer(int s) => round[s][round[s].Length - 1];

    /// <summary>Where plank line k stands along the hull at station s.</summary>
    public float Along(int s, int k) => along[s][k - Lowest];

    /// <summary>The same, moved by how far p lies along the line from the station's crossing;
    /// at an end that stands on a rib the station's own value stands.</summary>
    public float Along(int s, int k, Vector3 p) =>
        along[s][k - Lowest] + (OnRib(s) ? 0f : Vector3.Dot(p - middles[s][k - Lowest], ways[s][k - Lowest]));

    /// <summary>Whether station s is an end that stands on a rib.</summary>
    private bool OnRib(int s) => (s == 0 && ribStart) || (s == stations.Count - 1 && ribEnd);

    /// <summary>The girth at each point of a half-breadth, measured down from the sheer, which
    /// stands at its height above the level.</summary>
    public static float[] Measure(Vector2[] half, float level)
    {
        var girth = new float[half.Length];
        girth[half.Length - 1] = half[half.Length - 1].y - level;
        // Walked down from the sheer, so the values fall toward the keel and the array rises with
        // its index, which Segment relies on.
        for (var i = half.Length - 1; i > 0; i--) girth[i - 1] = girth[i] - Step(half[i] - half[i - 1]);
        return girth;
    }

    /// <summary>One step along the half: only its rise where it climbs steeply, its full length
    /// where it runs flat, blended between the two angles.</summary>
    private static float Step(Vector2 d)
    {
        var up = Mathf.Abs(d.y);
        var far = d.magnitude;
        // Below 35 degrees the full length counts, above 55 only the rise: a 1 by 1 step at 45
        // degrees counts halfway, .5 + .5 times 1.414, about 1.21.
        var steep = KwJoints.Smoothstep(Mathf.Clamp01((Mathf.Atan2(up, Mathf.Abs(d.x)) * Mathf.Rad2Deg - Bottom) / (Side - Bottom)));
        return steep * up + (1 - steep) * far;
    }

    /// <summary>The point a distance down the half.</summary>
    public static Vector2 At(Vector2[] half, float[] measure, float g)
    {
        var i = Segment(measure, g);
        var run = measure[i + 1] - measure[i];
        // A segment of zero length returns its start point rather than divide by zero.
        return run >= 1e-6f ? Vector2.Lerp(half[i], half[i + 1], Mathf.Clamp01((g - measure[i]) / run)) : half[i];
    }

    /// <summary>The segment a distance down the half stands in; the last one takes anything past it.</summary>
    public static int Segment(float[] measure, float g)
    {
        var i = 0;
        while (i + 2 < measure.Length && g > measure[i + 1]) i++;
        return i;
    }

    /// <summary>For each station, the distance along the hull it stands at on each plank line: the sum
    /// of the line's straight distances between the stations before it. Where both ends stand on
    /// ribs, each line is fitted back to the span its stations stand.</summary>
    private float[][] Lengths()
    {
        var count = Highest - Lowest + 1;
        var lengths = new float[stations.Count][];
        lengths[0] = new float[count];
        for (var s = 1; s < stations.Count; s++)
        {
            lengths[s] = new float[count];
            // Straight chords between crossings, so the result is a little short of the curved
            // run.
            for (var k = 0; k < count; k++) lengths[s][k] = lengths[s - 1][k] + Vector3.Distance(middles[s - 1][k], middles[s][k]);
        }
        if (ribStart && ribEnd) Fit(lengths);
        return lengths;
    }

    /// <summary>Back to the span the morphed run covers, the stations a span's worth apart.</summary>
    private void Fit(float[][] lengths)
    {
        var last = stations.Count - 1;
        // For example, stations at 0 and 4 asking 4 m, and a line that measured 5 m, give every
        // station on that line a factor of .8.
        var ask = stations[last].X - stations[0].X;
        for (var k = 0; k < lengths[last].Length; k++)
        {
            var end = lengths[last][k];
            // A line of almost no length keeps its values rather than be divided by zero.
            var fit = end > 1e-4f ? ask / end : 1f;
            for (var s = 1; s <= last; s++) lengths[s][k] *= fit;
        }
    }

    private Vector3[][] Ways()
    {
        var ways = new Vector3[stations.Count][];
        for (var s = 0; s < stations.Count; s++)
        {
            // The ends use a one-sided difference, the middle stations a central one across both
            // neighbours.
            var before = Mathf.Max(s - 1, 0);
            var after = Mathf.Min(s + 1, stations.Count - 1);
            ways[s] = new Vector3[Highest - Lowest + 1];
            for (var k = 0; k < ways[s].Length; k++)
            {
                var delta = middles[after][k] - middles[before][k];
                ways[s][k] = delta.sqrMagnitude > 1e-10f ? delta.normalized : Vector3.right;   // no run to read: along the hull
            }
        }
        return ways;
    }

    /// <summary>Where each plank line crosses the station: halfway between its own levels, both
    /// clamped between the keel and the sheer.</summary>
    private Vector3[] Middles(int s)
    {
        var middles = new Vector3[Highest - Lowest + 1];
        var keel = Keel(s); var sheer = Sheer(s);
        var plank = .5f;
        for (var k = 0; k < middles.Length; k++)
        {
            var level = Lowest + k;
            // Lines beyond this station's keel or sheer collapse to that edge, so a short station
            // repeats crossings at its ends.
            var low = Mathf.Clamp(level * plank, keel, sheer);
            var high = Mathf.Clamp((level + 1) * plank, keel, sheer);
            var half = At(stations[s].Half, round[s], (low + high) / 2);
            // The half-breadth's x becomes the world y and its y the world z, with X along the
            // hull.
            middles[k] = new Vector3(stations[s].X, half.x, half.y);
        }
        return middles;
    }
}
