using UnityEngine;

namespace MannedWeapons
{
    /// <summary>
    /// Lowers a weapon to its rest position when nobody is aiming it.
    /// </summary>
    internal static class RestLay
    {
        const float Idle = 0.5f;

        /// <summary>The rest position a design takes when nobody operates it, clamped to the design's arcs.</summary>
        public static (float, float) Lay(WeaponDesign design)
        {
            WeaponRest rest = design.Rest;
            WeaponArcs arcs = design.Aim;
            // Without a rest the lie is (0, 0), which is not clamped to the arcs.
            return rest is null
                ? (0f, 0f)
                : (arcs.ClampYaw(rest.Yaw), Mathf.Clamp(rest.Pitch, arcs.PitchDown, arcs.PitchUp));
        }

        /// <summary>Turn the weapon toward its lie at the arcs' own rates. True while it is still turning.</summary>
        static bool Toward(MannedWeapon weapon, in WeaponState s, float dt)
        {
            WeaponArcs arcs = weapon.Design.Aim;
            (float wanted, float lie) = Lay(weapon.Design);
            // Within 0.01 degrees on both axes counts as at rest, so nothing is written.
            if (Mathf.Abs(Mathf.DeltaAngle(s.Yaw, wanted)) < 0.01f && Mathf.Abs(s.Pitch - lie) < 0.01f) return false;

            ZDO zdo = weapon.Net.GetZDO();
            // Each tick writes one step of at most TurnRate times dt on yaw and TiltRate times dt
            // on pitch straight to the ZDO.
            zdo.Set(weapon.Design.Keys.Yaw, arcs.Turn(s.Yaw, wanted, arcs.TurnRate * dt));
            zdo.Set(weapon.Design.Keys.Pitch, Mathf.MoveTowards(s.Pitch, lie, arcs.TiltRate * dt));
            return true;
        }

        /// <summary>
        /// Once the wait is over, turn the weapon a step toward its lie. The wait restarts for <see cref="Idle"/>
        /// seconds while someone holds the weapon or once it has come to rest.
        /// </summary>
        public static void Tick(MannedWeapon weapon)
        {
            if (Time.time < weapon.restAt || weapon.Frame == null) return;

            WeaponState s = weapon.State;
            // While someone holds the weapon the wait keeps moving forward, so lowering starts
            // Idle seconds after they let go.
            if (WeaponHold.ValidUser(weapon, s.User) || !Toward(weapon, in s, Time.fixedDeltaTime))
                weapon.restAt = Time.time + Idle;
        }
    }
}
