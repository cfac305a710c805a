using UnityEngine;

namespace MannedWeapons
{
    /// <summary>
    /// Holds the view yaw where the barrel can follow it: the yaw is moved back until the aim the camera asks for
    /// solves to a turn inside the weapon's arcs.
    /// </summary>
    internal static class ViewTurn
    {
        const int Tries = 3;
        const float Near = 0.02f;

        /// <summary>
        /// The view yaw, relative to <paramref name="placed"/>, moved back by however far the solved turn lies past
        /// the arcs, until within <see cref="Near"/> degrees.
        /// </summary>
        public static float Held(MannedWeapon weapon, Player player, WeaponArcs arcs, float placed, float yaw)
        {
            // An all-round weapon has no yaw stop, and without a camera or frame there is nothing
            // to solve.
            if (arcs.AllRound || GameCamera.instance == null || weapon.Frame == null) return yaw;

            for (int tried = 0; tried < Tries; tried++)
            {
                Vector3 look = Quaternion.Euler(
                    arcs.ViewTiltStops ? ViewTilt.Now : GameAccess.LookPitch(player), placed + yaw, 0f) * Vector3.forward;
                Sight goal = WeaponSight.Target(weapon, arcs, ViewTilt.Camera(player, look), look);
                float stop = WeaponLay.Solve(weapon, in goal, weapon.Aim.Yaw, weapon.Aim.Pitch).Item1;
                // Signed overshoot past the arc: a solved 95 against a limit of 90 moves the yaw
                // back 5.
                float miss = stop - arcs.ClampYaw(stop);
                if (Mathf.Abs(miss) < Near) return yaw;
                yaw -= miss;
            }

            // After three tries the yaw may still lie past the arc.
            return yaw;
        }
    }
}
