/*
 * Estimates a ship's top speed for a speed setting, multiplied by skill. Rowing settings solve the
 * balance of backward force against quadratic drag directly; sail settings bisect between 0 and 45
 * for the speed at which sail push along the heading equals drag. Any other setting, or a missing
 * KwShipWind or EnvMan, yields 0.
 */
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    internal static class KwShipTopSpeed
    {
        private const int Steps = 30;

        public static float At(Ship ship, Ship.Speed setting, float skill)
        {
            if (setting == Ship.Speed.Slow || setting == Ship.Speed.Back)
                return Rowing(ship) * skill;

            if (setting != Ship.Speed.Full && setting != Ship.Speed.Half)
                return 0f;

            KwShipWind c = ship.GetComponent<KwShipWind>();
            if (c == null || EnvMan.instance == null)
                return 0f;
            return Sailing(ship, c.Mix, setting == Ship.Speed.Half) * skill;
        }

        private static float Rowing(Ship ship)
        {
            // Drag is floored at 1E-09 so the division never hits zero. Example: force 0.5, step
            // 0.02 and drag 0.001 give sqrt(10), about 3.16.
            float drag = Mathf.Max(KwShipTrim.Of(ship)
                .ForwardDrag(ship) * 0.25f, 1E-09f);
            return Mathf.Sqrt(Mathf.Max(
                0f, ship.m_backwardForce) * Time.fixedDeltaTime /
                drag);
        }

        private static float Sailing(Ship ship, KwSailMix mix, bool half)
        {
            float drag = Mathf.Max(KwShipTrim.Of(ship)
                .ForwardDrag(ship) * 0.25f, 1E-09f);
            float low = 0f;
            float high = 45f;

            // If the sails cannot beat drag even at 0.01, the ship is treated as stalled.
            if (Excess(ship, mix, half, drag, 0.01f) <= 0f)
                return 0f;

            // Thirty halvings of the 45-wide range narrow it to about 4E-08; low always keeps
            // positive excess, so it is returned.
            for (int i = 0; i < Steps; i++)
            {
                float middle = (low + high) / 2f;
                if (Excess(ship, mix, half, drag, middle) > 0f)
                    low = middle;
                else
                    high = middle;
            }
            return low;
        }

        private static float Excess(
            Ship ship, KwSailMix mix, bool half, float drag, float speed)
        {
            Vector3 heading = Vector3.ProjectOnPlane(
                ship.transform.forward, Vector3.up).normalized;
            // Apparent wind for the ship moving at this speed along its flattened heading.
            KwApparentWind wind = KwShipWind.Air(heading * speed, heading);
            // Positive while sail force along the heading exceeds drag times speed squared; half
            // sail halves the push.
            return Vector3.Dot(
                KwRigDamageDrive.Push(ship, mix, wind, half), heading) *
                wind.Strength * KwShipTrim.Of(ship).SailForce(ship) *
                (half ? 0.5f : 1f) - drag * speed * speed;
        }

    }
}
