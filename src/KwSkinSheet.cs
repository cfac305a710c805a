/*
 * Lays a hull surface out as a grid of points, one row per station, and answers whether a point
 * lies near a given cell. The constructor can add a row carried past either end and a column
 * dropped under the lowest point. It then builds, for each cell, a KwSkinQuad and an outward
 * vector from the caller's function. First and Last name the rows that came from the input, and
 * Low names the first input column.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public sealed class KwSkinSheet
{
    private const float Down = .5f;

    private readonly Vector3[][] rows;
    private readonly Vector3[][] outs;
    private readonly KwSkinQuad[][] quads;

    public KwSkinSheet(Vector3[][] rows, Func<int, int, Vector3> outward,
        bool before, bool after, bool below = false)
    {
        // With before set and at least two input rows, a row is inserted at the front, so input
        // row 0 becomes row 1; Last is shifted by the same amount further down.
        int a = before && rows.Length > 1 ? 1 : 0;
        int b = rows.Length - 1;
        int c = below ? 1 : 0;
        First = a;
        Last = b;
        Low = c;
        this.rows = Carried(Lowered(rows, below), before, after);
        Last += First;
        // Cells reach only as far as the shortest row; rows of 5, 6 and 5 points give 4 cells
        // across.
        Width = int.MaxValue;
        foreach (Vector3[] x in this.rows)
        {
            Width = Mathf.Min(Width, x.Length);
        }
        outs = new Vector3[Mathf.Max(0, this.rows.Length - 1)][];
        quads = new KwSkinQuad[outs.Length][];
        for (int i = 0; i < outs.Length; i++)
        {
            outs[i] = new Vector3[Mathf.Max(0, Width - 1)];
            quads[i] = new KwSkinQuad[Mathf.Max(0, Width - 1)];
            for (int j = 0; j < outs[i].Length; j++)
            {
                // j - Low is the input column, so with below set the cells of the added column ask
                // for column -1.
                outs[i][j] = outward(i, j - Low);
                quads[i][j] = new KwSkinQuad(this.rows[i][j], this.rows[i][j + 1],
                    this.rows[i + 1][j + 1], this.rows[i + 1][j]);
            }
        }
    }

    public static KwSkinSheet Side(List<Station> stations, float side,
        bool before = false, bool after = false, bool below = false)
    {
        // A half-section point (lateral, height) becomes (station X, side times lateral, height),
        // so a side of -1 mirrors it to the other flank.
        Vector3[][] a = stations.ConvertAll(s => Array.ConvertAll(s.Half,
            p => new Vector3(s.X, side * p.x, p.y))).ToArray();
        int from = before ? 1 : 0;
        // Carried rows have no station of their own, so the row index is shifted back past the
        // inserted row and then clamped to the station spans; the lowered column reuses edge 0's
        // normal.
        return new KwSkinSheet(a, (i, j) => Outward(stations, i - from,
            Mathf.Max(j, 0), side), before, after, below);
    }

    public static KwSkinSheet Keel(List<Station> stations,
        bool before = false, bool after = false)
    {
        Vector3[][] a = stations.ConvertAll(s => new Vector3[]
        {
            new Vector3(s.X, -s.Half[0].x, s.Half[0].y),
            new Vector3(s.X, s.Half[0].x, s.Half[0].y),
        }).ToArray();
        int from = before ? 1 : 0;
        return new KwSkinSheet(a, (i, _) => Under(stations, Mathf.Clamp(
            i - from, 0, stations.Count - 2)), before, after, false);
    }

    public int First { get; }
    public int Last { get; }
    public int Low { get; }
    public int Width { get; }
    public Vector3 Out(int i, int j) => outs[i][j];

    public Vector3 Point(int i, int j, float s, float t) => Vector3.Lerp(
        Vector3.Lerp(rows[i][j], rows[i][j + 1], t),
        Vector3.Lerp(rows[i + 1][j], rows[i + 1][j + 1], t), s);

    public bool Near(Vector3 p, int i, int j, float reach)
    {
        if (quads[i][j].Near(p, reach))
        {
            return true;
        }
        // Also tries the surrounding cells that exist, so a point just over a cell border still
        // counts.
        for (int a = -1; a <= 1; a++)
        {
            for (int b = -1; b <= 1; b++)
            {
                int c = i + a, d = j + b;
                if ((a != 0 || b != 0) && c >= 0 && c < quads.Length
                    && d >= 0 && d < quads[c].Length
                    && quads[c][d].Near(p, reach))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static Vector3[][] Carried(Vector3[][] rows, bool before, bool after)
    {
        if (rows.Length < 2)
        {
            return rows;
        }
        var all = new List<Vector3[]>(rows);
        if (before)
        {
            all.Insert(0, Beyond(rows[0], rows[1]));
        }
        if (after)
        {
            all.Add(Beyond(rows[rows.Length - 1], rows[rows.Length - 2]));
        }
        return all.ToArray();
    }

    private static Vector3[] Beyond(Vector3[] end, Vector3[] next)
    {
        Vector3[] p = new Vector3[Mathf.Min(end.Length, next.Length)];
        for (int i = 0; i < p.Length; i++)
        {
            // Mirrors the neighbour through the end point: an end at x 0 and a next row at x 2
            // give x -2, one spacing further out.
            p[i] = 2f * end[i] - next[i];
        }
        return p;
    }

    private static Vector3[][] Lowered(Vector3[][] rows, bool below)
    {
        return !below ? rows : Array.ConvertAll(rows, row =>
        {
            var lower = new Vector3[row.Length + 1];
            Array.Copy(row, 0, lower, 1, row.Length);
            lower[0] = row[0] - new Vector3(0f, 0f, Down);
            return lower;
        });
    }

    private static Vector3 Outward(List<Station> stations, int i, int j, float side)
    {
        i = Mathf.Clamp(i, 0, stations.Count - 2);
        // Sum of the two stations' unit edge normals, not renormalized, so its length runs from 0
        // to 2.
        return Outward(stations[i].Half, j, side) + Outward(stations[i + 1].Half, j, side);
    }

    private static Vector3 Under(List<Station> stations, int i)
    {
        // Perpendicular to the keel line in the x-z plane; stations at X 0 and 2 at equal height
        // give (0, 0, -2), straight down.
        return new Vector3(stations[i + 1].Half[0].y - stations[i].Half[0].y,
            0f, stations[i].X - stations[i + 1].X);
    }

    private static Vector3 Outward(Vector2[] half, int j, float side)
    {
        Vector2 edge = half[j + 1] - half[j];
        if (edge.sqrMagnitude < 1e-8f)
        {
            return Vector3.zero;
        }
        // The edge turned a quarter turn: an edge rising from (1, 0) to (1, 1) gives n = (1, 0),
        // which points away from the centreline on the given side.
        Vector2 n = new Vector2(edge.y, -edge.x).normalized;
        return new Vector3(0f, side * n.x, n.y);
    }
}

public readonly struct KwSkinQuad
{
    private readonly Vector3 mid, plane;
    private readonly Vector3[] corners, normals;
    /// <summary>
    /// radius is the distance from the centre to the farthest corner; bend is the farthest corner's
    /// distance from the plane through the centre, which measures how far the quad twists out of
    /// flat.
    /// </summary>
    private readonly float radius, bend;

    public KwSkinQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        corners = new Vector3[] { a, b, c, d };
        mid = (a + b + c + d) / 4f;
        normals = new Vector3[4];
        radius = 0f;
        // The normal comes from the two diagonals, so it stays defined for a twisted quad; when it
        // collapses to zero, Near skips the plane test.
        plane = Vector3.Cross(c - a, d - b).normalized;
        bend = 0f;
        for (int i = 0; i < 4; i++)
        {
            // The quad is fanned into four triangles around its centre, each with its own normal,
            // which is zero when that triangle has collapsed.
            normals[i] = Vector3.Cross(corners[i] - mid, corners[(i + 1) % 4] - mid);
            normals[i] = normals[i].sqrMagnitude > 1e-12f ? normals[i].normalized : Vector3.zero;
            radius = Mathf.Max(radius, (corners[i] - mid).magnitude);
            bend = Mathf.Max(bend, Mathf.Abs(Vector3.Dot(corners[i] - mid, plane)));
        }
    }

    public bool Near(Vector3 p, float reach)
    {
        if (corners == null || (p - mid).sqrMagnitude > (radius + reach) * (radius + reach))
        {
            return false;
        }
        if (plane != Vector3.zero && Mathf.Abs(Vector3.Dot(p - mid, plane)) > reach + bend)
        {
            return false; // off the wood, not just off the line
        }
        for (int i = 0; i < 4; i++)
        {
            if (Triangle(p, corners[i], corners[(i + 1) % 4], normals[i], reach))
            {
                return true;
            }
        }
        return false;
    }

    private bool Triangle(Vector3 p, Vector3 a, Vector3 b, Vector3 n, float reach)
    {
        float dist = Vector3.Dot(p - mid, n);
        if (Mathf.Abs(dist) > reach)
        {
            return false;
        }
        Vector3 q = p - n * dist;
        // The inside test runs on the point projected onto the triangle's plane; a collapsed
        // triangle skips it and is judged by its edges alone.
        if (n != Vector3.zero && Side(q, mid, a, n) && Side(q, a, b, n) && Side(q, b, mid, n))
        {
            return true; // the plank itself
        }
        return Segment(p, mid, a) <= reach || Segment(p, a, b) <= reach || Segment(p, b, mid) <= reach;
    }

    private static bool Side(Vector3 q, Vector3 a, Vector3 b, Vector3 n)
    {
        return Vector3.Dot(Vector3.Cross(b - a, q - a), n) >= 0f;
    }

    private static float Segment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 d = b - a;
        // The closest point is clamped to the segment's ends; a zero-length segment measures to a.
        float t = d.sqrMagnitude > 1e-12f
            ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0f;
        return (a + d * t - p).magnitude;
    }
}
