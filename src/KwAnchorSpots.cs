using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
	// A place for a chock or a hawse pipe on a hull, with its inner and
	// outer faces and its distance from the drum.
	public sealed class KwAnchorSpot
	{
		public const float Lip = 0.07f;
		public const float PipeLip = 0.07f;
		public const float Rise = 0.08f;

		public KwAnchorSpot(KwAnchorHull hull, bool pipe, bool railed,
			Vector3 at, Vector3 outward, float inset, float outset)
		{
			Hull = hull;
			Pipe = pipe;
			Railed = railed;
			At = at;
			Outward = outward;
			Along = new Vector3(-outward.y, outward.x, 0f);
			Inset = inset;
			Outset = outset;
			// A pipe passes through the wall, so it gets no rise; a chock sits Rise higher on the
			// sheer.
			var rise = pipe ? 0f : Rise;
			var lip = pipe ? PipeLip : Lip;
			// The inner and outer faces lie past the inset and outset by the lip. With inset 0.08
			// and lip 0.07, Inner is 0.15 inboard of At.
			Inner = at - outward * (inset + lip) +
				new Vector3(0f, 0f, rise);
			Outer = at + outward * (outset + lip) + new Vector3(0f, 0f, rise);
			// Estimate is the straight-line distance from the inner face to the drum top; it is
			// the lower bound used to rank spots.
			Estimate = (Inner - KwAnchorRoute.DrumTop).magnitude;
		}

		public KwAnchorHull Hull { get; }
		public bool Pipe { get; }
		public bool Railed { get; }
		public Vector3 At { get; }
		public Vector3 Outward { get; }
		public Vector3 Along { get; }
		public float Inset { get; }
		public float Outset { get; }
		public Vector3 Inner { get; }
		public Vector3 Outer { get; }
		public float Estimate { get; }
		public float Penalty { get; set; }
		/// <summary>
		/// Spots are sorted by Least, so a railing's hook penalty can push a nearer spot behind a
		/// farther one.
		/// </summary>
		public float Least => Estimate + Penalty;
	}

	public static class KwAnchorSpots
	{
		public const float Reach = 12f;
		public const float EmptyHook = 0.25f;
		public const float HookCost = 1.5f;

		const float Step = 0.1f;
		// How far a chock keeps from a railing post.
		public const float PostGap = 0.18f;
		const float Narrowest = 0.40f;
		const float HookGap = 0.55f;
		const float RibGap = 0.17f;
		const float OpeningGap = 0.45f;
		const float Hangs = 1.28f;
		const float FrameRoom = 0.17f;
		const float Corner = 0.35f;
		const float Middle = 0.6f;
		// The height at which a hawse pipe is tried through the walls.
		const float PipeHigh = 0.5f;
		const float PipeRoom = 0.22f;

		public static List<KwAnchorSpot> Chocks(KwAnchorShip ship)
		{
			var spots = new List<KwAnchorSpot>();
			foreach (var hull in ship.Hulls)
			{
				// Along each sheer strake where a chock can be seated.
				foreach (var side in new[] { 1f, -1f })
					Sheer(ship, hull, side, spots);
				// And across each flat end of the hull.
				foreach (var far in new[] { false, true })
					Transom(hull, far, spots);
			}
			return Nearest(spots);
		}

		public static List<KwAnchorSpot> Pipes(KwAnchorShip ship)
		{
			var spots = new List<KwAnchorSpot>();
			foreach (var hull in ship.Hulls)
			{
				// Pipe positions are tried every 0.2 along the hull, twice the chock step.
				foreach (var side in new[] { 1f, -1f })
					for (var x = hull.From + Step;
						x <= hull.To - Step; x += 0.2f)
					{
						var s = PipeAt(ship, hull, side, x);
						if (s != null) spots.Add(s);
					}
			}
			return Nearest(spots);
		}

		// A hawse pipe at x on this side, where the wall there is free.
		public static KwAnchorSpot PipeAt(KwAnchorShip ship, KwAnchorHull hull, float side, float x)
		{
			var high = hull.Pose.Local(new Vector3(0f, 0f, PipeHigh)).z;
			return Free(ship, hull, side, x, high) ? Pipe(ship, hull, side, x, high) : null;
		}

		// A chock at x on this side's sheer, wherever it falls.
		public static KwAnchorSpot Abeam(KwAnchorShip ship, KwAnchorHull hull, float side, float x)
		{
			var sheer = hull.Sheer(x);
			var stand = hull.Pose.Out(new Vector3(x, side * sheer.x, sheer.y));
			return Chock(hull, side, x, Railing(ship, stand, out _, out _) != null);
		}

		static List<KwAnchorSpot> Nearest(List<KwAnchorSpot> spots)
		{
			// Spots beyond Reach from the drum are dropped before sorting; an empty list comes
			// back empty.
			spots.RemoveAll(s => s.Estimate > Reach);
			spots.Sort((a, b) => a.Least.CompareTo(b.Least));
			return spots;
		}

		// A chock at each usable place along one side's sheer.
		static void Sheer(KwAnchorShip ship, KwAnchorHull hull, float side,
			List<KwAnchorSpot> spots)
		{
			foreach (var x in Places(ship, hull, side))
			{
				var s = ChockAt(ship, hull, side, x);
				if (s != null) spots.Add(s);
			}
		}

		static List<float> Places(KwAnchorShip ship, KwAnchorHull hull,
			float side)
		{
			var places = new List<float>();
			for (var x = hull.From + Step; x <= hull.To - Step; x += Step)
				places.Add(x);
			foreach (var rail in ship.Rails)
				foreach (var post in rail.Posts())
				{
					var at = hull.Pose.Local(post);
					foreach (var x in new[]
					{
						at.x - PostGap - 0.002f,
						at.x + PostGap + 0.002f
					})
						if (Mathf.Sign(at.y) == side && x > hull.From + 0.05f &&
							x < hull.To - 0.05f) places.Add(x);
				}
			return Apart(places);
		}

		public static List<float> Apart(List<float> places)
		{
			places.Sort();
			var apart = new List<float>(places.Count);
			foreach (var x in places)
				if (apart.Count == 0 || x - apart[apart.Count - 1] > 0.01f)
					apart.Add(x);
			return apart;
		}

		static KwAnchorSpot ChockAt(KwAnchorShip ship, KwAnchorHull hull,
			float side, float x)
		{
			var sheer = hull.Sheer(x);
			// Sheers narrower than Narrowest are skipped, as are places at a rib or an opening.
			if (sheer.x < Narrowest || !Free(ship, hull, side, x, sheer.y))
				return null;
			var stand = hull.Pose.Out(new Vector3(x, side * sheer.x, sheer.y));
			// None where a cabin stands over the sheer.
			if (ship.Cabins.Exists(c => c.Raises(stand))) return null;
			// None beside a railing's post; otherwise a railing adds its
			// hooking cost.
			var rail = Railing(ship, stand, out var along, out var y);
			if (rail != null && rail.Near(along, PostGap)) return null;
			var spot = Chock(hull, side, x, rail != null);
			spot.Penalty = rail != null
				? rail.Hooked(along, y, HookGap, EmptyHook, HookCost) : 0f;
			return spot;
		}

		static KwAnchorSpot Chock(KwAnchorHull hull, float side, float x,
			bool railed)
		{
			var sheer = hull.Sheer(x);
			// Outward across the sheer, square to the hull's run.
			var outward = new Vector2(-hull.Slope(x), side).normalized;
			// The chock sits on the highest sheer under its width; railed,
			// it stands higher still.
			var stand = (railed ? 0.06f : 0.08f) + 0.07f;
			var top = sheer.y;
			foreach (var radius in new[] { outward.x * stand, -outward.x * stand })
				top = Mathf.Max(top, hull.Sheer(Mathf.Clamp(x + radius,
					hull.From, hull.To)).y);
			// A railed chock is raised a further 0.12 above the highest sheer it spans.
			top += railed ? 0.12f : 0f;
			var at = hull.Pose.Out(new Vector3(x, side * sheer.x, top));
			var a = Level(hull.Pose.Way(new Vector3(outward.x, outward.y, 0f)));
			return railed
				? new KwAnchorSpot(hull, false, true, at, a,
					0.06f, 0.06f)
				: new KwAnchorSpot(hull, false, false, at, a,
					0.08f, 0.025f);
		}

		// On a flat end of the hull, chocks across it, clear of its corners
		// and its middle.
		static void Transom(KwAnchorHull hull, bool far, List<KwAnchorSpot> spots)
		{
			if (!hull.Flat(far)) return;
			var station = hull.End(far);
			var half = station.Half[station.Half.Length - 1];
			var across = Level(hull.Pose.Way(
				new Vector3(far ? 1f : -1f, 0f, 0f)));
			// Spots run across the transom, keeping Corner clear of each edge and Middle clear of
			// the centreline.
			for (var y = -(half.x - Corner); y <= half.x - Corner; y += Step)
				if (Mathf.Abs(y) >= Middle)
					spots.Add(new KwAnchorSpot(hull, false, false,
						hull.Pose.Out(new Vector3(station.X, y, half.y)),
						across, 0.08f, 0.025f));
		}

		// A hawse pipe through the wall well below the sheer, or through the
		// sheer where a cabin stands over it high enough.
		static KwAnchorSpot Pipe(KwAnchorShip ship, KwAnchorHull hull,
			float side, float x, float z)
		{
			var sheer = hull.Sheer(x);
			var at = hull.Pose.Out(new Vector3(x, side * sheer.x, sheer.y));
			// A pipe goes through the wall only where the try height lies at least PipeRoom below
			// the sheer. Otherwise it needs a cabin whose top clears it by PipeRoom.
			var over = z < sheer.y - PipeRoom;
			var cabin = !over && ship.Cabins.Exists(c => c.Raises(at) &&
				c.Height(at) + (z - sheer.y) < c.Top - PipeRoom);
			if (!over && !cabin) return null;
			// From the inboard face of the wall to its outboard face.
			var nearer = over ? hull.Inside(x, z) : sheer.x - 0.08f;
			var outer = over ? hull.Outside(x, z) : sheer.x + 0.025f;
			// A cabin's walls there widen the faces.
			Widen(ship, hull, hull.Pose.Out(
				new Vector3(x, side * (nearer + outer) / 2f, z)),
				ref nearer, ref outer);
			// Pipes whose inner face lies within 0.2 of the centreline are rejected.
			if (nearer <= 0.2f) return null;
			// Outward from the wall, level.
			var tangent = new Vector2(
				-(over ? (hull.Outside(x + 0.05f, z) -
					hull.Outside(x - 0.05f, z)) / Step : hull.Slope(x)),
				side).normalized;
			var i = hull.Pose.Out(new Vector3(x, side * (nearer + outer) / 2f, z));
			var a = Level(hull.Pose.Way(new Vector3(tangent.x, tangent.y, 0f)));
			return new KwAnchorSpot(hull, true, false, i, a,
				(outer - nearer) / 2f, (outer - nearer) / 2f);
		}

		static void Widen(KwAnchorShip ship, KwAnchorHull hull, Vector3 middle,
			ref float inner, ref float outer)
		{
			foreach (var cabin in ship.Cabins)
			{
				var faces = cabin.Faces(middle);
				if (faces == null) continue;
				var p = faces.Value;
				// Cabin walls can only move the inner face inward and the outer face outward.
				inner = Mathf.Min(inner,
					Mathf.Abs(hull.Pose.Local(p.Item1).y));
				outer = Mathf.Max(outer,
					Mathf.Abs(hull.Pose.Local(p.Item2).y));
			}
		}

		static bool Free(KwAnchorShip ship, KwAnchorHull hull, float side,
			float x, float top)
		{
			foreach (var rib in ship.Ribs)
				if (Mathf.Abs(hull.Pose.Local(rib).x - x) < RibGap)
					return false;
			// A positive side is matched to the "p" wall and a negative side to the "s" wall.
			return !Opened(hull.Openings, side > 0f ? "p" : "s", x, top);
		}

		// Whether an opening in this wall meets a place at x and height top.
		public static bool Opened(List<KwOpening> openings, string wall, float x, float top) =>
			openings.Exists(o => o.Wall == wall && Meets(o, x, top));

		// Whether this opening lies where a place at x and height top
		// would be, including its frame, a lid hanging and a shutter's
		// leaves open.
		static bool Meets(KwOpening o, float x, float top)
		{
			// A shutter hinges at the window's side, so its leaves stand
			// open beyond that side and ask room there too.
			var beyond = o.Cover == "shutters" ? o.Width / 2f : 0f;
			// A lid or an upward cover adds its own height above.
			var hang = o.Cover == "up" || o.Cover == "lid" ? o.Height : 0f;
			// Openings keep OpeningGap sideways, and more where shutters open. Vertically, an
			// opening reaching within Hangs below the place is still counted, so hanging lids and
			// fittings are kept clear.
			return x > o.U0 - beyond - OpeningGap &&
				x < o.U1 + beyond + OpeningGap &&
				o.Top + hang + FrameRoom > top - Hangs &&
				o.Sill - FrameRoom < top + FrameRoom;
		}

		// The first railing covering the point, with the point's position
		// along it and across it.
		static KwAnchorRail Railing(KwAnchorShip ship, Vector3 at,
			out float along, out float y)
		{
			along = 0f;
			y = 0f;
			foreach (var rail in ship.Rails)
				if (rail.Covers(at, out along, out y)) return rail;
			return null;
		}

		// A direction laid flat.
		static Vector3 Level(Vector3 way) =>
			new Vector3(way.x, way.y, 0f).normalized;
	}
}
