namespace Broadside
{
	using System.Collections.Generic;
	using UnityEngine;

	/// <summary>
	/// Weight at a waterline: the mass of the water the hull's sections displace, its
	/// centre, and the deck's waterplane area. The bottom is the sections' own.
	/// </summary>
	public readonly struct KwShipWeight
	{
		/// <summary>
		/// Water at 1000 kg per cubic metre.
		/// </summary>
		public const float Density = 1000f;
		/// <summary>
		/// The mass never drops below 100, even with no wet area.
		/// </summary>
		public const float Least = 100f;

		/// <summary>The height of the centre of mass as a share of the waterline.</summary>
		public const float Ballast = 0.35f;

		private KwShipWeight(float mass, Vector3 centre, float waterplane)
		{
			Mass = mass;
			Centre = centre;
			Waterplane = waterplane;
		}

		public float Mass { get; }
		public Vector3 Centre { get; }
		public float Waterplane { get; }

		/// <summary>The mass alone, for sizing a piece before any hull exists to ask <see cref="Of"/>.</summary>
		public static float Sized(List<KwHullSlice> slices, KwBpHull hull) => Of(slices, KwShipTuning.Sizing(hull)).Mass;

		public static KwShipWeight Of(List<KwHullSlice> slices, float waterline)
		{
			float area = 0f, across = 0f, along = 0f, deck = 0f;
			foreach (KwHullSlice slice in slices)
			{
				// A slice's wet area times its length is the volume it displaces.
				float wet = KwSectionMath.Wet(slice.Shape, 0f, 1f, waterline, out Vector2 middle) * slice.Length;
				area += wet;
				across += wet * middle.x;
				along += wet * slice.Z;
				deck += slice.Breadth * slice.Length;
			}

			// Low in the hull, the way ballast sits over a keel, over the wet volume's centroid.
			Vector3 centre = new Vector3(0f, waterline * Ballast, 0f);
			// With no wet volume the centre stays on the centreline at the ballast height.
			if (area > 1e-6f)
			{
				centre.x = across / area;
				centre.z = along / area;
			}
			// 2.5 cubic metres displaced gives 2500.
			return new KwShipWeight(Mathf.Max(Least, Density * area), centre, deck);
		}
	}
}
