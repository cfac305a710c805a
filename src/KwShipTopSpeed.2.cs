/*
 * Estimates a ship's top speed for a speed setting, scaled by skill. Rowing settings use a closed
 * form; sail settings search for the speed where sail push equals drag.
 */
using UnityEngine;
namespace Broadside {
    internal static class KwShipTopSpeed {
        private const int Steps = 30;
        public static float At(Ship ship, Ship.Speed setting, float skill) {
            if (setting == Ship.Speed.Slow || setting == Ship.Speed.Back)
                return Rowing(ship) * skill;
            // Any setting other than rowing, half or full gives 0.
            if (setting != Ship.Speed.Half && setting != Ship.Speed.Full)
                return 0f;
            KwShipWind wind = ship.GetComponent<KwShipWind>();
            if (wind == null || EnvMan.instance == null)
                return 0f;
            return Sailing(ship, wind.Mix, setting == Ship.Speed.Half) * skill;
        }
        private static float Rowing(Ship ship) {
            float drag = Mathf.Max(ship.m_dampingForward * 0.25f, 1e-9f);
            // Steady state when the force per step equals drag × v²: v = √(F·dt / drag). The drag
            // floor avoids dividing by zero.
            return Mathf.Sqrt(Mathf.Max(0f, ship.m_backwardForce) * Time.fixedDeltaTime / drag);
        }
        private static float Sailing(Ship ship, KwSailMix mix, bool half) {
            float drag = Mathf.Max(ship.m_dampingForward * 0.25f, 1e-9f);
            float lo = 0f, hi = 45f;
            // With no net push even at 0.01, the ship is taken as unable to move.
            if (Excess(ship, mix, half, drag, 0.01f) <= 0f) return 0f;
            // Thirty halvings of 0–45 narrow the bracket to about 4e-8.
            for (int i = 0; i < Steps; i++) {
                float mid = (lo + hi) / 2f;
                if (Excess(ship, mix, half, drag, mid) > 0f) lo = mid;
                else hi = mid;
            }
            // lo is always a speed where push still exceeds drag.
            return lo;
        }
        private static float Excess(Ship ship, KwSailMix mix, bool half, float drag, float speed) {
            // The heading is flattened so pitch does not change the wind calculation.
            Vector3 heading = Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up).normalized;
            KwApparentWind wind = KwShipWind.Air(heading * speed, heading);
            // Half sail halves the push.
            float push = Vector3.Dot(KwRigDamageDrive.Push(ship, mix, wind, half), heading) * wind.Strength * ship.m_sailForceFactor * (half ? 0.5f : 1f);
            return push - drag * speed * speed;
        }
    }
}
