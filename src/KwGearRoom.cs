using UnityEngine;

namespace Broadside
{
    // <summary>The walkable shell of a cabin in the way of a run: its deck up to
    // its roof, inside its side walls and clear of its posts. Walking through a
    // gear room is walking under its roof.</summary>
    internal sealed class KwGearRoom
    {
        // This close above a roof is the roof's own deck; at and past it is the
        // body's head room. A deck is first built at the roof's own height, which
        // the brief later moves down by its little checking margin, and the few
        // centimetres between those two heights must stay in the room above, or
        // its minimum height would start above the first container corner and
        // every foot and step inside it would fail.
        private const float OnTop = 0.06f, Grain = 0.02f;
        private readonly KwGearPose pose;
        private readonly KwCabinSpec spec;
        private readonly System.Collections.Generic.List<System.Collections.Generic.List<Vector3>> posts;
        private readonly float aft, fore, sign;
        // The wall reach at a place, per side, on a grid of Grain steps, worked
        // out the first time the place is asked for and looked up after that.
        private readonly System.Collections.Generic.Dictionary<(bool, int, int), float> reaches =
            new System.Collections.Generic.Dictionary<(bool, int, int), float>();

        public KwGearRoom(KwGearCabin cabin)
        {
            Cabin = cabin;
            pose = cabin.Pose;
            spec = cabin.Spec;
            posts = KwCabinPosts.Of(spec);
            // Each end pulls in from the cabin's outline: 0.08 at a closed end, the OnTop 0.06 at
            // an open one, so the walkable length is the span minus those two set-backs.
            float back = spec.X0 + End(spec.Back), front = spec.X1 - End(spec.Front);
            // The longitudinal locals at the two ends, which out of them is
            // aft, and to which end the places count up: locals by ship
            // positions, so fore is where the bow is.
            sign = pose.Out(new Vector3(spec.X0, 0f, spec.Floor)).x
                <= pose.Out(new Vector3(spec.X1, 0f, spec.Floor)).x ? 1f : -1f;
            (aft, fore) = sign > 0f ? (back, front) : (front, back);
            // Floor and Top are ship heights read at the X0 end only, so they hold for the whole
            // room only while the pose keeps the cabin level.
            Floor = pose.Out(new Vector3(spec.X0, 0f, spec.Floor)).z;
            Top = pose.Out(new Vector3(spec.X0, 0f, spec.Top)).z;
        }

        public KwGearCabin Cabin { get; }
        public float Floor { get; }
        public float Top { get; }
        // No element's height is taken too near a cabin's roof.
        public float Under => Top - 0.08f;
        public float Length => Mathf.Abs(fore - aft);

        // Closed ends retire a little further than open ones.
        private float End(KwCabinEnd end) => KwCabinOutline.Closed(spec, end) ? 0.08f : OnTop;

        // Whether a point lies inside this cabin's footprint at its roof's height.
        public bool Covers(float x, float y)
        {
            Vector3 r = pose.Local(new Vector3(x, y, Top));
            if (r.x < spec.X0 || r.x > spec.X1) return false;
            return r.y < KwCabinOutline.Reach(spec, spec.Left, r.x, spec.Top)
                && -r.y < KwCabinOutline.Reach(spec, spec.Right, r.x, spec.Top);
        }

        // Whether a sampled point is that roof's own deck.
        public bool OnRoof(Vector3 p) =>
            Mathf.Abs(p.z - Top) < OnTop && Covers(p.x, p.y);

        public bool Free(Vector3 p, float margin, bool through = false)
        {
            Vector3 r = pose.Local(p);
            // Points above the roof's clearance count as blocked unless the caller asks to pass
            // through, and the margin shrinks the usable length at both ends, so a margin over
            // half the length frees nothing.
            if ((!through && r.z > spec.Top - 0.08f - margin)
                || r.x < Mathf.Min(aft, fore) + margin || r.x > Mathf.Max(aft, fore) - margin) return false;
            // The side walls are read at a height clamped between just above
            // the deck and just under the roof.
            float midZ = Mathf.Clamp(r.z, spec.Floor + 0.05f, spec.Top - 0.08f);
            if (r.y > Side(true, r.x, midZ) - margin || -r.y > Side(false, r.x, midZ) - margin) return false;
            return !InPost(r, margin);
        }

        public Vector3 Point(float along, float across, float z)
        {
            // Along counts from the aft end toward the bow whichever way the cabin's locals run;
            // the height comes from z alone, not from the pose.
            Vector3 o = pose.Out(new Vector3(aft + sign * along, across, spec.Floor));
            return new Vector3(o.x, o.y, z);
        }

        // Length from the aft end and across from the centreline, at the
        // roof's height.
        public Vector2 Plan(float x, float y)
        {
            Vector3 r = pose.Local(new Vector3(x, y, Top));
            // This undoes Point: with sign -1 a local x one unit short of aft plans as one unit
            // along.
            return new Vector2(sign * (r.x - aft), r.y);
        }

        // The tightest reach of one side wall over the walkable levels, from
        // just above the deck to just under the roof.
        public float Reach(bool left, float along)
        {
            float x = aft + sign * along, reach = float.MaxValue;
            // Sampling in 0.4 steps can skip the last level, so the level just under the roof is
            // read again; a roof under 0.13 above the deck leaves only that one reading.
            for (float z = spec.Floor + 0.05f; z < spec.Top - 0.08f; z += 0.4f) reach = Mathf.Min(reach, Side(left, x, z));
            return Mathf.Min(reach, Side(left, x, spec.Top - 0.08f));
        }

        public Vector3 AftWay => Way(new Vector3(-sign, 0f, 0f));
        public Vector3 SideWay(bool left) => Way(new Vector3(0f, left ? 1f : -1f, 0f));
        private Vector3 Way(Vector3 kit)
        {
            Vector3 d = pose.Out(kit) - pose.Out(Vector3.zero);
            // The way is flattened and normalised, so a tilted pose still gives a level unit
            // direction.
            return new Vector3(d.x, d.y, 0f).normalized;
        }

        private float Side(bool left, float x, float z)
        {
            // Places are snapped to the 0.02 grid before the outline is read, so calls within
            // about a centimetre share one cached reach, and the reach comes from the snapped
            // place, not the exact one.
            var key = (left, Mathf.RoundToInt(x / Grain), Mathf.RoundToInt(z / Grain));
            if (reaches.TryGetValue(key, out float hole)) return hole;
            KwCabinSide side = left ? spec.Left : spec.Right;
            float at = KwCabinOutline.Reach(spec, side, key.Item2 * Grain, key.Item3 * Grain);
            // A side at the hull keeps its full reach; any other side gives
            // up the little OnTop margin.
            float hole_ = at - (side.AtHull ? 0f : OnTop);
            reaches[key] = hole_;
            return hole_;
        }

        private bool InPost(Vector3 k, float margin)
        {
            // A post blocks a square of 0.12 plus margin around its nearest step, not a circle,
            // and only between its lowest and highest step widened by the margin; the steps must
            // run lowest first for that range to hold.
            float r = 0.12f + margin;
            foreach (var column in posts)
            {
                if (column.Count == 0 || k.z < column[0].z - margin || k.z > column[column.Count - 1].z + margin) continue;
                // The column's step nearest to the point in height.
                Vector3 n = column[0];
                foreach (Vector3 step in column)
                    if (Mathf.Abs(step.z - k.z) < Mathf.Abs(n.z - k.z)) n = step;
                if (Mathf.Abs(k.x - n.x) < r && Mathf.Abs(k.y - n.y) < r) return true;
            }
            return false;
        }
    }

    // <summary>Every building cabin's walkable shell under one wheel, tiered up to
    // its top, and the few solids the walker doesn't leave: the openings of the
    // chained cabins and of the ship's other pieces, and the windlasses.</summary>
    internal sealed class KwGearRooms
    {
        private const float Level = 0.06f;
        private const float Windlass = 0.55f, WindlassHigh = 0.95f;
        private const float Box = 0.12f;   // the walker's side, and its reach one step up
        private const int Most = 4;
        private readonly KwGearShip ship;
        private readonly System.Collections.Generic.List<KwGearKeepOut> keep
            = new System.Collections.Generic.List<KwGearKeepOut>();
        private readonly System.Collections.Generic.List<(Vector2 at, float low, float high)> windlasses
            = new System.Collections.Generic.List<(Vector2, float, float)>();
        private readonly System.Collections.Generic.List<KwGearCeiling> ceilings
            = new System.Collections.Generic.List<KwGearCeiling>();
        public System.Collections.Generic.List<KwGearRoom> Chain { get; }
        public float Floor => Chain[0].Floor;
        public KwGearCeiling Ceiling(int i) => ceilings[i];

        // The room whose roof carries the wheel, highest first, then every
        // built cabin whose roof is the deck of the one above, up to four
        // rooms, lowest first. No cabin roof under the wheel means none.
        public static KwGearRooms? Under(KwGearShip ship, Vector3 wheel)
        {
            // Unbuilt cabins never join a chain, even when they stand under the wheel.
            var rooms = ship.Cabins.FindAll(c => c.Spec.Unbuilt == null)
                .ConvertAll(c => new KwGearRoom(c));
            KwGearRoom? top = null;
            // When roofs overlap under the wheel the highest one wins; ties keep the first found.
            foreach (KwGearRoom r in rooms) if (r.OnRoof(wheel) && (top == null || r.Top > top.Top)) top = r;
            if (top == null) return null;
            var chain = new System.Collections.Generic.List<KwGearRoom> { top };
            // Rooms go in at the front, so the chain ends lowest first with the wheel's room last;
            // at most four rooms, so a fifth cabin lower down is left out.
            for (KwGearRoom? r = Below(rooms, top); r != null && chain.Count < Most; r = Below(rooms, r)) chain.Insert(0, r);
            return new KwGearRooms(ship, chain);
        }

        private KwGearRooms(KwGearShip ship, System.Collections.Generic.List<KwGearRoom> chain)
        {
            this.ship = ship;
            Chain = chain;
            foreach (KwGearRoom r in chain) ceilings.Add(new KwGearCeiling(this, r));
            // The openings of the chained cabins, then the ship's other pieces.
            foreach (KwGearCabin c in ship.Cabins)
            {
                // Only the chained cabins add their openings here; the ship's other pieces are
                // added after, in Take.
                if (!chain.Exists(r => r.Cabin == c)) continue;
                KwGearKeepOut.Of(c.Pose, KwOpeningSurfaces.Cabin(c.Spec), keep);
            }
            foreach ((KwGearPose pose, string prefab, string saved) in ship.Others)
                Take(pose, prefab, saved);
        }

        private static KwGearRoom? Below(System.Collections.Generic.List<KwGearRoom> rooms, KwGearRoom upper)
        {
            Vector3 middle = upper.Point(upper.Length / 2f, 0f, upper.Floor);
            // A cabin lies below when its roof is within 0.06 of this floor and it covers the
            // midpoint of this room's length on the centreline; an offset cabin that misses that
            // point breaks the chain.
            return rooms.Find(r => r != upper && Mathf.Abs(r.Top - upper.Floor) < Level
                && r.Covers(middle.x, middle.y));
        }

        private void Take(KwGearPose pose, string prefab, string saved)
        {
            // A windlass: a solid the walker crosses like any wall, from its
            // base up to WindlassHigh above it.
            if (KwAnchor.Is(prefab))
            {
                // The windlass is kept in kit coordinates; its height band runs from its base up
                // 0.95.
                Vector3 at = KwMesh.ToKit(pose.Position);
                windlasses.Add((new Vector2(at.x, at.y),
                    at.z, at.z + WindlassHigh));
                return;
            }
            KwGearKeepOut.Of(pose, KwOpeningSurfaces.Of("planking", saved), keep);
        }

        // Whether a point is clear: outside every room, or free inside its
        // room and away from every opening.
        public bool Clear(Vector3 p, float margin, bool through = false)
        {
            // Rooms are tried lowest first, and a point between a floor and 0.08 under its roof
            // belongs to that room; a point in no room counts as clear.
            KwGearRoom? room = Chain.Find(r => p.z >= r.Floor && p.z < r.Under);
            return room == null || (room.Free(p, margin, through) && !ByOpening(p, margin));
        }

        public bool ByOpening(Vector3 p, float margin)
        {
            foreach (KwGearKeepOut o in keep)
                if (o.Holds(p, margin)) return true;
            return false;
        }

        // Whether a stance's nine probes all stand inside the hull.
        public bool Inboard(Vector3 foot)
        {
            foreach (float dx in new[] { -Box, 0f, Box })
                foreach (float dy in new[] { -Box, 0f, Box })
                    if (Mathf.Abs(foot.y) + Box > ship.Inside(
                        new Vector3(foot.x + dx, foot.y, foot.z + dy))) return false;
            return true;
        }

        public bool Blocked(Vector3 a, Vector3 b)
        {
            if (ship.Blocked(a, b)) return true;
            float low = Mathf.Min(a.z, b.z), high = Mathf.Max(a.z, b.z);
            foreach (var (at, bLow, bHigh) in windlasses)
                if (high >= bLow && low <= bHigh
                    && Across(at, new Vector2(a.x, a.y), new Vector2(b.x, b.y)) < Windlass) return true;
            return false;
        }

        // Distance from a plan point to the nearest part of a segment.
        private static float Across(Vector2 at, Vector2 p, Vector2 q)
        {
            Vector2 d = q - p;
            // A step shorter than about a millimetre is treated as the point at its start.
            float t = d.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(at - p, d) / d.sqrMagnitude);
            return (p + d * t - at).magnitude;
        }
    }
}
