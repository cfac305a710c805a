/*
 * Three solids (an upright cylinder, a bar with rounded ends placed in its own pose, and a drum
 * lying along y) each report whether a ball of radius r at p overlaps them, by widening their own
 * radius and extent by r. Each constructor also hands Round a centre and a radius reaching the
 * solid's farthest point from that centre.
 */
using UnityEngine;

namespace Broadside
{
	// An upright column standing on a foot point, tested against walking
	// spots.
	public sealed class KwAnchorColumn : KwAnchorSolid
	{
		readonly Vector2 at;
		readonly float foot;
		readonly float top;
		readonly float radius;

		public KwAnchorColumn(string what, Vector3 footAt, float height,
			float radius) : base(what)
		{
			var at = new Vector2(footAt.x, footAt.y);
			// Height may be negative; min and max keep foot below top, so footAt.z 1 with height
			// -2 gives foot -1, top 1.
			var foot = Mathf.Min(footAt.z, footAt.z + height);
			var top = Mathf.Max(footAt.z, footAt.z + height);
			this.at = at;
			this.foot = foot;
			this.top = top;
			this.radius = radius;
			Round(new Vector3(at.x, at.y, (foot + top) / 2f),
				Mathf.Sqrt(radius * radius + (top - foot) * (top - foot) / 4f));
		}

		public override bool Blocks(Vector3 p, float r, bool outboard)
		{
			return p.z > foot - r && p.z < top + r &&
				(new Vector2(p.x, p.y) - at).sqrMagnitude <
					(radius + r) * (radius + r);
		}
	}

	// A bar between two ends, given in its own pose.
	public sealed class KwAnchorRod : KwAnchorSolid
	{
		readonly KwAnchorPose pose;
		readonly Vector3 a;
		readonly Vector3 b;
		readonly float radius;

		public KwAnchorRod(string what, KwAnchorPose pose, Vector3 a,
			Vector3 b, float radius) : base(what)
		{
			this.pose = pose;
			this.a = a;
			this.b = b;
			this.radius = radius;
			Round(pose.Out((a + b) / 2f),
				(b - a).magnitude / 2f + radius);
		}

		public override bool Blocks(Vector3 p, float r, bool outboard)
		{
			// The ends a and b are in the pose's frame, so the tested point is brought into it
			// first.
			return Near(pose.Local(p), a, b) < radius + r;
		}

		/// <summary>
		/// Distance from p to segment ab, with the projection clamped to the ends and a near-zero
		/// segment treated as point a; for a (0,0,0), b (2,0,0), p (3,1,0), t clamps to 1 and the
		/// result is about 1.41.
		/// </summary>
		public static float Near(Vector3 p, Vector3 a, Vector3 b)
		{
			var v = b - a;
			var t = v.sqrMagnitude < 1e-6f ? 0f :
				Mathf.Clamp01(Vector3.Dot(p - a, v) / v.sqrMagnitude);
			return (a + v * t - p).magnitude;
		}
	}

	// The capstan head: within its radius of the drum line, only over the
	// drum length.
	public sealed class KwAnchorDisc : KwAnchorSolid
	{
		const float Axis = 0.52f;

		readonly float y0;
		readonly float y1;
		readonly float radius;

		public KwAnchorDisc(string what, float y0, float y1, float radius) :
			base(what)
		{
			// Sorting the ends lets Blocks use y0 as the low bound.
			var a = Mathf.Min(y0, y1);
			var b = Mathf.Max(y0, y1);
			this.y0 = a;
			this.y1 = b;
			this.radius = radius;
			Round(
				new Vector3(0f, (y0 + y1) / 2f, Axis),
				radius + (this.y1 - this.y0) / 2f);
		}

		public override bool Blocks(Vector3 p, float r, bool outboard)
		{
			// The drum's axis runs along y at x 0 and height Axis.
			return p.y > y0 - r && p.y < y1 + r &&
				new Vector2(p.x, p.z - Axis).sqrMagnitude <
					(radius + r) * (radius + r);
		}
	}
}
