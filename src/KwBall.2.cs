using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A shot's flight, stepped under gravity; once it enters the water it is dragged down to a stop.
    /// </summary>
    public sealed class KwBall
    {
        /// <summary>How far above the sea level a ball starts looking for water.</summary>
        public const float Waves = 5f;

        private float top;
        private float path;
        private float dragged;

        public KwBall(Vector3 at, Vector3 velocity, float gravity, float dt)
        {
            At = at;
            Last = at;
            Velocity = velocity;
            Gravity = gravity;
            Dt = dt;
        }

        public Vector3 At { get; private set; }
        public Vector3 Last { get; private set; }
        public Vector3 Velocity { get; private set; }
        public float Gravity { get; private set; }
        public float Dt { get; private set; }
        public int Count { get; set; }

        /// <summary>Whether it has entered the water.</summary>
        public bool Under { get; private set; }

        /// <summary>Where it entered the water.</summary>
        public Vector3 Entered { get; private set; }

        /// <summary>Whether the water has stopped it.</summary>
        public bool Done { get; private set; }

        /// <summary>
        /// Without a zone system the sea level falls back to 30.
        /// </summary>
        public static float Sea => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        /// <summary>One step through the air.</summary>
        public Vector3 Step()
        {
            Last = At;
            // Gravity changes the velocity before the position moves, a semi-implicit Euler step.
            Velocity += Vector3.down * (Gravity * Dt);
            At += Velocity * Dt;
            return At;
        }

        public void Copy(KwBall other)
        {
            At = other.At;
            Last = other.Last;
            Velocity = other.Velocity;
            Gravity = other.Gravity;
            Dt = other.Dt;
            Count = other.Count;
            Under = other.Under;
            Entered = other.Entered;
            Done = other.Done;
            top = other.top;
            path = other.path;
            dragged = other.dragged;
        }

        /// <summary>One step, with the water's drag if it is in it.</summary>
        public Vector3 Fly()
        {
            Step();
            Water();
            return At;
        }

        /// <summary>Whether it is in the water, slowing it if so.</summary>
        public bool Water()
        {
            if (Under)
            {
                Swim(Last, At);
                return true;
            }
            // Above sea level plus the wave allowance the liquid level is not queried, which keeps
            // flight through the air cheap.
            if (At.y > Sea + Waves) return false;

            float surface = Floating.GetLiquidLevel(At, 1f, LiquidType.All);
            if (At.y >= surface) return false;

            // Where along the last step it crossed the surface.
            float t = Last.y > At.y ? Mathf.Clamp01((Last.y - surface) / (Last.y - At.y)) : 0f;
            Entered = Vector3.Lerp(Last, At, t);
            Under = true;
            // The surface height at entry is kept as the depth reference, even when the waves
            // later move.
            top = surface;
            path = 0f;
            dragged = 0f;
            Swim(Entered, At);
            return true;
        }

        private void Swim(Vector3 from, Vector3 at)
        {
            path += Vector3.Distance(from, at);
            // Reach runs half a step of travel past the path; it never goes below the drag already
            // applied, so drag only builds up.
            float reach = Mathf.Max(dragged, path + 0.5f * Velocity.magnitude * Dt);
            // A small upward push of 0.13 of gravity per step slows the sinking while the ball is
            // under water.
            Velocity = Velocity * KwWaterFlight.Kept(dragged, reach) + Vector3.up * (Gravity * 0.13f * Dt);
            dragged = reach;
            // Done judges both the remaining speed and the depth below the entry surface.
            Done = KwWaterFlight.Done(Velocity.magnitude, top - at.y);
        }
    }
}
