using UnityEngine;

namespace MannedWeapons
{
    internal static class ViewTilt
    {
        const int Tries = 4;
        const float Near = 0.02f;
        /// <summary>
        /// One held pitch is shared across all weapons; Begin seeds it again on each new weapon.
        /// </summary>
        static float pitch;

        /// <summary>The look pitch the view is held at.</summary>
        internal static float Now => pitch;

        /// <summary>Start from the barrel's current depression, or the mount's forward when there is no frame.</summary>
        public static void Begin(MannedWeapon weapon)
        {
            Vector3 ahead = weapon.Frame == null ? weapon.transform.forward : weapon.Frame.Pitch.forward;
            // Positive pitch looks down: a barrel pointing 0.5 upward gives -30. The clamp keeps
            // Asin within its domain despite rounding.
            pitch = -Mathf.Asin(Mathf.Clamp(ahead.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Eases the pitch toward the wanted look within the look limits, then holds it where the barrel's pitch
        /// stops can still follow it.
        /// </summary>
        public static float Step(MannedWeapon weapon, Player player, Quaternion yaw, float wanted, float dt)
        {
            WeaponArcs arcs = weapon.Design.Aim;
            // Rate-limited first, then kept inside the look limits before the barrel is consulted.
            pitch = Mathf.Clamp(Mathf.MoveTowards(pitch, wanted, arcs.TiltRate * dt), -arcs.LookUp, arcs.LookDown);
            // Camera needs the game camera, and solving needs a frame; without them the eased
            // pitch stands.
            if (GameCamera.instance != null && weapon.Frame != null)
                pitch = Mathf.Clamp(Held(weapon, player, arcs, yaw, pitch), -arcs.LookUp, arcs.LookDown);
            return pitch;
        }

        /// <summary>
        /// The look pitch whose aim the barrel can reach within <see cref="WeaponArcs.PitchDown"/> and
        /// <see cref="WeaponArcs.PitchUp"/>. When the solved pitch lies past a stop, the look is moved to where the
        /// barrel at that stop would carry the shot, and solved again.
        /// </summary>
        static float Held(MannedWeapon weapon, Player player, WeaponArcs arcs, Quaternion yaw, float look)
        {
            // At most four solves; if the aim is still past a stop, the last look is returned.
            for (int tried = 0; tried < Tries; tried++)
            {
                Vector3 ahead = yaw * Quaternion.Euler(look, 0f, 0f) * Vector3.forward;
                Vector3 eye = Camera(player, ahead);
                Sight goal = WeaponSight.Target(weapon, arcs, eye, ahead);
                (float turn, float tilt) = WeaponLay.Solve(weapon, in goal, weapon.Aim.Yaw, weapon.Aim.Pitch);
                float stop = Mathf.Clamp(tilt, arcs.PitchDown, arcs.PitchUp);
                // A solved tilt within 0.02 degrees of its stop counts as reachable.
                if (Mathf.Abs(tilt - stop) < Near) return look;

                look = Toward(weapon, eye, yaw, in goal, arcs.ClampYaw(turn), stop);
            }

            return look;
        }

        /// <summary>
        /// The camera's position swung about the eye so that it looks along <paramref name="ahead"/>.
        /// </summary>
        internal static Vector3 Camera(Player player, Vector3 ahead)
        {
            Transform camera = GameCamera.instance.transform;
            Vector3 eye = player.m_eye.position;
            // Turns the camera's offset from the eye, so the eye stays fixed and only the camera
            // swings.
            return eye + Quaternion.FromToRotation(camera.forward, ahead) * (camera.position - eye);
        }

        /// <summary>
        /// The look pitch from <paramref name="eye"/> toward the point a barrel laid at <paramref name="turn"/> and
        /// <paramref name="stop"/> would carry the shot to, at the sight's range.
        /// </summary>
        static float Toward(MannedWeapon weapon, Vector3 eye, Quaternion yaw, in Sight sight, float turn, float stop)
        {
            ShotFlight flight = weapon.Flight;
            Vector3 breech = WeaponLay.Launch(weapon, in flight, turn, stop);
            Vector3 plan = sight.Point - breech;
            Vector3 barrel = WeaponLay.Direction(weapon, turn, stop);
            Vector3 aim = WeaponLay.Along(flight, breech, barrel, new Vector2(plan.x, plan.z).magnitude, sight.Hit) - eye;
            float range = Vector3.Dot(aim, yaw * Vector3.forward);
            // Negated because positive pitch looks down. The range is floored at 0.01, so a point
            // level with or behind the eye gives a steep pitch rather than a flipped one.
            return -Mathf.Atan2(aim.y, Mathf.Max(0.01f, range)) * Mathf.Rad2Deg;
        }
    }
}
