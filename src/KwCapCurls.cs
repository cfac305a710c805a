using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
	/// <summary>
	/// The cap's two curled endings: the scroll, with an eye across its
	/// curl, and the tail.
	/// </summary>
	public static class KwCapCurls
	{
		public const float ScrollFoot = 0.08f;
		const float ScrollRise = 0.78f;
		const float ScrollBow = 0.06f;
		const float ScrollRadius = 0.30f;
		const float EyeRadius = 0.05f;

		public const float TailFoot = 0.12f;
		const float TailRise = 1.30f;
		const float TailLean = 0.18f;
		const float TailRadius = 0.22f;

		const int ScrollSteps = 8;
		const int TailSteps = 10;
		const float Sink = 0.03f;

		/// <summary>
		/// A stem bowed slightly back and bent up, ending in a spiral, with
		/// an eye across the spiral's centre.
		/// </summary>
		public static void Scroll(KwCapPen b)
		{
			KwCaps.Foot(b, ScrollFoot, 0.145f, 0.195f);
			// Rise and Bend belong to the pen. The stem and its bend share the same foot and top,
			// so the path meets the bend at its ends.
			var top = b.Rise(ScrollRise, ScrollFoot);
			var stem = Stem(ScrollFoot, top,
				s => -ScrollBow * Mathf.Sin(Mathf.PI * s), ScrollSteps);
			// The spiral starts from the stem's top point, before it is carried onto the bend.
			// That is why the spiral is mapped with the straight leg.
			var centre = stem[stem.Count - 1];
			var bend = b.Bend(ScrollFoot, top);
			var path = stem.ConvertAll(p => bend.Kit(p));
			// The spiral follows on the bend's straight leg.
			path.AddRange(KwCapSweep.Spiral(centre, ScrollRadius, 0.42f,
				1.5f, 24, 1f).ConvertAll(p => bend.Kit(p, true)));
			KwCapSweep.Tube(b, path, t => Taper(t,
				new Vector2(TailFoot, 0.17f), new Vector2(0.035f, ScrollBow)),
				KwCapSweep.Bevelled);
			// The eye: a short log across the spiral's centre.
			var over = KwCapSweep.SpiralCentre(centre, ScrollRadius, 1f);
			// The eye spans 0.075 to each side of the spiral's centre, across its plane.
			var lower = new Vector3(0f, 0.075f, 0f);
			b.Log(bend.Kit(over - lower, true), bend.Kit(over + lower, true),
				EyeRadius, 6);
		}

		static List<Vector3> Stem(float z0, float z1, Func<float, float> x,
			int steps)
		{
			var stem = new List<Vector3>();
			for (var i = 0; i <= steps; i++)
			{
				var s = (float)i / steps;
				// Started a little below the foot, so the stem sinks into it.
				stem.Add(new Vector3(x(s), 0f,
					Mathf.Lerp(z0 - Sink, z1, s)));
			}
			return stem;
		}

		// A stem leaning forward and bent up, ending in a spiral curling the
		// other way.
		public static void Tail(KwCapPen b)
		{
			KwCaps.Foot(b, TailFoot, 0.11f, 0.13f);
			var top = b.Rise(TailRise, TailFoot);
			var stem = Stem(TailFoot, top,
				s => TailLean * Mathf.Sin(Mathf.PI / 2f * s), TailSteps);
			var bend = b.Bend(TailFoot, top);
			var path = stem.ConvertAll(p => bend.Kit(p));
			path.AddRange(KwCapSweep.Spiral(stem[stem.Count - 1], TailRadius,
				0.4f, 1.25f, 20, -1f).ConvertAll(p => bend.Kit(p, true)));
			KwCapSweep.Tube(b, path, t => Taper(t,
				new Vector2(0.1f, TailFoot), new Vector2(0.025f, 0.04f)),
				KwCapSweep.Bevelled);
		}

		// The section's size from the foot to the tip along the path.
		static Vector2 Taper(float t, Vector2 foot, Vector2 tip) =>
			Vector2.Lerp(foot, tip, Mathf.Pow(t, 0.8f));
	}
}
