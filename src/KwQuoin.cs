using UnityEngine;

namespace Broadside
{
	/// <summary>
	/// The quoin wedge under the barrel. It is placed along the bed, with its front where the slope of
	/// the leading washer meets it, clamped to the wedge's travel.
	/// </summary>
	public sealed class KwQuoin
	{
		public const string Name = "quoin";     // the wedge's own node, under the yaw node
		public const string Bears = "quoin_bears_"; // name prefix of the washer bones on the gun

		private readonly KwShipSpec ship;
		private readonly Transform node;      // the wedge node that is moved
		private readonly Transform carriage;  // the yaw node the washers are measured in
		private readonly Transform[] bears;   // the washer bones, 0 the leading one
		private float placed = float.NaN;

		private KwQuoin(KwShipSpec ship, Transform node, Transform carriage, Transform[] bears) {
			this.ship = ship;
			this.node = node;
			this.carriage = carriage;
			this.bears = bears;
		}

		/// <summary>
		/// Null when the yaw node, the wedge, the gun or any washer bone is missing.
		/// </summary>
		public static KwQuoin Of(Transform root, KwShipSpec ship) {
			var yaw = root.Find("yaw");
			var node = yaw != null ? yaw.Find(Name) : null;
			var body = KwShipRig.Gun(root);
			if (yaw == null || node == null || body == null) return null;
			var bears = new Transform[ship.Bears.Length];
			for (var i = 0; i < bears.Length; i++) {
				var bone = body.Find(Bears + i);
				if (bone == null) return null;
				bears[i] = bone;
			}
			return new KwQuoin(ship, node, yaw, bears);
		}

		/// <summary>
		/// Moves the wedge to where it belongs, unless that is within half a millimetre of where it
		/// was last placed.
		/// </summary>
		public void Place() {
			var front = Front();
			// Half a millimetre of play keeps the wedge from being set every frame for small
			// shakes.
			if (Mathf.Abs(front - placed) < 0.0005f) return;
			placed = front;
			node.localPosition = KwMesh.ToUnity(new Vector3(front, 0, ship.BedTop));
		}

		/// <summary>
		/// The front-most bound the wedge must reach: the leading washer's, or that of a washer standing
		/// just behind it within the wedge's length, clamped to the wedge's travel.
		/// </summary>
		private float Front() {
			// Where the front must stand for the wedge's top to reach the leading washer.
			var low = Bound(Point(bears[0]));
			var front = low;
			for (var i = 1; i < bears.Length; i++) {
				var at = Point(bears[i]);
				// Only washers lying within the wedge's length behind the leading bound, or up to
				// 0.01 before it, may pull the front back.
				if (at.x >= low - ship.QuoinLength && at.x <= low + 0.01f) front = Mathf.Min(front, Bound(at));
			}
			// The lower limit is 0.12 beyond QuoinOut.
			return Mathf.Clamp(front, ship.QuoinOut - 0.12f, ship.QuoinIn);
		}

		/// <summary>
		/// Moves along x by the washer's height over the wedge's nose (Tip above the bed) divided by
		/// the slope; 0.09 above the bed at slope 0.6 gives 0.1.
		/// </summary>
		private float Bound(Vector3 p) => p.x + (p.z - ship.BedTop - KwShipSpec.Tip) / ship.Slope;
		private Vector3 Point(Transform t) => KwMesh.ToKit(carriage.InverseTransformPoint(t.position));
	}
}
