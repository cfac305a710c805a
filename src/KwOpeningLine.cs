using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>One opening on one side of a hull, the coordinates it is shown and spaced in, and where it is left off.</summary>
public sealed class KwLineOpening
{
    public KwLineOpening(KwPartMap map, KwOpening opening)
    {
        Map = map;
        Opening = opening;
        // U and sill are brought back into the aimed part's measure, so openings from every part
        // sort and space on one scale.
        U = map.Back(opening.U);
        Sill = opening.Sill - map.Dz;
    }

    public KwPartMap Map { get; }
    public KwOpening Opening { get; }
    public float U { get; }
    public float Sill { get; }
}

/// <summary>One of many parts' sides read as the one line they are, so one opening is shown and spaced along it.</summary>
public sealed class KwOpeningLine
{
    /// <summary>
    /// One shared key puts all rib-ended planking into a single section, however many parts it
    /// covers.
    /// </summary>
    private static readonly object Middle = new();

    public KwOpeningLine(List<KwPartMap> maps, bool doorways)
    {
        Maps = maps;
        foreach (var site in maps)
            foreach (var o in site.Site.Openings)
                if (o.Wall == site.Site.Wall && o.IsDoorway == doorways && KwOpeningSurfaces.Fits(site.Site.Surface, o))
                    Openings.Add(new KwLineOpening(site, o));
        // Sorted along the line by U, so neighbours on the line are neighbours in the list.
        Openings.Sort((a, b) => a.U.CompareTo(b.U));
    }

    /// <summary>One with some of its maps taken off, the openings of what is left.</summary>
    private KwOpeningLine(List<KwPartMap> maps, List<KwLineOpening> openings)
    {
        Maps = maps;
        Openings.AddRange(openings);
    }

    public List<KwPartMap> Maps { get; }
    public List<KwLineOpening> Openings { get; } = new();

    /// <summary>Which section of the line a part stands on: rib-ended planking all in one, else the part's own, else
    /// the part alone.</summary>
    public static object Section(KwPartMap map) => map.Site.Planking && map.Site.Span is { RibEnded: true } ? Middle : map.Site.Of ?? (object)map;

    /// <summary>The one the side being aimed at stands on, the scope every gesture works within.</summary>
    public object Aimed => Section(Maps[0]);

    /// <summary>Only the openings and the parts one line's scope covers, standing on those parts alone.</summary>
    public KwOpeningLine Within(object section) => new(
        Maps.FindAll(m => Equals(Section(m), section)),
        Openings.FindAll(o => Equals(Section(o.Map), section)));

    /// <summary>Where every part, measured its own way, can carry the middle of an opening over the whole of this line.</summary>
    public (float Low, float High) Reach
    {
        get
        {
            // With no maps the reach comes back inverted, MaxValue to MinValue, which holds
            // nothing.
            var low = float.MaxValue;
            var high = float.MinValue;
            foreach (var map in Maps)
            {
                var (a, b) = map.Site.Surface.Reach;
                // A reversed map turns a reach end round, so both ends are taken by min and max.
                var x = map.Back(a);
                var y = map.Back(b);
                low = Mathf.Min(low, Mathf.Min(x, y));
                high = Mathf.Max(high, Mathf.Max(x, y));
            }
            return (low, high);
        }
    }

    public KwLineOpening Nearest(float u)
    {
        KwLineOpening best = null;
        foreach (var lo in Openings)
            if (best == null || Mathf.Abs(lo.U - u) < Mathf.Abs(best.U - u)) best = lo;
        return best;
    }

    /// <summary>The part on the line the opening stands on where it may come to rest there, or none.</summary>
    public KwPartMap Holding(float u, float half, float wide, float z0, float z1)
    {
        foreach (var map in Maps)
        {
            var (from, to) = map.Site.Allowed(half, wide, map.Z(z0), map.Z(z1), true);
            var c = map.U(u);
            // A millimetre of slack keeps a spot exactly on an allowed edge from being lost to
            // rounding.
            if (c >= from - .001f && c <= to + .001f) return map;
        }
        return null;
    }

    /// <summary>Where the opening may come to rest nearest where it is asked for, within lo..hi, over every part's
    /// allowed range, or none.</summary>
    public float? Held(float u, float half, float wide, float z0, float z1, float lo, float hi)
    {
        float? best = null;
        foreach (var map in Maps)
        {
            var (from, to) = map.Site.Allowed(half, wide, map.Z(z0), map.Z(z1), true);
            var a = Mathf.Max(Mathf.Min(map.Back(from), map.Back(to)), lo);
            var b = Mathf.Min(Mathf.Max(map.Back(from), map.Back(to)), hi);
            // A part whose allowed range is empty, or which lies wholly outside lo..hi, cannot
            // hold it.
            if (from > to || a > b) continue;
            var r = Mathf.Clamp(u, a, b);
            if (best == null || Mathf.Abs(r - u) < Mathf.Abs(best.Value - u)) best = r;
        }
        return best;
    }

    /// <summary>The part on the line an opening would stand on at its position: the one whose reach holds it, or the first.</summary>
    public KwPartMap Reaching(float u)
    {
        foreach (var map in Maps)
        {
            var (from, to) = map.Site.Surface.Reach;
            var c = map.U(u);
            if (c >= from && c <= to) return map;
        }
        // When no part reaches the spot the aimed part, first in the list, stands in; Maps must
        // not be empty.
        return Maps[0];
    }
}
