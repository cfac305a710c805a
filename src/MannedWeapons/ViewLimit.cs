/*
 * Each call keeps the operator's view within the arcs of the weapon they control. The look yaw is
 * taken relative to the mount, clamped and eased, then pulled back by ViewTurn. It is written back
 * along with a limited pitch, and the eye is refreshed from both.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MannedWeapons
{
    internal static class ViewLimit
    {
        static MannedWeapon held;
        static float yaw;

        public static void Apply(Player player)
        {
            MannedWeapon weapon = player.GetDoodadController() as MannedWeapon;
            if (weapon == null || !weapon.IsValid())
            {
                // Clearing this makes re-entering any weapon seed the view afresh.
                held = null;
                return;
            }

            WeaponArcs arcs = weapon.Design.Aim;
            float frame = weapon.transform.eulerAngles.y;
            if (weapon != held)
            {
                held = weapon;
                // Seeded from the barrel's yaw so easing starts where the barrel points.
                yaw = weapon.Aim.Yaw;
                ViewTilt.Begin(weapon);
            }

            // The look yaw relative to the weapon's frame, clamped to its arcs and eased at the view rate.
            float deviation = arcs.ClampYaw(Mathf.DeltaAngle(frame, GameAccess.LookYaw(player).eulerAngles.y));
            // A view rate of zero or less takes the clamped deviation at once.
            yaw = arcs.ViewRate > 0f
                ? arcs.Turn(yaw, deviation, arcs.ViewRate * Time.deltaTime)
                : deviation;
            yaw = ViewTurn.Held(weapon, player, arcs, frame, yaw);

            Quaternion look = Quaternion.Euler(0f, frame + yaw, 0f);
            GameAccess.LookYaw(player) = look;
            float pitch = GameAccess.LookPitch(player);
            GameAccess.LookPitch(player) = arcs.ViewTiltStops
                ? ViewTilt.Step(weapon, player, look, pitch, Time.deltaTime)
                : Mathf.Clamp(pitch, -arcs.LookUp, arcs.LookDown);
            GameAccess.UpdateEyeRotation(player);
            // Read after UpdateEyeRotation so the look direction matches the new yaw and pitch.
            GameAccess.LookDir(player) = player.m_eye.forward;
        }
    }
}
