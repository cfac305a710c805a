using UnityEngine;

namespace Broadside
{
    // THE READOUT: how FAST and how MANOEUVRABLE a design is, worked out from its stats
    // and its hull without any water test, measured against a plain karve.

    public readonly struct KwBpShipRef
    {
        public float AngularDamping { get; }
        public float Sideways { get; }
        public float Rowing { get; }
        public float Step { get; }

        public KwBpShipRef(float angularDamping, float sideways, float rowing, float step)
        {
            AngularDamping = angularDamping; Sideways = sideways; Rowing = rowing; Step = step;
        }

        public static KwBpShipRef Game()
        {
            // With no scene or no ship prefab loaded, the karve defaults below are used as a
            // whole. The live values are never mixed with the defaults.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("KW_ship") : null;
            Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
            // A non-positive physics step falls back to the karve's 0.02 s.
            float step = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : Karve.Step;
            return ship != null
                ? new KwBpShipRef(ship.m_angularDamping, ship.m_dampingSideway, ship.m_backwardForce, step)
                : Karve;
        }

        // The defaults used when the ship prefab is not loaded.
        public static readonly KwBpShipRef Karve = new KwBpShipRef(0.05f, 0.15f, 0.2f, 0.02f);
    }

    public sealed class KwBpHandling
    {
        /// <summary>
        /// At the default 0.02 s step, 3000 steps simulate one minute of steady turning.
        /// </summary>
        private const int Steps = 3000;

        public static readonly KwBpHandling None = new KwBpHandling();

        // Top speed of a plain square-sailed karve, the yardstick for Relative.
        private static readonly float Karve = KwSailSpeeds.Best(KwSailMix.Only(KwSailKind.Square), 0.03f, 0.00025f).Item1;

        public float TopSpeed { get; private set; }
        public float BestAngle { get; private set; } = 180f;
        public float Closest { get; private set; } = 180f;
        public float KarveSpeed { get; private set; } = 1f;
        public float RowSpeed { get; private set; }
        public float Circle { get; private set; }             // turning circle

        /// <summary>
        /// This is 0 rather than a division when the yardstick speed is not positive.
        /// </summary>
        public float Relative => KarveSpeed > 0f ? TopSpeed / KarveSpeed : 0f;

        public static KwBpHandling Of(KwShipStats stats, KwBpHull hull, KwBpShipRef ship)
        {
            // The quadratic drag is chosen so that Speed 1 gives 0.001 × 0.25 = 0.00025. That is
            // the same drag the karve yardstick is computed with.
            float drag = 0.001f / (stats.Speed * stats.Speed) * 0.25f;
            (float best, float at) = KwSailSpeeds.Best(stats.Mix, stats.SailFactor, drag);

            // RowSpeed is where one step of rowing force equals quadratic drag. With the defaults,
            // sqrt(0.2 × 0.02 / 0.00025) = sqrt(16) = 4.
            var handling = new KwBpHandling
            {
                TopSpeed = best,
                BestAngle = at,
                Closest = KwSailSpeeds.Closest(stats.Mix, stats.SailFactor, drag, best),
                KarveSpeed = Karve,
                RowSpeed = Mathf.Sqrt(ship.Rowing * ship.Step / drag),
            };

            // A design with no push at all has nothing to turn it, so no circle.
            float push = drag * best * best;
            // The rudder's grip grows with the Steering stat, at 0.18 per unit.
            handling.Circle = push > 0f ? Turn(push, drag, 0.18f * stats.Steering, hull, ship) : 0f;

            return handling;
        }

        private static float Turn(float push, float drag, float rudder, KwBpHull hull, KwBpShipRef ship)
        {
            float length = hull.Length;
            // This is the moment of inertia per unit mass of a flat rectangle, length by beam.
            float inertia = (length * length + hull.Beam * hull.Beam) / 12f;

            // Start at the speed it sails straight at, so what is measured is the turn
            // and not the catch-up.
            var velocity = new Vector2(0f, Mathf.Sqrt(push / drag));
            float heading = 0f, omega = 0f;

            for (int i = 0; i < Steps; i++)
            {
                var fwd = new Vector2(Mathf.Sin(heading), Mathf.Cos(heading));
                var right = new Vector2(fwd.y, -fwd.x);

                velocity = Dragged(velocity, fwd, right, omega, drag, ship);
                // Spin decays by a quarter of the angular damping on every step.
                omega -= omega * ship.AngularDamping * 0.25f;

                // The rudder bites in proportion to the speed through the water.
                float side = Vector2.Dot(velocity, fwd) * rudder * ship.Step;
                // Push always acts along the bow. The rudder force pushes the hull sideways, away
                // from the turn.
                velocity += fwd * push - right * side;
                // The rudder acts at the stern, half a length from the centre, giving the torque.
                omega += side * (length / 2f) / inertia;

                heading += omega * ship.Step;
            }

            // The negated test also treats a NaN turn rate as no turn.
            if (!(omega > 0.0001f))
            {
                return 0f;                                      // steering nothing — parked
            }

            // The diameter of the circle swept at this speed and turn rate.
            return 2f * velocity.magnitude / omega;
        }

        /// <summary>
        /// There are three losses per step. The first is forward damping that grows with turn rate.
        /// The second is quadratic forward drag and the third is quadratic sideways drag. The last
        /// two are each capped at 1 per step so that a high speed cannot reverse the velocity.
        /// </summary>
        private static Vector2 Dragged(Vector2 v, Vector2 fwd, Vector2 right, float omega, float drag, KwBpShipRef ship)
        {
            float along = Vector2.Dot(v, fwd);
            float across = Vector2.Dot(v, right);
            float spin = 0.3f + Mathf.Abs(omega) * 0.8f;
            v -= fwd * (along * Mathf.Clamp01(spin * ship.Step));
            v -= fwd * Mathf.Clamp(along * along * Mathf.Sign(along) * drag, -1f, 1f);
            v -= right * Mathf.Clamp(across * across * Mathf.Sign(across) * ship.Sideways * 0.25f, -1f, 1f);
            return v;
        }
    }
}
