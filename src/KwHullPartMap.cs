using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>One reach on a hull's skin: <see cref="Part"/> names the piece it was sampled on, <see cref="At"/> and
/// <see cref="Normal"/> are its place and outward way, and <see cref="Face"/> is the surface it was sampled from,
/// null for the deck, the transoms and roofs. <see cref="Position"/> and <see cref="Rotation"/> are the piece's pose.</summary>
public readonly struct KwHullPoint
{
    public KwHullPoint(int part, Vector3 at, Vector3 normal, KwOpeningSurface face,
        Vector3 position, Quaternion rotation)
    {
        Part = part; At = at; Normal = normal; Face = face; Position = position; Rotation = rotation;
    }

    public int Part { get; }
    public Vector3 At { get; }
    public Vector3 Normal { get; }
    public KwOpeningSurface Face { get; }
    public Vector3 Position { get; }
    public Quaternion Rotation { get; }
}

/// <summary>Every reach a strike can name on a hull: each point's place the skin passes through and the outward way
/// through it. Built from the same <see cref="KwMesh"/> frames the planks are made in, planking, transoms, deck and
/// cabins, each point placed through its own piece's pose.</summary>
public sealed class KwHullPartMap
{
    /// <summary>Metres between sampled reaches along the skin.</summary>
    private const float Step = 0.4f;

    /// <summary>How far a hole may slip off the nearest reach along its skin.</summary>
    private const float Slide = 0.3f;

    /// <summary>How far a strike may be from any reach it could name and still be the hull's.</summary>
    private const float Far = 1.2f;

    /// <summary>How much a reach facing away from the strike's way weighs against its distance.</summary>
    private const float Facing = 0.6f;

    /// <summary>Above this upward share of its normal a plank reach is not moved onto its skin.</summary>
    private const float Upright = 0.7f;

    /// <summary>How far a reach may be moved onto its plank's skin and still be taken.</summary>
    private const float Moved = 0.6f;

    /// <summary>How well a reach must face the strike's way for the first, stricter lookup of <see cref="Struck"/>.</summary>
    private const float Turned = 0.7f;

    /// <summary>The nearest reach to a strike, whatever way it faces.</summary>
    public bool Nearest(Vector3 local, Vector3 way, out int part, out Vector3 place, out Vector3 normal)
        => Nearest(local, way, 0f, out part, out place, out normal);

    /// <summary>Where a hole is cut: a reach facing the strike's way first, any reach in reach otherwise.</summary>
    public bool Struck(Vector3 local, Vector3 face, out int part, out Vector3 place, out Vector3 normal)
        => Nearest(local, face, Turned, out part, out place, out normal)
            || Nearest(local, face, 0f, out part, out place, out normal);

    /// <summary>The shared body of the strike lookups: a hole slides only over the reach's own skin band.</summary>
    private bool Nearest(Vector3 local, Vector3 way, float least, out int part, out Vector3 place, out Vector3 normal)
    {
        part = -1;
        place = local;
        normal = Vector3.up;
        // A near-zero way becomes zero, so every facing scores zero and only distance picks the
        // reach.
        int index = Best(local, way.sqrMagnitude > 1e-6f ? way.normalized : Vector3.zero, least);
        if (index < 0)
            return false;
        KwHullPoint point = points[index];
        part = point.Part;
        if (Onto(point, local, out place, out normal))
            return true;
        normal = point.Normal;
        Vector3 off = local - point.At;
        float slip = Mathf.Min(off.magnitude, Slide);
        place = point.At + Vector3.ClampMagnitude(off - normal * Vector3.Dot(off, normal), slip);
        return true;
    }

    /// <summary>Names the nearest reach to a strike, a face weighted by how its normal tends with the way it was met.</summary>
    private int Best(Vector3 local, Vector3 way, float least)
    {
        int best = -1;
        float score = float.MaxValue;
        for (int i = 0; i < points.Count; i++)
        {
            float distance = (points[i].At - local).sqrMagnitude;
            float facing = Mathf.Abs(Vector3.Dot(points[i].Normal, way));
            // Reaches beyond Far are never named; with none in range the lookup fails and no hole
            // is cut.
            if (distance < Far * Far && facing >= least)
            {
                // Distance plus a facing penalty: a reach 0.5 m off and side-on scores 0.5 + 0.6 =
                // 1.1, against 0.8 for one 0.8 m off and facing.
                float measured = Mathf.Sqrt(distance) + Facing * (1f - facing);
                if (measured < score)
                    (best, score) = (i, measured);
            }
        }
        return best;
    }

    /// <summary>Moves a plank reach onto its plank's own skin where the strike meets it: its place is the skin's point
    /// there and its normal the skin's outward way, taken only if that point stays near the reach.</summary>
    private static bool Onto(KwHullPoint point, Vector3 local, out Vector3 place, out Vector3 normal)
    {
        place = local;
        normal = point.Normal;
        // Only side planking is moved; near-flat reaches keep their sampled point.
        if (point.Face is not KwPlankSurface face || Mathf.Abs(point.Normal.y) > Upright)
            return false;
        // The conjugate undoes the piece's unit rotation, taking the strike into the plank's kit
        // frame.
        Vector3 kit = KwMesh.ToKit(new Quaternion(-point.Rotation.x, -point.Rotation.y, -point.Rotation.z,
            point.Rotation.w) * (local - point.Position));
        (float fore, float aft) = face.Reach;
        // A centimetre inside the reach's ends, where the band is still defined.
        float x = Mathf.Clamp(kit.x, fore + 0.01f, aft - 0.01f);
        (float bottom, float top) = face.Range(x);
        float z = Mathf.Clamp(kit.z, bottom, top);
        Vector3 outward = face.Out(x, z);
        if (outward.sqrMagnitude < 0.5f)
            return false;
        place = point.Position + point.Rotation * KwMesh.ToUnity(face.Point(x, z, 0f));
        normal = (point.Rotation * KwMesh.ToUnity(outward)).normalized;
        // A skin point further than Moved from the reach is refused, so the hole falls back to
        // sliding on the reach.
        return (place - point.At).magnitude <= Moved;
    }

    /// <summary>One row of points per station across the planking and, where both ends keep their width, up the
    /// stations between at the spacing.</summary>
    private void Planking(int index, KwBpPiece piece, List<Station> stations)
    {
        var faces = new KwPlankSurface[] { new("s", stations, -1f), new("p", stations, 1f) };
        for (int i = 0; i < stations.Count; i++)
        {
            Station station = stations[i];
            Outline(index, piece, station.X, station.Half, faces);
            if (i + 1 < stations.Count)
            {
                Station next = stations[i + 1];
                // Stations with outlines of differing point counts cannot be blended, so only
                // their own rows are sampled.
                if (next.Half.Length != station.Half.Length)
                    continue;
                float span = Mathf.Abs(next.X - station.X);
                int between = Mathf.CeilToInt(span / Step);
                for (int n = 1; n < between; n++)
                    Outline(index, piece, Mathf.Lerp(station.X, next.X, (float)n / between),
                        Mix(station.Half, next.Half, (float)n / between), faces);
            }
        }
    }

    private void Outline(int index, KwBpPiece piece, float x, Vector2[] half, KwPlankSurface[] faces)
    {
        for (int j = 0; j + 1 < half.Length; j++)
        {
            Vector2 at = half[j];
            Vector2 chord = half[j + 1] - at;
            if (chord.sqrMagnitude < 1e-6f)
                continue;
            // The chord turned a quarter, the outward way of that stretch of the half outline.
            Vector2 across = new Vector2(chord.y, -chord.x).normalized;
            int parts = Mathf.Max(1, Mathf.CeilToInt(chord.magnitude / Step));
            for (int k = 0; k <= parts; k++)
            {
                Vector2 p = at + chord * ((float)k / parts);
                for (int side = 0; side < 2; side++)
                    Put(index, piece, new Vector3(x, Sides[side] * p.x, p.y),
                        new Vector3(0f, Sides[side] * across.x, across.y), faces[side]);
            }
        }
    }

    /// <summary>Flat transom ends as a plate across their own beam, each row at its own breadth, facing fore or aft.</summary>
    private void Transoms(int index, KwBpPiece piece, KwDef def)
    {
        var ends = new (bool flat, Station station, float facing)[]
        {
            (def.FlatFore, def.Stations[^1], 1f),
            (def.FlatAft, def.Stations[0], -1f),
        };
        foreach ((bool flat, Station station, float facing) in ends)
        {
            if (!flat)
                continue;
            float from = station.Half[0].y;
            float to = station.Half[^1].y;
            int rows = Mathf.Max(1, Mathf.CeilToInt((to - from) / Step));
            for (int i = 0; i <= rows; i++)
            {
                float height = Mathf.Lerp(from, to, (float)i / rows);
                float across = KwPlankSurface.Across(station.Half, height);
                int between = Mathf.Max(1, Mathf.CeilToInt(2f * across / Step));
                for (int j = 0; j <= between; j++)
                    Put(index, piece, new Vector3(station.X, Mathf.Lerp(-across, across, (float)j / between), height),
                        new Vector3(facing, 0f, 0f), null);
            }
        }
    }

    /// <summary>The deck's own heightfield across its inside breadth, a row at each edge point and at the spacing
    /// between them.</summary>
    private void Deck(int index, KwBpPiece piece, KwDef def)
    {
        System.Func<float, float> height = KwMesh.DeckHeight(def);
        var edge = KwShapes.DeckEdge(def.Stations, height, KwShapes.InsideWidth);
        for (int i = 0; i < edge.Count; i++)
        {
            Across(index, piece, edge[i].x, -edge[i].y, edge[i].y, height(edge[i].x));
            if (i + 1 < edge.Count)
            {
                int between = Mathf.CeilToInt(Mathf.Abs(edge[i + 1].x - edge[i].x) / Step);
                for (int n = 1; n < between; n++)
                {
                    Vector2 at = Vector2.Lerp(edge[i], edge[i + 1], (float)n / between);
                    Across(index, piece, at.x, -at.y, at.y, height(at.x));
                }
            }
        }
    }

    /// <summary>Points up across one deck or roof chord from its right end to its left, in the piece's frame.</summary>
    public void Across(int index, KwBpPiece piece, float x, float right, float left, float height)
    {
        int across = Mathf.Max(1, Mathf.CeilToInt((left - right) / Step));
        for (int k = 0; k <= across; k++)
            Put(index, piece, new Vector3(x, Mathf.Lerp(right, left, (float)k / across), height),
                new Vector3(0f, 0f, 1f), null);
    }

    /// <summary>Adds a point given in the piece's kit frame, placed and turned by the piece's pose.
    /// <paramref name="face"/> is the surface it was sampled from, or null.</summary>
    public void Put(int index, KwBpPiece piece, Vector3 kit, Vector3 facing, KwOpeningSurface face)
        => points.Add(new KwHullPoint(index, piece.Position + piece.Rotation * KwMesh.ToUnity(kit),
            (piece.Rotation * KwMesh.ToUnity(facing)).normalized, face, piece.Position, piece.Rotation));

    /// <summary>The spacing the map samples at.</summary>
    public static float Spacing => Step;

    /// <summary>Two outlines of the same length blended point by point.</summary>
    private static Vector2[] Mix(Vector2[] from, Vector2[] to, float weight)
    {
        var mixed = new Vector2[from.Length];
        for (int i = 0; i < from.Length; i++)
            mixed[i] = Vector2.Lerp(from[i], to[i], weight);
        return mixed;
    }

    private readonly List<KwHullPoint> points = new();

    private static readonly float[] Sides = { -1f, 1f };

    /// <summary>How many reaches the map holds.</summary>
    public int Count => points.Count;

    /// <summary>The map for a blueprint: planking and transoms, deck, then cabins.</summary>
    public static KwHullPartMap Of(KwBlueprint blueprint)
    {
        var map = new KwHullPartMap();
        foreach ((KwBpPiece piece, string name, KwSpan span) in KwBpHull.Parts(blueprint))
        {
            // The part index is the piece's place in the blueprint, the same number holes and wear
            // are keyed by.
            int index = blueprint.Pieces.IndexOf(piece);
            if (name == "planking")
            {
                map.Planking(index, piece, span.Stations());
                map.Transoms(index, piece, span.Def("planking"));
            }
            else if (name == "deck")
                map.Deck(index, piece, span.Def("deck"));
        }
        // Cabins are added over every piece; Add skips those that are not built cabin parts.
        for (int i = 0; i < blueprint.Pieces.Count; i++)
            KwHullPartCabins.Add(map, i, blueprint.Pieces[i]);
        return map;
    }
}
