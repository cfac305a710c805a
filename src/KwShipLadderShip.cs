using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// What stands on a blueprint, in the kit's coordinates, that a boarding ladder has to keep clear
// of or a player can stand on: the decks and planking, the fittings, the anchor's cable, the
// rudder posts, the cabins and their rooms, and the openings.

public sealed class KwShipLadderShip
{
    public List<(KwAnchorDeck, bool)> Walked { get; } = new List<(KwAnchorDeck, bool)>();
    public List<KwAnchorSolid> Fixtures { get; } = new List<KwAnchorSolid>();
    public List<Vector3> Cable { get; } = new List<Vector3>();
    public List<Vector3> Posts { get; } = new List<Vector3>();

    public KwShipLadderShip(KwBlueprint blueprint, KwBpHull hull)
    {
        // An identity piece sets up the rig in the blueprint's own frame.
        KwBpPiece identity = new KwBpPiece("", Vector3.zero, Quaternion.identity, new List<KwBpValue>());
        Rig = new KwRigShip(blueprint.Pieces, identity);
        Rooms = Rig.Cabins.ConvertAll(c => new KwAnchorCabin(c.Pose, c.Spec));
        Holes = KwShipLadderHoles.Of(Rig);
        // Water sits at the keel plus the tuned draught, in kit heights.
        float draught = hull.Keel + KwShipTuning.Draught(hull);
        float widest = hull.SectionZ;
        Water = draught;
        Widest = widest;
        // Floors are built before the fittings, and the cable last; the order of these lists is
        // only the order of the calls.
        Floors(blueprint);
        foreach (KwBpPiece piece in blueprint.Pieces) Take(piece, blueprint);
        Anchor(blueprint);
    }

    public KwRigShip Rig { get; }
    public List<KwAnchorCabin> Rooms { get; }
    public List<KwLadderHole> Holes { get; }
    public float Water { get; }
    public float Widest { get; }

    // The floors a player may stand on: each deck with its hatch openings cut out, and the
    // planking laid over the decks with its gaps (marked as such).
    private void Floors(KwBlueprint blueprint)
    {
        List<(Vector3, Vector3[])> hatches = Hatches(blueprint.Pieces);
        List<(Vector3, Vector3, KwDef)> decks = KwSole.Decks(blueprint);
        foreach ((KwBpPiece piece, string kind, KwSpan span) in KwBpHull.Parts(blueprint))
        {
            KwAnchorPose pose = new KwAnchorPose(piece.Position, piece.Rotation);
            Quaternion back = KwAnchorPose.Back(piece.Rotation);
            if (kind == "deck")
            {
                KwDef def = span.Def(kind);
                Walked.Add((new KwAnchorDeck(pose, def,
                    KwDeckHoles.Of(p => back * (p - piece.Position), def, hatches)), false));
            }
            else if (kind == "planking")
            {
                KwDef def = KwSole.Def(span, span.Stations(), 0);
                // Planking with no definition is left out; planking that is kept is flagged true
                // so `Floor` can skip it.
                if (def != null) Walked.Add((new KwAnchorDeck(pose, def,
                    KwSole.Gaps(piece.Position, piece.Rotation * Vector3.forward, def, decks)), true));
            }
        }
    }

    // Each hatch's position with the four corners of its opening.
    private static List<(Vector3 At, Vector3[] Opening)> Hatches(List<KwBpPiece> pieces)
    {
        List<(Vector3 At, Vector3[] Opening)> hatches = new List<(Vector3, Vector3[])>();
        foreach (KwBpPiece piece in pieces)
        {
            Vector2? opening = KwHatch.Opening(piece.Prefab);
            if (opening is not Vector2 wide) continue;
            float halfWidth = wide.x / 2f, halfHeight = wide.y / 2f;
            Vector3[] corners = new Vector3[4];
            for (int i = 0; i < 4; i++)
                corners[i] = piece.Position + piece.Rotation * KwMesh.ToUnity(new Vector3(i == 1 || i == 2 ? halfWidth : -halfWidth, i >= 2 ? halfHeight : -halfHeight, 0f));
            hatches.Add((piece.Position, corners));
        }
        return hatches;
    }

    private void Take(KwBpPiece piece, KwBlueprint blueprint)
    {
        // Generated pieces are named by what follows the prefix; other prefabs get an empty name,
        // so none of the name checks can match them.
        string name = piece.Prefab.StartsWith("KW_gen_", StringComparison.Ordinal) ? piece.Prefab.Substring("KW_gen_".Length) : "";
        // Cabin parts and walkable or railing parts are already covered by the rig and floors, so
        // they are not added as fittings.
        if (KwHouses.IsPart(piece.Prefab) || name == "planking" || name == "deck" || name == "rail") return;
        KwAnchorFixtures.Add(Fixtures, piece, new KwAnchorPose(piece.Position, piece.Rotation), blueprint);
        if (KwRudder.Is(piece.Prefab)) Posts.Add(KwMesh.ToKit(piece.Position));
    }

    // The points the anchor's cable runs through: its spot, the hawse and the ring. A blueprint
    // with no windlass, or one whose lead is not found, leaves this empty.
    private void Anchor(KwBlueprint blueprint)
    {
        // Only the first windlass found is used.
        KwBpPiece windlass = blueprint.Pieces.Find(p => KwAnchor.Is(p.Prefab));
        KwAnchorLead lead = windlass != null ? Lead(blueprint, windlass) : null;
        // Also returns when `Lead` gave null.
        if (lead is not { Found: true }) return;
        foreach (Vector3 at in new[] { lead.Spot.At, lead.Hawse, lead.Ring })
            Cable.Add(KwMesh.ToKit(windlass.Position + windlass.Rotation * KwMesh.ToUnity(at)));
    }

    private static KwAnchorLead Lead(KwBlueprint blueprint, KwBpPiece windlass)
    {
        try
        {
            // Any failure in planning the lead is treated as no lead, so the ship still gets built
            // without a cable.
            return KwAnchorPlan.For(blueprint.Pieces, windlass);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
