/*
 * Lists a blueprint's hatch openings in a deck piece's own frame, so the deck can leave holes for
 * them. Hatches gathers each hatch's position and four corner points in ship space. For hands
 * those to KwDeckHoles.Of together with a mapping that moves any point into the deck's frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// The holes cut for a ship's hatches, from the blueprint: where each
// hatch sits, seen from the deck. The deck's own list (KwDeckHoles)
// does the reading of them.
public static class KwShipDeckHoles
{
	public static List<Rect> For(KwBlueprint blueprint, KwBpPiece deck,
		KwDef def)
	{
		// A ship-space point enters the deck's frame by subtracting the deck's position and then
		// undoing its rotation with this inverse.
		Quaternion back = Quaternion.Inverse(deck.Rotation);

		return KwDeckHoles.Of(piece => back * (piece - deck.Position),
			def, Hatches(blueprint));
	}

	// Each hatch's spot and the four corners of its opening.
	private static List<(Vector3 position, Vector3[] corners)> Hatches(
		KwBlueprint blueprint)
	{
		List<(Vector3, Vector3[])> found =
			new List<(Vector3, Vector3[])>();
		foreach (KwBpPiece piece in blueprint.Pieces)
		{
			// Only pieces whose prefab starts with KW_hatch_ and carries a KwHatchCover count; a
			// prefab the scene does not know gives null and is skipped.
			KwHatchCover cover = piece.Prefab.StartsWith("KW_hatch_")
				? ZNetScene.instance.GetPrefab(piece.Prefab)
					?.GetComponent<KwHatchCover>()
				: null;
			if (cover == null)
			{
				continue;
			}
			// Opening holds the full width and depth, so the halves place the corners around the
			// centre. An opening of 2 by 1 gives corners at ±1 and ±0.5.
			float half = cover.Opening.x / 2f;
			float deep = cover.Opening.y / 2f;
			Vector3[] corners = new Vector3[4];
			Vector2[] flat = new[]
			{
				new Vector2(-half, -deep), new Vector2(half, -deep),
				new Vector2(half, deep), new Vector2(-half, deep)
			};
			for (int i = 0; i < 4; i++)
			{
				// Each flat corner goes through KwMesh.ToUnity first, then the piece's rotation
				// and position.
				corners[i] = piece.Position
					+ piece.Rotation * KwMesh.ToUnity(new Vector3(
						flat[i].x, flat[i].y, 0f));
			}
			found.Add((piece.Position, corners));
		}
		return found;
	}
}
