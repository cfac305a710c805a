using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
	/// <summary>
	/// The floor probe for a carriage on its carrier. A ray goes down from each foot. When it misses, a
	/// four-point tread around that foot is tried and the highest floor any of them reaches is used.
	/// Only colliders that belong to the carrier count, and never the cannon's own.
	/// </summary>
	public sealed class KwDeckFloor
	{
		// How far above and below the expected floor a probe reaches, the least upward share a walkable
		// normal must have, and how far the tread reaches along and across the heading.
		private const float Above = 0.5f;
		private const float Below = 0.5f;
		private const float Walkable = 0.7f;
		private const float Span = 0.06f;
		private const float Wide = 0.05f;
		private readonly Transform ship;      // the carrier, parent of the cannon
		private readonly Transform cannon;    // its own colliders never count
		private readonly Rigidbody body;
		private readonly (Vector3 Centre, Vector3 Half)[] rooms; // boxes the carriage fills, in its local space
		private readonly HashSet<Collider>[] inside;  // what each room already held when it settled
		private readonly RaycastHit[] hits = new RaycastHit[24];
		private readonly Collider[] found = new Collider[64];

		public KwDeckFloor(Transform ship, Transform cannon, KwShipSpec spec, KwArmDef def)
		{
			this.ship = ship;
			this.cannon = cannon;
			body = ship.GetComponent<Rigidbody>();
			rooms = Rooms(spec, def);
			inside = new[] { new HashSet<Collider>(), new HashSet<Collider>() };
			// The masks are static and filled by the first instance only; later instances keep
			// them.
			floors = floors != 0 ? floors : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
			// Blocking also counts non-solid pieces and hitboxes, which the floor probe ignores.
			walls = walls != 0 ? walls : floors | LayerMask.GetMask("piece_nonsolid", "hitbox");
		}

		/// <summary>
		/// Where the carrier is: its rigidbody's pose when it has one, otherwise its transform's.
		/// </summary>
		public (Vector3 At, Quaternion Turn) Pose => body != null ? (body.position, body.rotation) : (ship.position, ship.rotation);

		/// <summary>
		/// The two boxes the carriage fills: the trucks and brackets from rear to front and up to the
		/// bed, and the barrel from the bracket front out to the muzzle.
		/// </summary>
		public static (Vector3 Centre, Vector3 Half)[] Rooms(KwShipSpec spec, KwArmDef def)
		{
			// The rear reaches to whichever is further back, the bracket end or the rear truck's
			// back edge.
			var back = Mathf.Min(spec.BracketRear, spec.RearAxle - spec.Rear);
			var front = Mathf.Max(spec.BracketFront, spec.FrontAxle + spec.Front);
			// The box stops 0.02 above bed height plus the under offset, so the barrel room above
			// it starts separately.
			var top = spec.Height + spec.Under.y + 0.02f;
			var barrel = spec.TrunnionX + def.Muzzle.x;
			// The barrel room is 0.85 of the under offset each way around the bore line, narrower
			// than the bore spacing it came from.
			var between = spec.Under.y * 0.85f;
			// The truck room starts at Span above the deck, so deck boards under the trucks do not
			// count as blocking.
			return new[] { Room(new Vector3(back, -spec.TruckOut, Span), new Vector3(front, spec.TruckOut, top)),
				Room(new Vector3(spec.BracketFront, -between, spec.Height - between), new Vector3(barrel, between, spec.Height + between)) };
		}

		private static (Vector3, Vector3) Room(Vector3 a, Vector3 b) {
			var c = KwMesh.ToUnity((a + b) / 2);
			var h = KwMesh.ToUnity(b - a);
			// Halves are made positive because ToUnity may flip an axis, leaving a negative size.
			return (c, new Vector3(Mathf.Abs(h.x), Mathf.Abs(h.y), Mathf.Abs(h.z)) / 2);
		}

		private static int floors, walls;

		/// <summary>
		/// The floor under a foot, as close under <paramref name="now"/> as one goes, or false when no
		/// floor lies within <see cref="Span"/> below it.
		/// </summary>
		public bool Height(Vector3 foot, Vector3 ahead, float now, out float height) {
			height = Probe(foot, now);
			var step = ahead * Span;
			var side = KwCartMath.Side(ahead) * Wide;
			// The tread is only tried while the centre ray found nothing within Span below now;
			// any tread point that does stops the search.
			for (int i = 0; i < Tread.Length && height < now - Span; i++)
				height = Mathf.Max(height, Probe(foot + step * Tread[i].x + side * Tread[i].y, now));
			return height >= now - Span;
		}

		/// <summary>
		/// The floor under one point, in the carrier's local space: the highest hit that is walkable,
		/// belongs to the carrier, and is no higher than <see cref="Span"/> above <paramref name="now"/>.
		/// </summary>
		private float Probe(Vector3 foot, float now) {
			var (at, turn) = Pose;
			var up = turn * Vector3.up;
			// The ray starts Above over the expected floor and runs Above + Below, so it covers
			// now - 0.5 to now + 0.5.
			var n = Physics.RaycastNonAlloc(at + turn * new Vector3(foot.x, now + Above, foot.z), -up, hits, Above + Below, floors, QueryTriggerInteraction.Ignore);
			var height = float.MinValue;
			for (int i = 0; i < n; i++) {
				var hit = hits[i];
				// The hit's height in the carrier's space, taken from the ray's start height
				// rather than hit.point, so a tilted carrier still gives the local height.
				var level = now + Above - hit.distance;
				// Floors higher than Span above the current height are steps too tall to climb
				// onto and are passed over.
				if (level > height && level <= now + Span && Vector3.Dot(hit.normal, up) >= Walkable && Ours(hit.collider))
					height = level;
			}
			// float.MinValue means nothing counted; Height then reports no floor.
			return height;
		}

		/// <summary>
		/// Whether the carriage laid at (<paramref name="at"/>, <paramref name="turn"/>) in local space
		/// would overlap a collider of the carrier that its rooms did not already hold.
		/// </summary>
		public bool Blocked(Vector3 at, Quaternion turn) {
			for (var r = 0; r < rooms.Length; r++)
				for (int i = Overlap(r, at, turn), n = 0; n < i; n++)
					if (Ours(found[n]) && !inside[r].Contains(found[n])) return true;
			return false;
		}

		/// <summary>
		/// Records what each room holds where the carriage came to rest, so that it is not counted as
		/// blocking later.
		/// </summary>
		public void Settle(Vector3 at, Quaternion turn) {
			for (var r = 0; r < rooms.Length; r++) {
				// Cleared before refilling so what it touched at earlier poses is forgotten.
				inside[r].Clear();
				for (int i = Overlap(r, at, turn), n = 0; n < i; n++)
					if (Ours(found[n])) inside[r].Add(found[n]);
			}
		}

		/// <summary>
		/// What room <paramref name="room"/> would overlap laid at (<paramref name="at"/>,
		/// <paramref name="turn"/>) in local space, left in <see cref="found"/>; returns how many.
		/// </summary>
		private int Overlap(int room, Vector3 at, Quaternion turn) {
			var (origin, rotation) = Pose;
			var (centre, extent) = rooms[room];
			// Both the room centre and its turn are carried through the carriage pose and then the
			// carrier pose into world space.
			return Physics.OverlapBoxNonAlloc(origin + rotation * (at + turn * centre), extent, found, rotation * turn, walls, QueryTriggerInteraction.Ignore);
		}

		private bool Ours(Collider collider) =>
			collider != null && !collider.transform.IsChildOf(cannon) && (body != null ? collider.attachedRigidbody == body : collider.transform.IsChildOf(ship));

		private static readonly Vector2[] Tread = { Vector2.right, Vector2.left, Vector2.up, Vector2.down };
	}

	/// <summary>
	/// Moves a carriage across its carrier's deck after a hauler, capped per step in distance and turn,
	/// and only onto poses where every truck finds a floor and nothing blocks it. The owner records the
	/// new local pose on the object's ZDO.
	/// </summary>
	public sealed class KwDeckHaul
	{
		private const float Every = 0.1f;         // how often the owner records where the carriage has come to
		private const float MostStep = 0.05f;     // metres moved in one step at most
		/// <summary>
		/// 180 / 60 = 3 degrees.
		/// </summary>
		private const float MostTurn = Mathf.PI / 60f;  // radians turned in one step at most: three degrees
		private const float Slack = 0.25f;        // how far the hauler may stray from the handle before the leash holds

		private readonly KwArmTow tow;
		private readonly KwShipSpec spec;
		private KwDeckFloor floor;
		private KwDeckPose pose;  // where the carriage currently is
		private bool moved;

		// Scratch for one step's feet, the floor heights last accepted per foot, and the heights being tried.
		private readonly Vector3[] feet = new Vector3[4];
		private readonly float[] heights = new float[4];
		private readonly float[] tried = new float[4];
		/// <summary>
		/// Below zero so the first write is never held back by Every.
		/// </summary>
		private float writtenAt = -1f;

		public KwDeckHaul(KwArmTow tow, KwShipSpec spec) {
			this.tow = tow;
			this.spec = spec;
		}

		private Transform Self => tow.Arm.transform;
		private Transform Ship => Self.parent;

		public void Begin()
		{
			var floor = this.floor = new KwDeckFloor(Ship, Self, spec, tow.Arm.Def);
			// The heading is taken flat from the carriage's forward; pitch and roll are rebuilt
			// from the floors.
			pose = KwDeckMath.From(Self.localPosition, Self.localRotation * Vector3.forward);
			KwDeckMath.Feet(pose, spec, feet);
			for (var i = 0; i < feet.Length; i++)
				heights[i] = floor.Height(feet[i], pose.Ahead, pose.At.y, out var h) ? h : pose.At.y;
			// What the carriage already touches where it stands is not counted as blocking.
			floor.Settle(Self.localPosition, Self.localRotation);
			moved = false;
		}

		public void Step(Player hauler, float dt)
		{
			if (floor == null) return;
			var at = Ship.InverseTransformPoint(hauler.transform.position);
			var reach = -KwMesh.ToUnity(spec.Handle).z;   // how far behind the axle the handle is
			// Both caps apply: at spec.Top 1 m/s and dt 0.02 the step is 0.02, but a long frame
			// still stops at 0.05.
			var most = Mathf.Min(spec.Top * dt, MostStep);
			var turn = Mathf.Min(spec.Spin * Mathf.Deg2Rad * dt, MostTurn);
			var next = KwDeckMath.Follow(pose, at, reach, most, turn);
			if (!KwDeckMath.Same(next, pose))
				// When the full move finds no floor or is blocked, try it first without the push, then
				// without the turn.
				moved |= Try(next) || Try(new KwDeckPose { At = pose.At, Ahead = next.Ahead }) || Try(new KwDeckPose { At = next.At, Ahead = pose.Ahead });
			Write(false);
		}

		public void End()
		{
			Write(true);
			// Clearing floor makes Step and Leash do nothing until Begin is called again.
			floor = null;
		}

		/// <summary>
		/// The hauler's walk, limited by the carriage: the part the carriage lets through, less any pull
		/// away from the handle once the hauler is further than <see cref="Slack"/> from it.
		/// </summary>
		public Vector3 Leash(Player hauler, Vector3 walk) {
			if (floor == null) return walk;
			var ahead = Ship.InverseTransformDirection(walk);
			var drag = KwCartMath.Pushed(ahead, pose.Ahead);
			var pull = Ship.InverseTransformPoint(hauler.transform.position) - KwDeckMath.Handle(pose, spec);
			pull.y = 0f;
			// Inside Slack the hauler walks freely; beyond it only the part of the walk going
			// further away is taken off.
			var taut = pull.magnitude > Slack ? Vector3.Dot(drag, pull.normalized) : 0f;
			if (taut > 0f) drag -= pull.normalized * taut;
			return Ship.TransformDirection(drag);
		}

		/// <summary>
		/// Takes the pose if every truck finds a floor near its current height, the carriage can rest on
		/// those four heights, and nothing blocks it there.
		/// </summary>
		private bool Try(in KwDeckPose next) {
			if (KwDeckMath.Same(next, pose)) return false;
			var floor = this.floor;
			KwDeckMath.Feet(next, spec, feet);
			for (int i = 0; i < feet.Length; i++)
				if (!floor.Height(feet[i], next.Ahead, heights[i], out tried[i])) return false;
			if (!KwDeckMath.Rest(next, tried, spec, out var at, out var turn) || floor.Blocked(at, turn)) return false;
			pose = new KwDeckPose { At = at, Ahead = next.Ahead };
			// Only copied once the pose is taken, so a refused try leaves the last heights in
			// place.
			System.Array.Copy(tried, heights, heights.Length);
			Self.SetLocalPositionAndRotation(at, turn);
			floor.Settle(at, turn);
			return true;
		}

		/// <summary>
		/// Records where the carriage has come to rest, at most every <see cref="Every"/> seconds unless
		/// <paramref name="now"/>, and only on the owner.
		/// </summary>
		private void Write(bool now) {
			// An end write still needs a move since the last write; with nothing moved nothing is
			// sent.
			if (!moved || (!now && Time.time - writtenAt < Every)) return;
			// Only the owner writes, so other clients never overwrite the owner's pose.
			if (!tow.Link.Valid || !tow.Link.View.IsOwner()) return;
			Record(tow.Link.Zdo, Self.localPosition, Self.localRotation);
			writtenAt = Time.time;
			moved = false;
		}

		private static void Record(ZDO zdo, Vector3 at, Quaternion turn) {
			zdo.Set(KwShipRider.PosHash, at);
			zdo.Set(KwShipRider.RotHash, turn);
		}
	}

	/// <summary>
	/// The arithmetic of hauling a carriage: following the hauler, capping each step, placing the four
	/// trucks and resting the carriage on their floors.
	/// </summary>
	public static class KwDeckMath
	{
		public const float Climb = 0.06f;
		public const float MostTilt = 20f;  // degrees

		/// <summary>
		/// One step of following the hauler, capped in distance and turn; the pose's height is passed
		/// through unchanged.
		/// </summary>
		public static KwDeckPose Follow(in KwDeckPose pose, Vector3 hauler, float reach, float most, float turn) {
			var cart = new KwCart { Axle = new Vector3(pose.At.x, 0, pose.At.z), Ahead = pose.Ahead };
			KwCartMath.Follow(ref cart, hauler, reach);
			var want = new KwDeckPose { At = new Vector3(cart.Axle.x, pose.At.y, cart.Axle.z), Ahead = cart.Ahead };
			return Limit(pose, want, most, turn);
		}

		public static KwDeckPose Limit(in KwDeckPose from, in KwDeckPose to, float most, float turn) {
			var tread = new Vector3(to.At.x - from.At.x, 0, to.At.z - from.At.z);
			var spin = Angle(from.Ahead, to.Ahead);
			var scale = 1f;
			var distance = tread.magnitude;
			// Distance is capped first, then the turn may shrink the same scale further, so move
			// and turn stay in step.
			if (distance > most) scale = most / distance;
			// Example: spin 0.2 rad with turn 0.05 gives scale 0.25, a quarter of the move.
			if (Mathf.Abs(spin) * scale > turn) scale = turn / Mathf.Abs(spin);
			return scale >= 1 ? to : new KwDeckPose { At = from.At + tread * scale, Ahead = Turned(from.Ahead, spin * scale) };
		}

		/// <summary>
		/// The signed angle from one heading to another, in the left-right sense of <see cref="KwCartMath.Side"/>.
		/// </summary>
		public static float Angle(Vector3 from, Vector3 to) => Mathf.Atan2(Vector3.Dot(to, KwCartMath.Side(from)), Vector3.Dot(to, from));

		/// <summary>
		/// The heading swung about straight up by <paramref name="radians"/>.
		/// </summary>
		public static Vector3 Turned(Vector3 ahead, float radians) => ahead * Mathf.Cos(radians) + KwCartMath.Side(ahead) * Mathf.Sin(radians);

		public static bool Same(in KwDeckPose a, in KwDeckPose b) =>
			new Vector3(a.At.x - b.At.x, 0, a.At.z - b.At.z).sqrMagnitude < 1e-8f && Mathf.Abs(Angle(a.Ahead, b.Ahead)) < 2e-4f;

		/// <summary>
		/// Where the four trucks sit under a pose, in local space: front pair then rear pair, each
		/// one side then the other.
		/// </summary>
		public static void Feet(in KwDeckPose pose, KwShipSpec ship, Vector3[] into) {
			var side = KwCartMath.Side(pose.Ahead) * ship.TruckMid;
			var front = pose.At + pose.Ahead * ship.FrontAxle;
			var rear = pose.At + pose.Ahead * ship.RearAxle;
			into[0] = front + side; into[1] = front - side; into[2] = rear + side; into[3] = rear - side;
		}

		/// <summary>
		/// Rests the carriage on four truck heights: the pitch from front against rear, the roll from one
		/// side against the other, and the height their mean. Refused when pitch or roll is steeper than
		/// <see cref="MostTilt"/>.
		/// </summary>
		public static bool Rest(in KwDeckPose pose, float[] heights, KwShipSpec ship, out Vector3 at, out Quaternion turn) {
			// Mean front height less mean rear height over the axle spacing, giving a slope; rise
			// 0.1 over 1 m gives 0.1.
			var pitch = (heights[0] + heights[1] - heights[2] - heights[3]) / (2 * (ship.FrontAxle - ship.RearAxle));
			// Mean side difference over the truck spacing 2 * TruckMid.
			var roll = (heights[0] + heights[2] - heights[1] - heights[3]) / (4 * ship.TruckMid);
			at = new Vector3(pose.At.x, (heights[0] + heights[1] + heights[2] + heights[3]) / 4, pose.At.z);
			var ahead = (pose.Ahead + Vector3.up * pitch).normalized;
			var side = (-KwCartMath.Side(pose.Ahead) - Vector3.up * roll).normalized;
			var up = Vector3.Cross(ahead, side).normalized;
			// Pitch and roll go into the frame directly, so the result is only nearly orthogonal
			// when they are small.
			turn = KwCartMath.Rotation(Vector3.Cross(up, ahead), up, ahead);
			// tan(20°) is about 0.364, so a 1 m wheelbase takes at most about 0.36 m of rise.
			var most = Mathf.Tan(KwDeckMath.MostTilt * Mathf.Deg2Rad);
			return Mathf.Abs(pitch) <= most && Mathf.Abs(roll) <= most;
		}

		public static KwDeckPose From(Vector3 at, Vector3 forward) {
			var ahead = new Vector3(forward.x, 0, forward.z);
			// A forward pointing straight up or down has no flat heading and falls back to +z.
			return new KwDeckPose { At = at, Ahead = ahead.sqrMagnitude > 1e-8f ? ahead.normalized : Vector3.forward };
		}

		/// <summary>
		/// Where the carriage's handle is under a pose, in local space.
		/// </summary>
		public static Vector3 Handle(in KwDeckPose pose, KwShipSpec ship) => pose.At + pose.Ahead * KwMesh.ToUnity(ship.Handle).z;
	}
}
