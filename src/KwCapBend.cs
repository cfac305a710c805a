using System;
using UnityEngine;

namespace Broadside
{
	/// <summary>
	/// A bend between a bottom and a top height: straight below its bottom,
	/// turned through its full angle above its top, easing through the turn
	/// in between, with an optional sideways offset of its middle line.
	/// </summary>
	public sealed class KwCapBend
	{
		const int Steps = 64;
		const float Ease = 0.2f;
		const float Peak = 1.25f;

		readonly float bottom;
		readonly float top;
		readonly float turn;
		readonly float length;
		readonly Func<float, float> middle;

		// The bend's middle line sampled at each step from bottom to top.
		readonly Vector2[] line = new Vector2[Steps + 1];

		/// <summary>
		/// Degrees is the bend's full turn from bottom to top, length how much
		/// longer its arc runs than its rise, and middle the sideways offset of
		/// its middle line at each height.
		/// </summary>
		public KwCapBend(float bottom, float top, float degrees,
			float length = 1f, Func<float, float> middle = null)
		{
			this.bottom = bottom;
			// The top is kept at least 0.001 above the bottom, so Part and Rate never divide by
			// zero.
			this.top = Mathf.Max(top, bottom + 0.001f);
			turn = degrees * Mathf.Deg2Rad;
			this.length = length;
			this.middle = middle ?? (_ => 0f);
			// The middle line is built by summing Steps chords, each one turned by the angle at
			// its midpoint.
			var step = (this.top - bottom) / Steps;
			line[0] = new Vector2(bottom, Middle(bottom));
			for (var i = 0; i < Steps; i++)
				line[i + 1] = line[i] + Along(bottom + i * step,
					bottom + (i + 1) * step);
		}

		/// <summary>
		/// The point at a height and a forward offset, with its rates of
		/// change along both.
		/// </summary>
		public Vector2 At(float up, float forward, out Vector2 dUp,
			out Vector2 dForward)
		{
			var angle = Angle(up);
			var offset = forward - Middle(up);
			var t = Part(up);
			// Along the rise, the point moves at the arc's stretch less the turning rate times its
			// forward offset: an inner offset travels less than an outer one.
			dUp = Way(angle) * (Stretch(t) - offset * Rate(t));
			dForward = Ahead(angle);
			return Line(up) + dForward * offset;
		}

		public Vector2 At(float up, float forward) =>
			At(up, forward, out _, out _);

		/// <summary>
		/// The same, taken on the straight leg past the top.
		/// </summary>
		public Vector2 Whole(float up, float forward) =>
			line[Steps] + Way(turn) * (up - top) +
			Ahead(turn) * (forward - Middle(top));

		/// <summary>
		/// A point with its up on z and its forward on x, carried onto the
		/// bend, or onto the straight leg past the top when whole is set.
		/// </summary>
		public Vector3 Kit(Vector3 p, bool whole = false)
		{
			var at = whole ? Whole(p.z, p.x) : At(p.z, p.x);
			// The bend's height goes to z and its forward offset to x; y passes through unchanged.
			return new Vector3(at.y, p.y, at.x);
		}

		/// <summary>
		/// How far through a bend its turn has come at a part along it:
		/// none at the start, half at the middle, all of it at the end,
		/// easing into and out of its full rate.
		/// </summary>
		public static float Share(float t) => t <= 0f || t >= 1f
			? Mathf.Clamp01(t)
			: t < Ease
				? 0.25f * Eased(t / Ease)
				: t > 1f - Ease
					? 1f - 0.25f * Eased((1f - t) / Ease)
					: Peak * (0.1f + t - Ease);

		/// <summary>
		/// Eased(1) = 0.5, so 0.25 × Eased(u / Ease) has slope 1.25 at u = Ease, matching Peak and
		/// keeping the rate smooth. Density mirrors this as Share's derivative.
		/// </summary>
		static float Eased(float u) => u * u * u - u * u * u * u / 2f;

		// The rate's weight as the bend is worked through.
		static float Density(float t)
		{
			if (t <= 0f || t >= 1f) return 0f;
			var a = Mathf.Min(t, 1f - t) / Ease;
			// With a = 1, the smoothstep reaches Peak, so the easing zones join the flat middle
			// without a jump.
			return a >= 1f ? Peak : Peak * a * a * (3f - 2f * a);
		}

		float Part(float up) =>
			Mathf.Clamp01((up - bottom) / (top - bottom));

		float Angle(float up) => turn * Share(Part(up));

		// The turning rate per unit of rise at a part of the bend.
		float Rate(float t) => turn * Density(t) / (top - bottom);

		// How much longer the arc runs there than its rise.
		float Stretch(float t) => 1f + (length - 1f) * Density(t);

		float Middle(float up) => middle(Mathf.Clamp(up, bottom, top));

		// The point on the bend at a height.
		Vector2 Line(float up)
		{
			if (up <= bottom) return new Vector2(up, Middle(bottom));
			if (up >= top) return line[Steps] + Way(turn) * (up - top);
			var step = (top - bottom) / Steps;
			// The index is capped at Steps - 1 so that rounding near the top cannot read past the
			// last chord.
			var at = Mathf.Min((int)((up - bottom) / step), Steps - 1);
			return line[at] + Along(bottom + at * step, up);
		}

		Vector2 Along(float from, float to) =>
			Way(Angle((from + to) / 2f)) *
				(to - from + (length - 1f) * (top - bottom) *
					(Share(Part(to)) - Share(Part(from)))) +
			Ahead(Angle((from + to) / 2f)) *
				(Middle(to) - Middle(from));

		static Vector2 Way(float angle) =>
			new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

		static Vector2 Ahead(float angle) =>
			new Vector2(-Mathf.Sin(angle), Mathf.Cos(angle));
	}
}
