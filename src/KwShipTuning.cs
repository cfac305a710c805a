namespace Broadside
{
	using UnityEngine;

	/// <summary>
	/// The shared part of a hull's tuning: the numbers every hull is tuned onto.
	///
	/// Values tuned for one hull do not carry to any other and are not collected here.
	/// </summary>
	public static class KwShipTuning
	{
		/// <summary>Space kept between the waterline and the lowest deck.</summary>
		private const float UnderDeck = 0.15f;

		/// <summary>The depth the hull floats at, below its lowest deck.</summary>
		public static float Draught(KwBpHull hull) => Mathf.Max(0.1f, Mathf.Min(0.55f * hull.Midship, hull.DeckLow - UnderDeck));

		/// <summary>The same from the full depth, for the size reads.</summary>
		public static float Sizing(KwBpHull hull) => Mathf.Max(0.1f, Mathf.Min(0.55f * hull.Depth, hull.DeckLow - UnderDeck));

		/// <summary>
		/// Installs the hydrostatics, then the stock numbers derived from them - see
		/// <see cref="KwShipHydro"/>.
		/// </summary>
		public static void Apply(Transform ship, KwBlueprint blueprint, KwBpHull hull)
		{
			ship.gameObject.AddComponent<KwShipHydro>().Set(blueprint, hull);
			Ship ride = ship.GetComponent<Ship>();
			// The steering force acts half a hull length aft of centre: length 12 gives -6.
			ride.m_stearForceOffset = -hull.Length / 2f;
			// Scales with depth within 0.5 to 2: depth 5 gives 1.
			KwShipTrim.Of(ride).SailOffset = Mathf.Clamp(0.2f * hull.Depth, 0.5f, 2f);
			// The mass comes from the slices of the hydro just set, at the full-depth sizing
			// draught.
			float mass = KwShipWeight.Sized(ship.GetComponent<KwShipHydro>().Slices, hull);
			KwShipStats.Of(blueprint, hull, mass).Apply(ride, ship.GetComponent<WearNTear>());
		}
	}
}
