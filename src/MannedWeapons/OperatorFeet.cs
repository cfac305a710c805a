using UnityEngine;

namespace MannedWeapons
{
    /// <summary>
    /// The operator's feet on a mount, called from the fixed step.<br/>
    /// A quick-step first carries the body to the stand point. After that the operator walks toward the spot and
    /// settles once close enough or once stuck, turning toward the walk or, once arrived, toward the weapon's ahead.
    /// </summary>
    public sealed class OperatorFeet
    {
        readonly QuickStep step = new QuickStep();
        bool arrived;
        bool settled;
        float stuck;
        Vector3 restAt;

        /// <summary>Begin a fresh placement.</summary>
        internal void Start(MannedWeapon weapon, Player player)
        {
            // Clearing these lets the new placement walk, settle and face the walk again from
            // scratch.
            arrived = settled = false;
            stuck = 0f;
            step.Stop();
            if (weapon.Frame != null)
            {
                WeaponState s = weapon.State;
                // Without a frame no quick-step is begun, and Steer returns early for the same
                // reason.
                step.Begin(player, weapon.StandPoint(in s), weapon.Frame.Yaw.position, weapon.transform);
            }
        }

        internal void Stop() => step.Stop();

        /// <summary>Drive the walk toward the stand point and keep facing the way the feet will go.</summary>
        internal void Steer(MannedWeapon weapon, Player player)
        {
            if (weapon.Frame == null || !weapon.Net.IsValid()) return;
            OperatorBody body = weapon.Design.Body;

            WeaponState s = weapon.State;
            Vector3 spot = weapon.StandPoint(in s);
            // Step is true on every frame of the carry, the finishing frame included, so walking
            // starts the frame after.
            if (step.Step(player, spot, Time.fixedDeltaTime))
            {
                // The quick-step carries the body; no walk input while it does.
                GameAccess.MoveDir(player) = Vector3.zero;
                Face(weapon, player, Time.fixedDeltaTime);
                return;
            }

            Vector3 delta = spot - player.transform.position;
            delta.y = 0f;
            float distance = delta.magnitude;
            bool ahead = Stays(weapon, player, body, spot, distance);
            // Walk input eases off inside Slow; with Slow 1 and the spot 0.5 away, the input is
            // half strength.
            GameAccess.MoveDir(player) = ahead ? Vector3.zero : delta / distance * Mathf.Min(1f, distance / body.Slow);
            Face(weapon, player, Time.fixedDeltaTime);
        }

        bool Stays(MannedWeapon weapon, Player player, OperatorBody body, Vector3 spot, float distance)
        {
            // Once settled, the operator stays put until the stand point drifts Restart or more
            // from where they settled.
            if (settled && (spot - weapon.transform.TransformPoint(restAt)).magnitude < body.Restart) return true;

            // Only frames slower than Still add to the stuck time; any faster frame resets it to
            // zero.
            stuck = Speed(weapon, player) < body.Still ? stuck + Time.fixedDeltaTime : 0f;
            if (distance >= body.Arrive && stuck <= body.GiveUp)
            {
                settled = false;
                return false;
            }

            settled = true;
            arrived = true;
            stuck = 0f;
            // Kept in the weapon's local frame, so a moving carrier does not count as drift.
            restAt = weapon.transform.InverseTransformPoint(spot);
            return true;
        }

        static float Speed(MannedWeapon weapon, Player player)
        {
            Vector3 velocity = player.GetVelocity();
            Rigidbody carrier = weapon.Carrier;
            // Subtracts the carrier's motion at the operator's point, so riding a moving ship does
            // not read as walking.
            if (carrier != null) velocity -= carrier.GetPointVelocity(player.transform.position);
            return velocity.magnitude;
        }

        /// <summary>Turn toward the walking direction, or the look direction once arrived. Returns the applied yaw rate in radians.</summary>
        internal float Face(MannedWeapon weapon, Player player, float dt)
        {
            OperatorBody body = weapon.Design.Body;
            Vector3 walking = GameAccess.MoveDir(player);
            Vector3 ahead = weapon.Ahead;
            // Arrived stays set until the next Start, so after the first settle the operator
            // always faces ahead.
            Vector3 wanted = arrived || walking.magnitude <= body.Walking ? ahead : walking;
            wanted.y = 0f;
            // A flat zero direction has no LookRotation.
            if (wanted.sqrMagnitude < 0.000001f) return 0f;

            Quaternion target = Quaternion.LookRotation(wanted);
            float yawDelta = Utils.GetYawDeltaAngle(player.transform.rotation, target);
            player.transform.rotation = Quaternion.RotateTowards(player.transform.rotation, target, body.TurnRate * dt);
            // Reports the full turn rate with the turn's sign, not the angle actually turned, and
            // zero within 1 degree; a TurnRate of 180 gives about 3.14.
            return Mathf.Abs(yawDelta) > 1f ? body.TurnRate * Mathf.Sign(yawDelta) * Mathf.Deg2Rad : 0f;
        }
    }
}
