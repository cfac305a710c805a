using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
///     One piece that takes doors and windows at sea: planking, or a cabin's walls.
/// </summary>
public sealed class KwSeaOpeningPart
{
    public KwSeaOpeningPart(int index, KwBpPiece piece, string tool, KwKeelLines keels, int revision = 0)
    {
        Index = index;
        Piece = piece;
        Tool = tool;
        Revision = revision;
        Saved = KwShipParts.Saved(piece);
        Tier = KwBiomeTiers.Of(piece.Data);
        Seat = new KwSeatAt(keels, piece.Position, piece.Rotation * Vector3.forward);
        Walls = KwOpeningAim.Walls(tool, Saved, Tier, null, Seat);
        Walls.ForEach(w => w.Of = this);
        Cut = KwOpeningSurfaces.Of(tool, Saved, Seat);
    }

    public int Index { get; }
    public KwBpPiece Piece { get; }
    public int Revision { get; }
    public string Tool { get; }
    public string Saved { get; }
    public KwBiomeTier Tier { get; }

    /// <summary>Where the hull's bottom is, under this piece.</summary>
    public KwSeatAt Seat { get; }

    public List<KwOpeningSite> Walls { get; }
    public List<KwOpeningWall> Cut { get; }
    public bool Planking => Tool == "planking";

    /// <summary>A point in ship space as this piece's own kit sees it.</summary>
    public Vector3 Kit(Vector3 ship)
    {
        return KwMesh.ToKit(KwSeaApply.Back(Piece.Rotation) * (ship - Piece.Position));
    }

    /// <summary>A direction in ship space in this piece's kit.</summary>
    public Vector3 KitWay(Vector3 way)
    {
        return KwMesh.ToKit(KwSeaApply.Back(Piece.Rotation) * way);
    }

    /// <summary>A point of this piece's own kit in ship space.</summary>
    public Vector3 Ship(Vector3 kit)
    {
        return Piece.Position + Piece.Rotation * KwMesh.ToUnity(kit);
    }

    /// <summary>A direction of this piece's own kit in ship space.</summary>
    public Vector3 ShipWay(Vector3 kit)
    {
        return Piece.Rotation * KwMesh.ToUnity(kit);
    }

    public KwOpeningSite Wall(string wall)
    {
        return Walls.Find(w => w.Wall == wall);
    }

    public static KwSeaOpeningPart Of(KwOpeningSite site)
    {
        return site?.Of as KwSeaOpeningPart;
    }

    /// <summary>Whether this is a piece doors and windows are cut into.</summary>
    public static bool Takes(KwBpPiece piece)
    {
        return ToolOf(piece) != null;
    }

    public static string ToolOf(KwBpPiece piece)
    {
        if (piece.Prefab == "KW_gen_planking")
            return "planking";
        return KwHouses.IsPart(piece.Prefab) ? piece.Prefab.Substring("KW_gen_".Length) : null;
    }
}
