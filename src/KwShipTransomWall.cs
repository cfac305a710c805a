namespace Broadside
{
	using System.Collections.Generic;
	using UnityEngine;

	/// <summary>
	/// The closing plane across an open end of each deck, at the first and last stations
	/// where it exists, so the hull stops there square instead of showing its inside.
	///
	/// Generated from the hull among the other skin boxes, so its pieces are the end
	/// station's.
	/// </summary>
	public static class KwShipTransomWall
	{
		/// <summary>
		/// Spans narrower than this across are treated as one plate.
		/// </summary>
		private const float Step = 0.05f;
		/// <summary>
		/// How far a flat end stands off its station; it is also the overlap added to every plate.
		/// </summary>
		private const float Board = 0.02f;
		private const float Inside = 0.025f;

		public static List<KwSkinBox> Add(KwDef def)
		{
			var boxes = new List<KwSkinBox>();
			List<Station> all = def.Stations;
			// Fewer than two stations gives no ends and an empty list.
			if (all.Count < 2) return boxes;

			// An end closes when it is flat or not ended on a rib; only a flat end stands off by a
			// board.
			if (def.FlatFore || !def.RibEnd) Wall(boxes, all[all.Count - 1].Half, all[all.Count - 1].X, 1f, def.FlatFore ? Board : 0f);
			if (def.FlatAft || !def.RibStart) Wall(boxes, all[0].Half, all[0].X, -1f, def.FlatAft ? Board : 0f);
			return boxes;
		}

		/// <summary>
		/// The same for a deckhouse: each closed end of a raised cabin gets its own wall.
		/// An end that is not closed is left open.
		/// </summary>
		public static List<KwSkinBox> Raised(KwCabinSpec spec)
		{
			var boxes = new List<KwSkinBox>();
			List<Station> all = KwCabinShape.Raised(spec);
			// A cabin with no station taller than 0.01 gets no walls.
			if (all.Count < 2 || !all.Exists(s => s.Half[1].y - s.Half[0].y > 0.01f)) return boxes;

			RaisedEnd(boxes, spec, all[0], spec.Back, -1f);
			RaisedEnd(boxes, spec, all[all.Count - 1], spec.Front, 1f);
			return boxes;
		}

		private static void RaisedEnd(List<KwSkinBox> boxes, KwCabinSpec spec, Station at, KwCabinEnd end, float outward)
		{
			// Open ends, and ends no taller than Step, get no wall.
			if (!KwCabinOutline.Closed(spec, end) || at.Half[1].y - at.Half[0].y <= Step) return;

			if (end.Hull == 2)
			{
				// At the run's own station.
				Wall(boxes, at.Half, at.X, outward, Board);
				return;
			}

			// The wall is inset from the run's own extent and reaches down to the floor.
			Wall(boxes, new[] { new Vector2(at.Half[0].x, Mathf.Min(at.Half[0].y, spec.Floor)), at.Half[1] },
				at.X - outward * Inside, outward, Board);
		}

		/// <summary>
		/// A closing plane over a station's whole half profile, set out from the station by
		/// the standing distance.
		/// </summary>
		private static void Wall(List<KwSkinBox> boxes, Vector2[] half, float x, float outward, float stand)
		{
			for (int i = 0; i + 1 < half.Length; i++)
			{
				Vector2 a = half[i], b = half[i + 1];
				// Segments shorter than 0.01 are skipped.
				if ((b - a).magnitude < 0.01f) continue;

				float lo = Mathf.Min(a.x, b.x), hi = Mathf.Max(a.x, b.x);
				// A wide segment gets a plate out to its inner x plus a strip along its slope on
				// each side; a narrow one gets a single plate out to its outer x.
				bool two = hi - lo > Step;

				// No plate when it would not reach past 0.01 off the centreline.
				if ((two ? lo : hi) > 0.01f) Across(boxes, x + outward * stand, outward, two ? lo : hi, a.y, b.y);

				if (!two) continue;
				// The strip is mirrored, since the profile is only one half of the section.
				foreach (float side in new[] { 1f, -1f })
					Edge(boxes, x + outward * stand, outward, new Vector2(side * a.x, a.y), new Vector2(side * b.x, b.y), hi - lo);
			}
		}

		/// <summary>Across the ship, on a section's own outline.</summary>
		private static void Across(List<KwSkinBox> boxes, float x, float outward, float half, float z0, float z1)
		{
			// Full breadth plus a board, at least 0.12: a half of 0.5 gives a plate 1.02 across.
			float rise = Mathf.Max(2f * half + Board, 0.12f), length = Mathf.Max(Mathf.Abs(z1 - z0) + Board, 0.12f);
			// Set back half its 0.1 thickness, so the outer face lies on the wall's plane.
			Vector3 local = new Vector3(x - outward * 0.1f / 2f, 0f, (z0 + z1) / 2f);
			boxes.Add(new KwSkinBox(local, new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f), new Vector3(outward, 0f, 0f), new Vector3(0.1f, length, rise)));
		}

		/// <summary>Along the line where a flat end meets the side, in the plane of the end.</summary>
		private static void Edge(List<KwSkinBox> boxes, float x, float outward, Vector2 p, Vector2 q, float wide)
		{
			Vector2 along = q - p, unit = along.normalized;
			Vector2 up = new Vector2(-unit.y, unit.x);

			// Inboard, whichever way round the pair is walked.
			up = Vector2.Dot(up, new Vector2(-p.x - q.x, 0f)) < 0f ? -up : up;
			// Covers the run across: wide 0.4 on a 45 degree slope gives 0.4 × 0.707 + 0.01, about
			// 0.29.
			float rise = Mathf.Max(wide * Mathf.Abs(along.y) / along.magnitude + 0.01f, 0.12f);
			// Moved inboard by half the rise, less 0.01, so the strip laps over the line.
			Vector2 middle = (p + q) / 2f + up * (rise / 2f - 0.01f);
			Vector3 local = new Vector3(x - outward * 0.1f / 2f, middle.x, middle.y);

			// Overhanging the line by the board's own thickness, so the ends overlap rather
			// than meeting at a butt.
			boxes.Add(new KwSkinBox(local, new Vector3(0f, unit.x, unit.y), new Vector3(0f, up.x, up.y), new Vector3(outward, 0f, 0f), new Vector3(0.1f, rise, along.magnitude + Board)));
		}
	}
}
