namespace Broadside
{
	using UnityEngine;

	/// <summary>
	/// One hull's own numbers, set when the hull is spawned and read on every tick. Each ship
	/// keeps its own, since each belongs to its own piece and a new hull is a new instance.
	///
	/// A caller that never set one keeps the stock numbers rather than having the factors
	/// read back as zero.
	/// </summary>
	public sealed class KwShipTrim : MonoBehaviour
	{
		private WearNTear wear;

		/// <summary>Factor on stock's sail force.</summary>
		public float Sail { get; set; } = 1f;

		/// <summary>Factor on stock's forward drag.</summary>
		public float Drag { get; set; } = 1f;

		/// <summary>Factor on stock's steering forces.</summary>
		public float Steer { get; set; } = 1f;

		/// <summary>Factor on stock's rudder speed.</summary>
		public float Helm { get; set; } = 1f;

		public float Cargo { get; set; } = 1f;

		public float Rig { get; set; } = 1f;

		public float Health { get; set; } = 500f;

		public float SailOffset { get; set; } = 1f;

		/// <summary>
		/// Added on first use, so a hull nothing set up keeps the default factors.
		/// </summary>
		public static KwShipTrim Of(Ship ship) => ship.GetComponent<KwShipTrim>() ?? ship.gameObject.AddComponent<KwShipTrim>();

		/// <summary>
		/// Without a WearNTear, Hold does nothing.
		/// </summary>
		private void Awake() => wear = GetComponent<WearNTear>();

		/// <summary>
		/// Speed multiplies the sail force here and divides the forward drag below.
		/// </summary>
		public float SailForce(Ship ship) => ship.m_sailForceFactor * Sail * KwSettings.Speed;

		/// <summary>
		/// Stock forward drag turns the piece's own speed into the force fighting it, so the
		/// top speed is this factor over the drag and is only revisited by dividing by the same
		/// speed the configuration multiplied by.
		/// </summary>
		public float ForwardDrag(Ship ship) => ship.m_dampingForward * Drag * Cargo / KwSettings.Speed;

		/// <summary>
		/// The oars' force, scaled like the sail, so a hull's reverse is in proportion to its
		/// speed forward.
		/// </summary>
		public float RowForce(Ship ship) => ship.m_backwardForce * KwSettings.Speed;

		/// <summary>The force of a push against the hull, before stock turns it into a swing.</summary>
		public float SteerPush(Ship ship) => ship.m_stearVelForceFactor * Steer * Rig;

		/// <summary>
		/// Stock <c>m_stearForce</c> at this hull's own factors: the oared turn runs through
		/// <see cref="Ship.m_stearForceOffset"/>.
		/// </summary>
		public float RowTurn(Ship ship) => ship.m_stearForce * Steer * Rig;

		/// <summary>
		/// Stock rate times planform times rigging, set and put back because
		/// <see cref="Ship.UpdateRudder"/> reads the field directly.
		/// </summary>
		public void UpdateRudder(Ship ship, float dt, bool controlled)
		{
			float boxed = ship.m_rudderSpeed;
			// Scaled only for the stock call; the finally puts the stock rate back even if the
			// call throws, so the factors never compound across ticks.
			ship.m_rudderSpeed = boxed * Helm * Rig;
			try
			{
				ship.UpdateRudder(dt, controlled);
			}
			finally
			{
				ship.m_rudderSpeed = boxed;
			}
		}

		/// <summary>
		/// What was written so far, so a read between calls agrees with it; <c>NaN</c> until
		/// the first write, since a hull's health legitimately sits at zero.
		/// </summary>
		private float written = float.NaN;

		/// <summary>
		/// The health the hull was last dropped at; 500 is the stock figure, so an untouched
		/// hull takes the full figure whole.
		/// </summary>
		private float basis = 500f;

		public void Hold()
		{
			if (wear == null) return;

			// Only when something else changed it, so the hull does not read as struck on
			// every call.
			if (!Mathf.Approximately(wear.m_health, written)) basis = Mathf.Max(0f, wear.m_health);

			// The hull keeps the proportion of the timbers it has left. Untouched, that is the
			// number that was set and nothing drifts.
			float full = Health * basis / 500f;
			// Writes only on a real difference, so a steady hull is left alone.
			if (!Mathf.Approximately(wear.m_health, full)) Put(wear, full);
			written = full;
		}

		/// <summary>
		/// Drops the hull at this figure. The health percentage is re-read from the ZDO
		/// rather than only rewritten, so the wear update does not throw the new figure away.
		/// </summary>
		private static void Put(WearNTear wear, float full)
		{
			wear.m_health = full;
			ZNetView view = wear.m_nview;
			// Skipped at zero to avoid dividing by it; the percentage then keeps its old value.
			// Health 400 with 300 stored reads as 0.75.
			if (full > 0f && view != null && view.IsValid())
				wear.m_healthPercentage = Mathf.Clamp01(view.GetZDO().GetFloat(ZDOVars.s_health, full) / full);
		}
	}
}
