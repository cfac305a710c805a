using UnityEngine;

namespace MannedWeapons
{
    /// <summary>Pointing a weapon where its shell would really land, taking its own motion with it.</summary>
    internal static class WeaponLay
    {
        /// <summary>
        /// Solve rounds: each one moves the launch point to where the muzzle sits for the new
        /// turns.
        /// </summary>
        private const int Rounds = 3;
        /// <summary>
        /// Lead rounds: each one refines the flight time used for lead and drop.
        /// </summary>
        private const int Leads = 3;

        /// <summary>An aim point this close in is held as a direction rather than run out to.</summary>
        private const float Close = 1f;

        /// <summary>
        /// Where to point so the shell meets the sight's point, by a few rounds of working: the way is worked out from
        /// where the muzzle lands for the current turns, and the carrier's motion is taken at the muzzle as well.
        /// </summary>
        public static (float yaw, float pitch) Solve(MannedWeapon weapon, in Sight sight, float yaw, float pitch)
        {
            ShotFlight flight = weapon.Flight;

            for (int i = 0; i < Rounds; i++)
            {
                // The muzzle moves as the weapon turns, so the start point is worked out again
                // from the latest turns each round.
                Vector3 from = Launch(weapon, in flight, yaw, pitch);
                (yaw, pitch) = Angles(weapon, Way(in flight, from, in sight, Carried(weapon, in flight, from)));
            }
            return (yaw, pitch);
        }

        /// <summary>
        /// The way the shell must start travelling from its muzzle: toward a hit point it is led and arced to meet it;
        /// with nothing hit, it is laid for where its drop meets the water.
        /// </summary>
        public static Vector3 Way(in ShotFlight flight, Vector3 from, in Sight sight, Vector3 carried)
        {
            Vector3 run = sight.Point - from;
            // Within a metre flat the solution is unstable, so the gaze direction is used instead.
            if (new Vector2(run.x, run.z).magnitude < Close) return sight.Ahead;

            return sight.Hit ? Reach(in flight, run, carried) : Open(in flight, from, in sight);
        }

        /// <summary>The shell's real start for a pair of turns.</summary>
        public static Vector3 Launch(MannedWeapon weapon, in ShotFlight flight, float yaw, float pitch)
        {
            Transform yawPart = weapon.Frame.Yaw;
            Transform pitchPart = weapon.Frame.Pitch;
            Quaternion turn = Base(weapon) * Quaternion.Euler(0f, yaw, 0f);

            // The pitch pivot's offset is taken into the yaw part's local frame and then turned by
            // the new yaw, and the muzzle offset is added, turned by yaw and pitch.
            return yawPart.position + turn * (Quaternion.Inverse(yawPart.rotation) * (pitchPart.position - yawPart.position)) +
                   turn * Quaternion.Euler(-pitch, 0f, 0f) * flight.From;
        }

        /// <summary>The direction for a pair of turns, built from those turns alone.</summary>
        public static Vector3 Direction(MannedWeapon weapon, float yaw, float pitch) =>
            Base(weapon) * Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;

        /// <summary>Two turns recovered from a bearing in the frame's own terms.</summary>
        public static (float yaw, float pitch) Angles(MannedWeapon weapon, Vector3 way)
        {
            Vector3 local = Quaternion.Inverse(Base(weapon)) * way.normalized;
            // Y is clamped before Asin, since rounding can push a normalized value just past ±1
            // and give NaN.
            return (Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Keeps the turns inside the arcs: where the pitch runs past its limit, the yaw is redone so the clamped
        /// direction stays nearest the wanted one, choosing the solution nearest the current yaw.
        /// </summary>
        public static (float yaw, float pitch) Hold(MannedWeapon weapon, WeaponArcs arcs, float yaw, float pitch)
        {
            float furthest = Mathf.Clamp(pitch, arcs.PitchDown, arcs.PitchUp);
            // The yaw is redone only when pitch was clamped; otherwise it is kept as is.
            if (furthest != pitch) yaw = Upright(weapon, Direction(weapon, yaw, pitch), furthest, yaw);

            return (arcs.ClampYaw(yaw), furthest);
        }

        private static float Upright(MannedWeapon weapon, Vector3 way, float pitch, float near)
        {
            // Of the two yaws that solve for this pitch, the one nearest the current turn is taken;
            // where no yaw is defined the current one stands.
            Vector3 onPlane = Quaternion.Inverse(Base(weapon)) * new Vector3(way.z, 0f, -way.x).normalized;
            float angle = pitch * Mathf.Deg2Rad;
            // These are the coefficients of a·cos(y) + b·sin(y) = c for the yaw y in which the
            // clamped pitch lies nearest the wanted direction.
            float cosine = onPlane.x * Mathf.Cos(angle), sine = onPlane.z * Mathf.Cos(angle);
            float together = Mathf.Sqrt(cosine * cosine + sine * sine);
            // When both are near zero, every yaw fits equally well, so the current one is kept.
            if (together < 1e-4f) return near;

            float turn = Mathf.Atan2(sine, cosine);
            float reach = Mathf.Asin(Mathf.Clamp(-onPlane.y * Mathf.Sin(angle) / together, -1f, 1f));
            float one = Mathf.DeltaAngle(0f, (reach - turn) * Mathf.Rad2Deg);
            // The second solution of asin is π minus the first.
            float other = Mathf.DeltaAngle(0f, (Mathf.PI - reach - turn) * Mathf.Rad2Deg);
            return Mathf.Abs(Mathf.DeltaAngle(near, one)) <= Mathf.Abs(Mathf.DeltaAngle(near, other)) ? one : other;
        }

        /// <summary>
        /// The shell's position after it has covered a flat distance along a way; with an arc and a falling shell,
        /// gravity's drop and the integration's extra drop over that time are taken off.
        /// </summary>
        public static Vector3 Along(in ShotFlight flight, Vector3 from, Vector3 way, float flat, bool arc)
        {
            // A near-vertical way is floored at 0.01 so the division does not blow up.
            float scale = Mathf.Max(0.01f, new Vector2(way.x, way.z).magnitude);
            if (!arc || !flight.Falls) return from + way * (flat / scale);

            // The flight time to cover that flat distance is the horizontal speed, Speed times
            // scale, into the distance.
            float time = flat / (flight.Speed * scale);
            return from + way * (flight.Speed * time) + Vector3.down * (0.5f * flight.Gravity * time * time + Extra(in flight, time));
        }

        /// <summary>The carrier's velocity at the muzzle, for shells that carry it; zero otherwise.</summary>
        public static Vector3 Carried(MannedWeapon weapon, in ShotFlight flight, Vector3 from)
        {
            Rigidbody carrier = flight.Carried && flight.Speed > 0.01f ? weapon.Carrier : null;
            return carrier != null ? carrier.GetPointVelocity(from) : Vector3.zero;
        }

        // The turns act about the yaw part's parent, so a weapon on a leaning deck
        // turns about the deck's own vertical.
        private static Quaternion Base(MannedWeapon weapon) =>
            weapon.Frame.Yaw.parent != null ? weapon.Frame.Yaw.parent.rotation : Quaternion.identity;

        /// <summary>
        /// The direction toward a hit point: the carrier's motion over the flight time is taken off the run and the
        /// integration's extra drop added back, then the arc is solved again with the new flight time.
        /// </summary>
        private static Vector3 Reach(in ShotFlight flight, Vector3 run, Vector3 carried)
        {
            if (flight.Speed <= 0.01f) return run.normalized;

            // The first guess is straight-line time; each round replaces it with the time on the
            // arc.
            float time = run.magnitude / flight.Speed;
            Vector3 way = run.normalized;
            // Nothing to lead and nothing to sag: one round does it.
            for (int turn = 0, most = carried.sqrMagnitude > 1e-6f || flight.Falls ? Leads : 1; turn < most; turn++)
                way = Arc(in flight, run - carried * time + Vector3.up * Extra(in flight, time), out time);

            return way;
        }

        /// <summary>The extra drop the physics integration adds over this long a flight.</summary>
        private static float Extra(in ShotFlight flight, float time) =>
            flight.Falls ? 0.5f * flight.Gravity * time * Time.fixedDeltaTime : 0f;

        /// <summary>The low-arc bearing whose shell passes through the run's end, and the time it takes to go.</summary>
        private static Vector3 Arc(in ShotFlight flight, Vector3 run, out float time)
        {
            Vector3 across = new Vector3(run.x, 0f, run.z);
            float far = across.magnitude, speed = flight.Speed, gravity = flight.Gravity;
            // With no flat distance or no gravity, the shot is aimed straight and timed in a
            // straight line.
            if (far < 0.01f || gravity <= 0f)
            {
                time = run.magnitude / speed;
                return run.normalized;
            }

            float quick = speed * speed;
            float inside = quick * quick - gravity * (gravity * far * far + 2f * run.y * quick);
            // The minus root gives the low arc. When the target is out of reach, 45°, the
            // farthest-reaching angle, is used.
            float angle = inside >= 0f ? Mathf.Atan2(quick - Mathf.Sqrt(inside), gravity * far) : Mathf.PI / 4f;

            // Flight time is the flat distance over the horizontal speed along the chosen angle.
            time = far / (speed * Mathf.Cos(angle));
            return across / far * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
        }

        /// <summary>A sight with nothing hit: the bearing toward where the shell's drop meets the water along the gaze.</summary>
        private static Vector3 Open(in ShotFlight flight, Vector3 from, in Sight sight)
        {
            Vector3 run = sight.Point - from;
            float far = new Vector2(run.x, run.z).magnitude;
            float angle = Mathf.Atan2(run.y, far);

            Vector3 stop = OnRay(in sight, from, Down(in flight, from.y, angle, far));
            Vector3 way = stop - from;
            Vector3 bearing = new Vector3(way.x, 0f, way.z).normalized;
            // The arc angle is kept as the gaze's own elevation; only the bearing turns toward the
            // splash point.
            return bearing * Mathf.Cos(angle) + Vector3.up * Mathf.Sin(angle);
        }

        /// <summary>How far a shell heading at <paramref name="angle"/> travels from <paramref name="height"/> before it reaches the water, or <paramref name="far"/> when it does not fall or starts at or below the water.</summary>
        private static float Down(in ShotFlight flight, float height, float angle, float far)
        {
            // When no zone system is present, 30 is used as the water level.
            float over = height - (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
            float horizontal = Mathf.Cos(angle);

            if (!flight.Falls || over <= 0f || horizontal < 0.01f) return far;

            float curve = flight.Gravity / (2f * flight.Speed * flight.Speed * horizontal * horizontal);
            float slope = Mathf.Tan(angle);
            // The positive root of curve·x² − slope·x − over = 0, the flat distance at which the
            // drop reaches the water.
            return (slope + Mathf.Sqrt(slope * slope + 4f * curve * over)) / (2f * curve);
        }

        /// <summary>
        /// The point along the sight's gaze at that flat distance from the shell's start, or the sight's point where
        /// the gaze never gets that far.
        /// </summary>
        private static Vector3 OnRay(in Sight sight, Vector3 from, float flat)
        {
            float originX = sight.Eye.x - from.x, originZ = sight.Eye.z - from.z;
            float directionX = sight.Ahead.x, directionZ = sight.Ahead.z;

            float a = directionX * directionX + directionZ * directionZ;
            float b = originX * directionX + originZ * directionZ;
            float c = originX * originX + originZ * originZ - flat * flat;

            float inside = b * b - a * c;
            // The far intersection of the gaze's flat path with a circle of radius flat around the
            // muzzle.
            return a < 1e-6f || inside < 0f ? sight.Point : sight.Eye + sight.Ahead * ((-b + Mathf.Sqrt(inside)) / a);
        }
    }
}
