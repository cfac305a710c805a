using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// A finished cabin roof, read once from its own edges into the cabin's
/// level kit frame. Null while the cabin has no roof or none of its
/// edges names its side.
public sealed class KwRoofSite
{
    KwRoofSite(Piece cabin, Vector3 origin, Quaternion turn,
        List<KwRoofSegment> edges)
    {
        Cabin = cabin;
        Origin = origin;
        Turn = turn;
        Edges = edges;
    }

    /// The cabin floor the roof is cut over.
    public Piece Cabin { get; }

    /// The world point the cabin's kit frame is named about.
    public Vector3 Origin { get; }

    /// The cabin's turn about the up axis alone — the kit frame is level,
    /// so a ladder along the roof stays level too.
    public Quaternion Turn { get; }

    /// The edges of the roof, in the cabin's own kit frame.
    public List<KwRoofSegment> Edges { get; }

    /// <summary>
    /// Shared scratch list, cleared before and after each search; not safe for concurrent use.
    /// </summary>
    static readonly List<Piece> Found = new List<Piece>();

    /// The roof over a cabin piece: its edges folded into the kit frame
    /// about the cabin's centre at roof height, turned about the up axis
    /// alone. Edges whose side has no letter are left out; null if no
    /// edge is left.
    public static KwRoofSite Of(Piece piece)
    {
        if (!KwCabinRoofs.Roof(piece, out float height,
                out List<KwRoofEdge> sides) || sides == null)
            return null;
        var centre = piece.transform.position;
        // The origin sits at the roof height, not the cabin's own y, so kit y of zero is the roof
        // plane.
        var origin = new Vector3(centre.x, height, centre.z);
        // Only the yaw is kept, so a tilted cabin still gives a level kit frame.
        var turn = Quaternion.Euler(0f,
            piece.transform.eulerAngles.y, 0f);
        var edges = new List<KwRoofSegment>();
        foreach (var side in sides)
        {
            char letter = KwRoofRail.Letter(side.Side);
            // '?' marks a side with no letter; such edges are skipped.
            if (letter != '?')
                edges.Add(new KwRoofSegment(letter,
                    Flat(KwRoofFrame.ToKit(side.A, origin, turn)),
                    Flat(KwRoofFrame.ToKit(side.B, origin, turn))));
        }
        return edges.Count > 0 ? new KwRoofSite(piece, origin, turn, edges) : null;
    }

    /// The rail along the roof's edges at the given spacing, with its
    /// ladder gaps filled in.
    public KwRoofRail Rail(float spacing, string on)
        => KwLadderGaps.Ladders(new KwRoofRail(spacing, on, Edges,
            new List<Vector2>()), Origin, Turn);

    /// The first piece found near the roof's origin that carries a roof
    /// rail, or null.
    public Piece Railed()
    {
        Found.Clear();
        // A 0.3 m radius about the roof's origin is searched.
        Piece.GetAllPiecesInRadius(Origin, 0.3f, Found);
        var railed = Found.Find(piece =>
            piece != null
            && KwLadderGaps.RoofRail(piece, out _, out _));
        Found.Clear();
        return railed;
    }

    static Vector2 Flat(Vector3 kit) => new Vector2(kit.x, kit.y);
}
