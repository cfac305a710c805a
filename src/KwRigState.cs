/*
 * Keeps one rig plan per mast piece and reuses it until the named pieces around a docked mast
 * change. Fresh rebuilds the plan from KwRigSource, Of returns the cached one, and while enabled
 * Update polls every two seconds when the local player is within 40 units, letting Watch compare
 * fingerprints and rerig on a change.
 */
namespace Broadside
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>One per mast.  Holds the hull's shapes until its timbers or tiers change.</summary>
    public sealed class KwRigState : MonoBehaviour
    {
        private const float Every = 2f;

        private const float Near = 40f;

        private KwRigPlan plan;

        private long sign;

        private float next;

        private static bool warned;

        public static KwRigPlan Fresh(Transform piece, List<KwSailLayout> sails)
        {
            KwRigState state = piece.GetComponent<KwRigState>();
            if (state == null)
            {
                state = piece.gameObject.AddComponent<KwRigState>();
            }

            KwRigShip ship = state.Read(piece, out bool dock);
            state.plan = new KwRigPlan(ship, sails);

            // Polling runs only for a docked mast that carries a KwSailRig; a mast on a drawn ship
            // body never polls.
            state.enabled = dock && piece.GetComponent<KwSailRig>() != null;
            state.next = Time.time + Every;
            return state.plan;
        }

        private KwRigShip Read(Transform piece, out bool dock)
        {
            dock = false;
            try
            {
                // The last ship is passed in so an attached mast reuses it, and a docked one
                // reuses it while its fingerprint matches.
                return KwRigSource.Of(piece, this.sign, this.plan?.Ship, out this.sign, out dock);
            }
            catch (System.Exception e)
            {
                // The flag is static, so one warning covers every mast; a failed read yields a
                // plan with a null ship.
                if (!warned)
                {
                    Log.Warn($"Broadside: a mast's ropes could not be tied on to its ship: {e}");
                }

                warned = true;
                return null;
            }
        }

        public static KwRigPlan Of(Transform piece, List<KwSailLayout> sails)
        {
            KwRigState state = piece.GetComponent<KwRigState>();
            return state != null && state.plan != null ? state.plan : KwRigState.Fresh(piece, sails);
        }

        private void Update()
        {
            if (Time.time < this.next)
            {
                return;
            }

            // Rescheduling first keeps a distant mast on the same two-second rhythm.
            this.next = Time.time + Every;
            Player player = Player.m_localPlayer;
            if (player != null && (player.transform.position - this.transform.position).sqrMagnitude < Near * Near)
            {
                KwShipBody.Step("Broadside rigging", this.Watch);
            }
        }

        /// <summary>The pieces around changed: rig the mast again in place.</summary>
        private void Watch()
        {
            long now = KwRigSource.Sign(this.transform.position);
            // An unchanged fingerprint of the named pieces means nothing is rerigged.
            if (now == this.sign)
            {
                return;
            }

            this.sign = now;
            KwSailRig.Rerig(this.transform.position, 0.05f);
        }
    }
}
