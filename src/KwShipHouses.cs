using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Collision bodies for a ship's cabins: a roof box per roof piece, the
/// cabin's skins, and a slab box per wall slab.
/// </summary>
public static class KwShipHouses
{
    /// <summary>The name of a cabin's roof box.</summary>
    public const string RoofBox = "cabin_roof";

    /// <summary>
    /// Add collision boxes for every cabin on the blueprint.
    /// </summary>
    public static void Colliders(Transform holder, KwBlueprint blueprint)
    {
        for (int i = 0; i < blueprint.Pieces.Count; i++)
        {
            KwBpPiece piece = blueprint.Pieces[i];
            // Pieces that are not cabins, or whose saved spec fails to parse, get no boxes.
            if (!KwHouses.IsPart(piece.Prefab) || !KwCabinSpec.TryParse(KwShipParts.Saved(piece), out var spec)) continue;
            Cabin(holder, i, piece, spec);
        }
    }

    /// <summary>A roof box's thickness.</summary>
    const float Slab = 0.1f;

    static void Cabin(Transform holder, int index, KwBpPiece piece, KwCabinSpec spec)
    {
        foreach ((float start, float end, Vector2 startSpan, Vector2 endSpan) in
            KwCabinRoof.Pieces(KwCabinOutline.Roof(spec)))
        {
            // The roof span is the overlap of two ranges; an empty overlap gives a negative length
            // and is skipped below.
            float starboard = Mathf.Max(startSpan.x, endSpan.x), port = Mathf.Min(startSpan.y, endSpan.y);
            // Slivers shorter than 0.05 or narrower than 0.2 get no box.
            if (end - start >= 0.05f && port - starboard >= 0.2f)
                Box(holder, piece, RoofBox, new Vector3((start + end) / 2f, (starboard + port) / 2f, spec.Top - Slab / 2f),
                    new Vector3(port - starboard, Slab, end - start), Quaternion.identity);
        }

        // Cabin skins are named as deck, so a shot meeting them is charged as a deck.
        KwShipColliders.Skin(holder, piece, KwShipTransomWall.Raised(spec), KwShipHitRouter.Deck);
        KwSeaOpeningBoxes.Keep(holder, index, Opened(holder, piece, spec));
    }

    /// <summary>The cabin's floor and wall boxes.</summary>
    /// <returns>The boxes made.</returns>
    public static List<GameObject> Opened(Transform holder, KwBpPiece piece, KwCabinSpec spec)
    {
        // The boxes made here are returned to the caller as well as being placed.
        var made = KwShipColliders.Skin(holder, piece, KwHullSkin.Raised(spec), KwShipHitRouter.Deck);
        foreach (KwCabinWall wall in KwCabinWalls.Of(spec))
            Wall(holder, piece, wall, made);
        return made;
    }

    /// <summary>
    /// One wall's slab boxes, one box per slab.
    /// </summary>
    static void Wall(Transform holder, KwBpPiece piece, KwCabinWall wall, List<GameObject> made)
    {
        foreach ((float start, float end, float bottom, float top, int leg) in wall.Boxes())
        {
            (Vector2 along, _) = wall.Way(leg);
            // The slab is set 0.03 off the wall face, half its 0.06 thickness, so its face lies on
            // the wall.
            Vector3 at = wall.At((start + end) / 2f, (bottom + top) / 2f, 0.03f);
            Quaternion turn = Quaternion.LookRotation(KwMesh.ToUnity(new Vector3(along.x, along.y, 0f)), Vector3.up);
            made.Add(Box(holder, piece, KwShipHitRouter.Deck, at,
                new Vector3(KwCabinWall.Thick, top - bottom, end - start),
                turn));
        }
    }

    /// <summary>One named box, placed in the piece's frame.</summary>
    static GameObject Box(Transform holder, KwBpPiece piece, string name, Vector3 kit, Vector3 size, Quaternion turn)
    {
        // Each box takes the holder's layer so the shot ray's layer mask can meet it.
        var box = new GameObject(name) { layer = holder.gameObject.layer };
        // Parenting with worldPositionStays false keeps the position set next in the holder's
        // frame.
        box.transform.SetParent(holder, false);
        box.transform.SetLocalPositionAndRotation(
            piece.Position + piece.Rotation * KwMesh.ToUnity(kit), piece.Rotation * turn);
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }
}
