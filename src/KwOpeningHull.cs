using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>The opening tools told from Unity: the planking itself and Kitbash cabins.</summary>
public static class KwOpeningHull
{
    /// <summary>
    /// Only this one prefab counts as planking; every other tool name is read off a Kitbash prefab
    /// by dropping its "KW_gen_" prefix.
    /// </summary>
    private static readonly string PlankingPrefab = "KW_gen_planking";

    public static string ToolOf(Piece piece)
    {
        // A piece without a valid network view has no saved span to read, so it is no tool at all
        // rather than an error later.
        if (piece == null || piece.m_nview == null || !piece.m_nview.IsValid()) return null;
        var prefab = Utils.GetPrefabName(piece.gameObject);
        if (prefab == PlankingPrefab) return "planking";
        if (!KwHouses.IsPart(prefab)) return null;
        // The prefix length is cut off on trust that every part KwHouses accepts starts with
        // "KW_gen_"; a shorter name would throw here.
        return prefab.Substring("KW_gen_".Length);
    }

    /// <summary>Where on the part a world point lies, in its mesh metres.</summary>
    public static Vector3 Kit(Piece part, Vector3 world) => KwMesh.ToKit(part.transform.InverseTransformPoint(world));

    /// <summary>The same metres, back in the world.</summary>
    public static Vector3 World(Piece part, Vector3 kit) => part.transform.TransformPoint(KwMesh.ToUnity(kit));

    /// <summary>A build-mode click, taken by a part to look at. Refused says why.</summary>
    public static KwOpeningSite Site(Piece piece, Vector3 world, out string why)
    {
        var tool = ToolOf(piece);
        if (tool == null) { why = "Click the hull's planking or a cabin's wall"; return null; }
        var zdo = piece.m_nview.GetZDO();
        // The saved span defaults to empty when unset, and the aim is left to refuse it with its
        // own reason rather than failing here.
        return KwOpeningAim.Pick(tool, zdo.GetString("kw_span", ""), KwBiomeTiers.Of(zdo), Kit(piece, world), out why, piece);
    }

    /// <summary>The same place again, on the named wall at the given U and Z.</summary>
    public static KwOpeningSite Wall(Piece piece, string wall, float u, float z)
    {
        var tool = ToolOf(piece);
        if (tool == null) return null;
        var zdo = piece.m_nview.GetZDO();
        var span = zdo.GetString("kw_span", "");
        var (surface, on) = Surface(tool, span, wall);
        // U and Z are set as given, not checked against the surface, so callers pass values
        // already measured on that wall.
        return surface == null ? null : new KwOpeningSite(tool, span, KwBiomeTiers.Of(zdo), surface, on, piece) { U = u, Z = z };
    }

    private static (KwOpeningSurface, KwCabinWall) Surface(string tool, string saved, string wall)
    {
        if (tool == "planking")
        {
            // Planking has only the two sides "p" and "s"; any other wall name, or a span that
            // will not parse, gives no surface.
            if (!KwSpan.TryParse(saved, out var span) || (wall != "p" && wall != "s")) return (null, null);
            // Port faces +1 and starboard -1, so the same stations serve both sides mirrored
            // across the keel.
            return (new KwPlankSurface(wall, span.Stations(), wall == "p" ? 1f : -1f), null);
        }
        if (!KwCabinSpec.TryParse(saved, out var spec)) return (null, null);
        var flat = KwCabinWalls.Of(spec).Find(w => w.Name == wall);
        if (flat != null) return (new KwWallSurface(flat), flat);
        // A cabin wall not among its flat walls is looked for among the raised surfaces; a raised
        // surface returns no flat wall.
        return (KwOpeningSurfaces.Raised(spec).Find(s => s.Wall == wall), null);
    }

    /// <summary>The contiguous ship when this part is in a dock and belongs to it; else nothing.</summary>
    public static List<Piece> Ship(Piece part)
    {
        var ship = KwBpDock.Find(part.transform.position);
        var tiles = ship != null ? KwBpDock.Ship(ship) : null;
        // A part near a dock but not among that dock's contiguous tiles is treated as not on a
        // ship.
        return tiles != null && tiles.Contains(part) ? tiles : null;
    }

    /// <summary>Where a line is taken over to another part: the same piece of wall, found there in its own metres, or no.</summary>
    public static KwPartMap Map(KwOpeningSite from, Piece to)
    {
        var part = from.Piece;
        var tool = ToolOf(to);
        if (part == null || tool == null) return null;
        return Mapped(from, p => Kit(to, World(part, p)), tool == "planking",
            (wall, u, z) => Wall(to, wall, u, z));
    }

    /// <summary>Where a line, measured along and in metres, stands on a surface it is taken over to: U the same metre past the
    /// same station, Z holding the same direction. What the surface cannot keep level, or is not there at all, is no.
    /// Nothing is read against the surface it came from, so the same test serves a ship's partner and a pair's other half.</summary>
    public static KwPartMap Mapped(KwOpeningSite from, Func<Vector3, Vector3> into, bool planking, Func<string, float, float, KwOpeningSite> wallOf)
    {
        // Three points are taken through the mapping: the origin, one metre along U, and the
        // origin dropped to y zero, to test the mapping keeps U level and Z upright.
        var o = from.Surface.Point(from.U, from.Z, 0f);
        var pt = into(o);
        var pu = into(o + Vector3.right);
        var pz = into(new Vector3(o.x, 0f, o.z));
        var e = pu.x - pt.x;
        // One metre along must stay one metre, within 2 cm, in x only; e is +1 or -1 and carries
        // whether the side runs the same way or reversed.
        if (Mathf.Abs(Mathf.Abs(e) - 1) > .02f || Mathf.Abs(pu.y - pt.y) > .02f || Mathf.Abs(pu.z - pt.z) > .02f) return null;
        // The side's own centre plane must stay within 5 cm of y zero on the other part, else its
        // walls do not line up.
        if (Mathf.Abs(pz.y) > .05f) return null;
        // Which side of the centre line the point falls on picks the wall, port or starboard on
        // planking, "hl" or "hr" on a cabin.
        var wall = planking ? (pt.y >= 0 ? "p" : "s")
                            : (pt.y >= 0 ? "hl" : "hr");
        if (wallOf(wall, pt.x, pt.z) is not { } site) return null;
        // Offset and sign map U across: with e = -1 and o.x = 2 landing at pt.x = 5, the other
        // part's U is 7 - U; Z is a plain shift.
        return new KwPartMap(site, pt.x - e * o.x, e, pt.z - o.z);
    }

    /// <summary>The sides one tool stands on along a ship, counting the part you aimed at. Timber tiles only.</summary>
    public static List<KwPartMap> Line(KwOpeningSite site, List<Piece> ship)
    {
        var line = new List<KwPartMap>();
        // Only planking spreads a line over neighbouring parts; a cabin site comes back with
        // nothing, not even itself.
        if (site.Planking) line.Add(KwPartMap.Same(site)); else return line;    // no cabin shell is a line
        foreach (var part in ship)
        {
            // Parts that cannot be undone are left off the line, so a cut never spreads onto them.
            if (part == site.Piece || ToolOf(part) != "planking" || !KwUndoWork.Removable(part)) continue;
            if (Map(site, part) is { } map) line.Add(map);
        }
        return line;
    }

    /// <summary>The other half of a pair, on the same hull: a window with windows, a door with doors,
    /// hatches with hatches.</summary>
    public static List<KwPartMap> Partners(KwOpeningSite site, List<Piece> ship)
    {
        var partners = new List<KwPartMap>();
        if (!site.Planking && !site.Raised) return partners;
        foreach (var part in ship)
        {
            if (part == site.Piece) continue;
            var tool = ToolOf(part);
            // Partners come only from the other kind, planking with cabin and cabin with planking,
            // never the same kind.
            if (tool == null || (tool == "planking") == site.Planking) continue;
            if (Map(site, part) is not { } map) continue;
            if (map.Site.Planking || map.Site.Raised) partners.Add(map);
        }
        return partners;
    }
}
