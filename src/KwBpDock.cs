using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Finds the ship a piece belongs to by walking placed pieces: pieces of one
/// kind joined end to end form the spine, and the nearest piece to the cursor
/// decides which one the builder means.
/// </summary>
public static class KwBpDock
{
    // How far a hull part may sit from the spine centreline and still count as
    // part of this ship (standing proud, under, or end to end with it).
    private const float Side = 1.5f;
    /// <summary>
    /// Below and Above measure the vertical band from the spine, so a part up to 2 m under or 24 m
    /// over the centreline still counts.
    /// </summary>
    private const float Below = 2f;
    private const float Above = 24f;
    // How far past either end a part may lie and still be over the ship.
    private const float Ends = 6f;

    // Extra reach of the gather around the ship, so parts past its ends are found.
    private const float Overhang = 40f;
    /// <summary>
    /// Touch is not read by any of the shown methods.
    /// </summary>
    private const float Touch = 1.5f;
    /// <summary>
    /// The 120 m reach that Connected compares against as a squared distance, 14400 = 120 * 120.
    /// </summary>
    private const float Gather = 120f;

    /// <summary>
    /// The nearest piece to a point within <paramref name="range"/>: any other
    /// kind first, a block only when none of those is near.
    /// </summary>
    public static Piece? NearestPiece(Vector3 at, float range)
    {
        // Any other kind is tried first so that a block under a hull part never wins the pick.
        // Blocks are searched only when nothing else lies within range.
        return Nearest(at, range, false) ?? Nearest(at, range, true);
    }

    private static Piece? Nearest(Vector3 at, float range, bool blocks)
    {
        Piece? best = null;
        // The best distance starts at the range, so a piece farther than that is never picked. A
        // piece exactly at the range is still taken, because the test rejects only dist >
        // bestDist.
        var bestDist = range;
        foreach (var piece in Piece.s_allPieces)
        {
            var kind = KwBpDockKind.Of(piece);
            // A piece with no dock kind is skipped. The remaining pieces are kept only when their
            // block-ness matches the pass being run.
            if (kind == null || (kind == KwBpDockKind.Block) != blocks) continue;
            var dist = Footprint(piece.transform, kind, at);
            if (dist > bestDist) continue;
            best = piece;
            bestDist = dist;
        }
        return best;
    }

    /// <summary>
    /// The ship the point belongs to, or null when nothing nearby is a
    /// placed hull part.
    /// </summary>
    public static KwBpDockInfo? Find(Vector3 at)
    {
        // The probe reaches 15 m. A point that far from every hull footprint belongs to no ship.
        var hull = NearestPiece(at, 15f);
        if (hull == null) return null;
        // NearestPiece returns only pieces whose kind is non-null, so Of cannot give null here.
        var kind = KwBpDockKind.Of(hull)!;
        var pieces = Connected(hull, kind);
        return new KwBpDockInfo(pieces, Aft(pieces, hull.transform), kind);
    }

    private static readonly Dictionary<int, string> shipNames = new();
    private static int namesFrom = -1;

    private static readonly List<Piece> found = new();
    private static readonly List<Collider> colliders = new();

    /// <summary>
    /// The pieces that are this ship: every ship part that lies across the
    /// dock's frame and over its length, plus those beyond its ends that
    /// continue it (see Extend).
    /// </summary>
    public static List<Piece> Ship(KwBpDockInfo dock)
    {
        var frame = dock.Frame;
        found.Clear();
        // The gather is centred on the middle of the dock and reaches half its length plus
        // overhang, width and height. A dock 30 m long and 4 m wide gathers within 15 + 40 + 4 +
        // 24 = 83 m.
        Piece.GetAllPiecesInRadius(
            frame.position + frame.forward * (dock.Length / 2f),
            dock.Length / 2f + Overhang + dock.Width + Above, found);
        var ours = new List<Piece>();
        var beyond = new List<Piece>();
        foreach (var piece in found)
        {
            // A piece must be a ship part and must sit inside the cross-section before its
            // position along the length is tested at all.
            if (NameOf(piece) == null || !Across(dock, piece.transform.position)) continue;
            (Over(dock, piece.transform.position) ? ours : beyond).Add(piece);
        }
        // The shared buffer is emptied so that it keeps no pieces from the last call.
        found.Clear();
        // Extending needs at least one piece already in the ship to set a span, and at least one
        // outside piece that could join it.
        if (ours.Count > 0 && beyond.Count > 0) Extend(dock.Frame, ours, beyond);
        return ours;
    }

    /// <summary>
    /// Parts beyond the ends that lie within the ship's span continue it, and
    /// that moves the span, so each pass may pull more.
    /// </summary>
    private static void Extend(Transform frame, List<Piece> ship, List<Piece> beyond)
    {
        // The seed span is empty (lo = MaxValue, hi = MinValue), so the first Span call sets it
        // entirely from the ship's own colliders.
        var span = Span(frame, ship, new Vector2(float.MaxValue, float.MinValue));
        while (beyond.Count > 0)
        {
            var reaching = beyond.FindAll(piece => Within(frame, piece, span));
            // The loop stops when a pass pulls nothing in. Each pass either shrinks beyond or
            // returns, so the loop always ends.
            if (reaching.Count == 0) return;
            beyond.RemoveAll(reaching.Contains);
            ship.AddRange(reaching);
            // The span only widens, so a piece already rejected by an earlier pass can be reached
            // on a later one.
            span = Span(frame, reaching, span);
        }
    }

    private static bool Within(Transform frame, Piece piece, Vector2 span)
    {
        var d = Vector3.Dot(piece.transform.position - frame.position, frame.forward);
        // The slack equals Side (1.5 m) at each end. A piece whose origin lies 1.5 m past the
        // current tip still continues the ship.
        return d >= span.x - Side && d <= span.y + Side;
    }

    private static Vector2 Span(Transform frame, List<Piece> pieces, Vector2 from)
    {
        var lo = from.x;
        var hi = from.y;
        var fore = frame.forward;
        foreach (var piece in pieces)
        {
            piece.GetComponentsInChildren(colliders);
            foreach (var collider in colliders)
            {
                // Along-axis extent of the box, read from its world bounds.
                var b = collider.bounds;
                // This is the box centre's distance along the frame's forward axis, measured from
                // the frame origin.
                var c = Vector3.Dot(b.center - frame.position, fore);
                // The projected half-length of an axis-aligned box along a unit axis. Extents (1,
                // 2, 3) on a forward of (0, 0, 1) give 3.
                var radius = Mathf.Abs(b.extents.x * fore.x) + Mathf.Abs(b.extents.y * fore.y) +
                             Mathf.Abs(b.extents.z * fore.z);
                var low = Mathf.Min(lo, c - radius);
                hi = Mathf.Max(hi, c + radius);
                lo = low;
            }
        }
        // The shared collider buffer is emptied after every piece list has been read.
        colliders.Clear();
        return new Vector2(lo, hi);
    }

    private static bool Over(KwBpDockInfo dock, Vector3 p)
    {
        // The point is taken into the frame's local space, where z runs along the ship from its
        // stern.
        var local = Quaternion.Inverse(dock.Frame.rotation) * (p - dock.Frame.position);
        return local.z >= -Ends && local.z <= dock.Length + Ends;
    }

    private static bool Across(KwBpDockInfo dock, Vector3 p)
    {
        var local = Quaternion.Inverse(dock.Frame.rotation) * (p - dock.Frame.position);
        // The width test is symmetric about the centreline. The height test is not: it allows 2 m
        // below and 24 m above.
        return Mathf.Abs(local.x) <= dock.Width / 2f + Side && local.y >= -Below && local.y <= Above;
    }

    /// <summary>
    /// The ship-hull names, keyed by prefab hash so a lookup is a dictionary
    /// read instead of a string scan. Rebuilt when the content list changes size.
    /// </summary>
    private static Dictionary<int, string> ShipNames()
    {
        // The cache is rebuilt only when the count of the content list changes. A same-size swap
        // of prefabs would leave stale names.
        if (namesFrom == KwPrefabs.All.Count) return shipNames;
        namesFrom = KwPrefabs.All.Count;
        shipNames.Clear();
        foreach (var prefab in KwPrefabs.All)
            if (KwBlueprintStation.IsShipPiece(prefab.name))
                shipNames[prefab.name.GetStableHashCode()] = prefab.name;
        return shipNames;
    }

    /// <summary>
    /// The ship's own name for a placed piece, or null when it is no part of a
    /// ship.
    /// </summary>
    public static string? NameOf(Piece? piece)
    {
        var nview = piece != null ? piece.m_nview : null;
        if (nview == null || !nview.IsValid()) return null;
        // The ZDO holds the prefab hash, which is the key the name table was built with.
        return ShipNames().TryGetValue(nview.GetZDO().GetPrefab(), out var name) ? name : null;
    }

    /// <summary>
    /// Horizontal distance from a point to the piece's footprint; float.MaxValue
    /// outside its height band. Used to pick the nearest piece to the cursor.
    /// </summary>
    private static float Footprint(Transform piece, KwBpDockKind kind, Vector3 p)
    {
        var l = Quaternion.Inverse(piece.rotation) * (p - piece.position);
        // A point more than 24 m above or below the piece never counts as near it.
        if (Mathf.Abs(l.y) > Above) return float.MaxValue;
        var acrossX = Mathf.Max(0f, Mathf.Abs(l.x) - kind.Width / 2f);
        // The piece spans local z from 0 to Length, so the gap is zero anywhere along it. For
        // example, z = -2 gives 2 and z = Length + 1 gives 1.
        var alongZ = Mathf.Max(0f, Mathf.Max(-l.z, l.z - kind.Length));
        return Mathf.Sqrt(acrossX * acrossX + alongZ * alongZ);
    }

    /// <summary>
    /// Walks joins outward from <paramref name="start"/> over pieces of one kind,
    /// bounded to the start's own stretch of the world (120 m) so ships parked
    /// side by side are different ships.
    /// </summary>
    private static List<Piece> Connected(Piece start, KwBpDockKind kind)
    {
        var all = new List<Piece>();
        foreach (var piece in Piece.s_allPieces)
            if (KwBpDockKind.Of(piece) == kind &&
                (piece.transform.position - start.transform.position).sqrMagnitude < 14400f)
                all.Add(piece);
        var found = new List<Piece> { start };
        // Breadth-first growth: found grows while it is walked, and Contains stops any piece being
        // added twice. Time is quadratic in the piece count.
        for (var i = 0; i < found.Count; i++)
            foreach (var piece in all)
                if (!found.Contains(piece) &&
                    Joined(found[i].transform, piece.transform, kind)) found.Add(piece);
        return found;
    }

    /// <summary>
    /// Two pieces join when they are turned alike and in line, and either lie
    /// within the kind's gap along it or end to end at its length.
    /// </summary>
    private static bool Joined(Transform a, Transform b, KwBpDockKind kind)
    {
        var local = Quaternion.Inverse(a.rotation) * (b.position - a.position);
        var along = Mathf.Abs(local.z);
        var flush = kind.Gap > 0f
            ? along <= kind.Gap
            : Mathf.Abs(along - kind.Length) < Mathf.Min(1f, kind.Length / 4f);
        return Quaternion.Angle(a.rotation, b.rotation) < 10f
               && Mathf.Abs(local.x) < 1f && Mathf.Abs(local.y) < 1.5f && flush;
    }

    /// <summary>
    /// The stern is the end the others extend ahead of, along the probe's own
    /// orientation.
    /// </summary>
    private static Transform Aft(List<Piece> pieces, Transform start)
    {
        Transform aft = start;
        foreach (var piece in pieces)
            if (Vector3.Dot(piece.transform.position - aft.position, start.forward) < -0.5f)
                aft = piece.transform;
        return aft;
    }
}
