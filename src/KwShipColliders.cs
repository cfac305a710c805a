using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Collision matching the built hull: boxes along the planking's sides, the
/// transom wall, deck slabs cut around the openings, a box along each keel
/// piece, then the houses' and mast tops' colliders.
/// </summary>
public static class KwShipColliders
{
    /// <summary>Name given to the deck boxes.</summary>
    public const string DeckName = "deck";

    private const float Thick = 0.1f;

    /// <summary>
    /// Adds the hull collision. The holder is inactive while the boxes are
    /// laid out, then the item floors are added.
    /// </summary>
    public static void Add(Transform holder, KwBlueprint blueprint)
    {
        var on = holder.gameObject.activeSelf;
        // The holder is off while boxes are added and goes back to how it was, even if laying them
        // out throws.
        holder.gameObject.SetActive(false);
        try { Boxes(holder, blueprint); }
        finally { holder.gameObject.SetActive(on); }

        // The item floors are added once the hull boxes are in place and the holder is back as it
        // was.
        KwShipItemFloors.Add(holder);
    }

    private static void Boxes(Transform holder, KwBlueprint blueprint)
    {
        var decks = KwSole.Decks(blueprint);
        foreach (var (piece, name, span) in KwBpHull.Parts(blueprint))
        {
            if (name == DeckName) Deck(holder, piece, span.Def(name), blueprint);

            // The planking's sides, kept for the sea openings, its transom
            // wall and the floor under it.
            if (name != "planking") continue;
            var def = span.Def(name);
            // The side boxes are kept against the planking's index in the blueprint, for the sea
            // openings.
            KwSeaOpeningBoxes.Keep(holder, blueprint.Pieces.IndexOf(piece), Sides(holder, piece, span));

            // The transom wall boxes are named as deck boxes.
            Skin(holder, piece, KwShipTransomWall.Add(def), DeckName);
            Floor(holder, piece, span, decks);
        }

        foreach (var piece in blueprint.Pieces)
            Keel(holder, piece);
        KwShipHouses.Colliders(holder, blueprint);
        KwMastTopColliders.Add(holder, blueprint);
    }

    /// <summary>
    /// The boxes along a spanning hull's sides, from the planking's skin and
    /// its openings, named "hull".
    /// </summary>
    public static List<GameObject> Sides(Transform holder, KwBpPiece piece, KwSpan span) =>
        Skin(holder, piece, KwHullSkin.Planking(span.Def("planking"),
            KwOpeningBoxes.Planking(span)), "hull");

    /// <summary>One collider box per skin box, on the planking's local frame.</summary>
    public static List<GameObject> Skin(Transform holder, KwBpPiece piece,
        IReadOnlyList<KwSkinBox> boxes, string name)
    {
        var made = new List<GameObject>();
        foreach (var box in boxes) made.Add(Box(holder, piece, box.Centre, box.Size, box.Turn, name));
        return made;
    }

    /// <summary>
    /// The deck piece's slabs: its inside edge at the deck height, cut by the
    /// holes in it.
    /// </summary>
    private static void Deck(Transform holder, KwBpPiece piece, KwDef def, KwBlueprint blueprint)
    {
        Func<float, float> z = KwMesh.DeckHeight(def);
        Slabs(holder, piece,
            KwShapes.DeckEdge(def.Stations, z, KwShapes.InsideWidth),
            z, KwShipDeckHoles.For(blueprint, piece, def));
    }

    /// <summary>
    /// The floor in a spanning hull: its lowest deck's edge, cut by the gaps
    /// the decks leave there. Nothing if it has no deck.
    /// </summary>
    private static void Floor(Transform holder, KwBpPiece piece, KwSpan span,
        List<(Vector3 position, Vector3 size, KwDef def)> decks)
    {
        // Deck 0 of the span, its lowest; a span with no deck gets no floor.
        KwDef def = KwSole.Def(span, span.Stations(), 0);
        if (def == null) return;
        Slabs(holder, piece, def.Edge, KwMesh.DeckHeight(def),
            KwSole.Gaps(piece.Position, piece.Rotation * Vector3.forward, def, decks));
    }

    /// <summary>
    /// One thin slab per run of deck between holes, its top at the deck
    /// height, spanning the narrowest width the run has. Runs too short or
    /// too narrow are skipped.
    /// </summary>
    private static void Slabs(Transform holder, KwBpPiece piece, List<Vector2> edge,
        Func<float, float> z, List<Rect> holes)
    {
        foreach (var (from, to, fromSpan, toSpan) in KwDeckHoles.Pieces(edge, holes))
        {
            var run = (from + to) / 2f;
            // Starboard is the inner of the two starboard bounds and port the inner of the two port
            // ones, so the slab fits the whole run.
            var starboard = Mathf.Max(fromSpan.x, toSpan.x);
            var port = Mathf.Min(fromSpan.y, toSpan.y);
            // Runs under 5 cm long or 20 cm wide are skipped.
            if (to - from < 0.05f || port - starboard < 0.2f) continue;
            // The slab's top sits at the deck height, since its centre is half a thickness lower.
            Box(holder, piece, new Vector3(run, (starboard + port) / 2f, z(run) - Thick / 2f),
                new Vector3(port - starboard, Thick, to - from), Quaternion.identity);
        }
    }

    /// <summary>
    /// A keel piece gets one box along it, as wide and as deep as the keel.
    /// </summary>
    private static void Keel(Transform holder, KwBpPiece piece)
    {
        if (!KwShipParts.Keel(piece, out var length, out var shape)) return;
        // The box starts at the keel's own origin, its bottom, and runs its length forward, rising
        // the keel's depth up from there.
        Box(holder, piece, new Vector3(length / 2f, 0f, shape.Depth / 2f),
            new Vector3(2f * shape.Half, shape.Depth, length), Quaternion.identity);
    }

    /// <summary>A box on the hull's layer, a child of the holder.</summary>
    public static GameObject Box(Transform holder, KwBpPiece piece, Vector3 kit, Vector3 size,
        Quaternion turn, string name = DeckName)
    {
        // The box takes the holder's layer so the camera and raycasts treat it as hull.
        var box = new GameObject(name) { layer = holder.gameObject.layer };
        box.transform.SetParent(holder, false);
        // The kit position is turned into Unity axes before the piece's pose is applied.
        box.transform.SetLocalPositionAndRotation(piece.Position + piece.Rotation * KwMesh.ToUnity(kit),
            piece.Rotation * turn);
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }
}
