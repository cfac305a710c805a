using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// How much of a spar's cross-section the notches cut across it take out, as fractions of a
/// circle's area, and where along the spar the most is lost.
/// </summary>
public static class KwRigSection
{
	/// <summary>Remaining stratum of a spar at which it stops holding.</summary>
	public const float Breaks = 0.5f;

	/// <summary>Area of a unit circle lying left of x.</summary>
	public static float Left(float x)
	{
		x = Mathf.Clamp(x, -1, 1);
		// The area of the unit circle left of x: 0 at x=-1, π at x=1, π/2 at x=0; the result
		// is divided by π when used.
		return Mathf.Acos(-x) + x * Mathf.Sqrt(1 - x * x);
	}

	/// <summary>The share of a circle of radius r's area lying between d-b and d+b.</summary>
	public static float Band(float d, float b, float r)
	{
		if (r <= 0) return 0;
		var from = (d - b) / r;
		var to = (d + b) / r;
		// Normalised by π, so a full band gives 1; a band wholly outside the circle gives 0.
		return to <= -1 || from >= 1 ? 0 : (Left(to) - Left(from)) / Mathf.PI;
	}

	/// <summary>The share of a unit circle's area lying beyond c.</summary>
	public static float Beyond(float c) => 1 - Left(c) / Mathf.PI;

	/// <summary>Where a unit circle must be cut for the share f to lie beyond it, found by halving.</summary>
	public static float Chord(float f)
	{
		float near = -1, far = 1, want = Mathf.Clamp01(f);
		// Twenty-four halvings narrow [-1,1] to about 1e-7, near float precision. Beyond falls as
		// c rises, which makes the search valid.
		for (var i = 0; i < 24; i++)
		{
			var c = (near + far) / 2;
			if (Beyond(c) > want) near = c; else far = c;
		}
		return (near + far) / 2;
	}

	/// <summary>The chord at a distance off a notch's middle, rising from c to 1 at half the
	/// width off as an elliptic quarter arc.</summary>
	public static float ChordAt(float c, float off, float half)
	{
		var u = half > 0 ? Mathf.Abs(off) / half : 1;
		// Example: c=0, half width off (u=0.5) gives about 0.13; at the notch's edge (u=1) the
		// chord is 1 and nothing is cut.
		return u >= 1 ? 1 : c + (1 - c) * (1 - Mathf.Sqrt(1 - u * u));
	}

	/// <summary>What a notch (center A, width D, depth share C) takes out at stand-off s.</summary>
	public static float Cut(in KwRigMark notch, float s) => Beyond(ChordAt(Chord(notch.C), s - notch.A, notch.D));

	/// <summary>What every notch laid across stand-off s takes out there together, at most all.</summary>
	public static float Lost(List<KwRigMark> notches, float s)
	{
		float lost = 0;
		foreach (var notch in notches)
			lost += Mathf.Abs(s - notch.A) < notch.D ? Cut(notch, s) : 0;
		// Overlapping notches are added together, so the sum is capped at the whole section.
		return Mathf.Min(1, lost);
	}

	/// <summary>The stand-off where most is lost, tried at every notch's center and every
	/// midpoint between two, and what is lost there.</summary>
	public static (float, float) Worst(List<KwRigMark> notches)
	{
		float at = 0, most = 0;
		for (var i = 0; i < notches.Count; i++)
		for (var j = i; j < notches.Count; j++)// j==i: that notch's own center
		{
			var s = (notches[i].A + notches[j].A) / 2;
			var v = Lost(notches, s);
			// Strictly greater, so ties keep the first point found and no notches returns (0, 0).
			if (v > most) (at, most) = (s, v);
		}
		return (at, most);
	}
}
