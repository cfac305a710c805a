/*
 * Samples the sea against a hull's sections while the camera is within 150 units, at most every
 * tenth of a second. Set stores the sections with their half breadths at the waterline and sizes
 * the per-probe arrays. Each update probes the water at both sides of every section in the ship's
 * frame and turns the two points into a line, kept as a normal and a level. Decide then gives the
 * flood handover the deck's state and, for each wet hold, the mean gap between that sea line and
 * the hold's water plane. Version counts completed updates.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Reads the sea beside each hull section a few times a second while the hull is close, as a line across the
    /// section, and hands each hold the gap between that sea and its own water.
    /// </summary>
    public sealed class KwShipSeaInside : MonoBehaviour
    {
        private const float Every = 0.1f;
        /// <summary>
        /// Water levels at or below this count as no water under a probe.
        /// </summary>
        private const float NoWater = -1000f;
        /// <summary>
        /// The least breadth a section is probed at, so a probe is never closer than 0.2 units to
        /// the centreline.
        /// </summary>
        private const float Narrowest = 0.4f;
        private const float Far = 150f;
        /// <summary>
        /// Returned by Gap when no section inside the hold has a usable line.
        /// </summary>
        private const float NoGap = 99f;
        private float waterline;         // the level the hull's sections are taken to stand at

        public int Version { get; private set; }

        public List<(float at, Vector2[] keel)> Rings => rings;

        public bool[] Found { get; private set; } = new bool[0];

        public Vector2[] Normals { get; private set; } = new Vector2[0];
        public float[] Levels { get; private set; } = new float[0];

        public KwFloodHolds Holds => Flood != null ? Flood.Holds : null;

        public bool Sinking => handover.Sinking;

        public bool Sea(int k) => handover.Sea(k);

        private KwShipFlood flood;
        private readonly KwFloodHandover handover = new KwFloodHandover();
        private List<(float at, Vector2[] keel)> rings = new List<(float at, Vector2[] keel)>();
        private float at = -99f;
        private float[] halves = new float[0];
        private WaterVolume[] seas = new WaterVolume[0];

        private KwShipFlood Flood => flood != null ? flood : flood = GetComponent<KwShipFlood>();

        public void Set(List<(float at, Vector2[] keel)> sections, float line)
        {
            rings = sections;
            waterline = line;
            var n = sections.Count;
            halves = new float[n];
            // Two cached water volumes per section, left at 2k and right at 2k+1, plus a last slot
            // for the deck check.
            seas = new WaterVolume[2 * n + 1];
            for (var k = 0; k < n; k++)
            {
                // Half breadth at the waterline, raised so sides closer together than 0.4 units
                // are probed 0.2 either side.
                halves[k] = Mathf.Max(KwSectionMath.Breadth(sections[k].keel, line), Narrowest) / 2f;
            }

            Found = new bool[n];
            Normals = new Vector2[n];
            Levels = new float[n];
        }

        /// <summary>
        /// Whether the hold at this point along the ship is taking the sea.
        /// </summary>
        public static bool SeaAt(Component ship, Vector3 world)
        {
            var inside = ship.GetComponent<KwShipSeaInside>();
            var holds = inside != null ? inside.Holds : null;
            // False when the ship has no KwShipSeaInside or no holds; otherwise the point's
            // ship-local z picks the hold.
            return holds != null && inside.Sea(holds.At(ship.transform.InverseTransformPoint(world).z));
        }

        private void Update()
        {
            if (Time.time - at < Every || Distant())
            {
                return;
            }

            // The elapsed time is capped at one second, so the first update after a long gap
            // cannot take one huge step.
            var dt = Mathf.Min(Time.time - at, 1f);
            at = Time.time;
            // World up in the ship's frame; it defines the level plane that probe points are slid
            // along.
            var up = transform.InverseTransformDirection(Vector3.up);

            var heading = Vector3.forward - up.z * up;
            // Forward with its upward part removed, scaled so its z is 1; with up (0, 0.8, 0.6) it
            // gives slide (0, -0.75, 1), dropping 0.75 per unit of z and so staying level.
            // Near-vertical pitches fall back to plain forward.
            var slide = heading.z > Every ? heading / heading.z : Vector3.forward;
            for (var k = 0; k < rings.Count; k++)
            {
                Found[k] = Line(k, up, slide);
            }

            Decide(dt);
            Version++;
        }

        /// <summary>
        /// A section's sea line, from the water at both of its sides. False where either side has no water under it.
        /// </summary>
        private bool Line(int r, Vector3 up, Vector3 slide)
        {
            var z = rings[r].at;
            var half = halves[r];
            if (!Surface(2 * r, new Vector3(-half, waterline, z), slide, z, out var left)
                || !Surface(2 * r + 1, new Vector3(half, waterline, z), slide, z, out var right))
            {
                return false;
            }

            var delta = right - left;
            // The normal is perpendicular to the left-to-right line; when the two points coincide,
            // the hull's own up is used instead.
            var normal = delta.sqrMagnitude > 1e-6f
                ? new Vector2(-delta.y, delta.x).normalized
                : new Vector2(up.x, up.y).normalized;
            // The normal is flipped where needed so it always points to the ship's up side.
            if (normal.x * up.x + normal.y * up.y < 0f)
            {
                normal = -normal;
            }

            Normals[r] = normal;
            // Levels holds the line's offset along its normal, so the line is every point p with
            // dot(Normals, p) equal to it.
            Levels[r] = Vector2.Dot(normal, left);
            return true;
        }

        private bool Surface(int i, Vector3 local, Vector3 slide, float z, out Vector2 point)
        {
            var side = transform.TransformPoint(local);

            var levelled = new Vector3(side.x, SeaLevel, side.z);
            // Sampled at sea-level height over the probe's world xz, with this probe's WaterVolume
            // cached through the ref slot.
            var at = Floating.GetWaterLevel(levelled, ref seas[i]);
            var inside = transform.worldToLocalMatrix;
            var local2 = inside.MultiplyPoint3x4(new Vector3(side.x, at, side.z));
            // The water point is moved along the level plane back to the section's z, so both
            // sides lie in the section's own plane.
            local2 += slide * (z - local2.z);
            point = new Vector2(local2.x, local2.y);
            return at > NoWater;
        }

        private void Decide(float dt)
        {
            var holds = Holds;
            var flooding = Flood;
            if (holds == null || flooding == null)
            {
                return;
            }

            handover.Sink(DeckUnder(flooding), flooding.Share, dt);
            for (var k = 0; k < holds.Holds; k++)
            {
                // Dry holds get a gap of zero; only wet holds have their gap measured.
                handover.Step(k, holds.Holds, holds.Wet(k), holds.VolumeOf(k), holds.Wet(k) ? Gap(holds, k) : 0f, dt);
            }
        }

        /// <summary>
        /// The mean height of the sea over the hold's water, across the sections within the hold that have a line.
        /// <see cref="NoGap"/> where none has.
        /// </summary>
        private float Gap(KwFloodHolds holds, int k)
        {
            var up = holds.Up;
            // Widened by 0.01 at each end, so sections lying exactly on a hold's boundary are
            // counted in it.
            var aft = holds.Aft(k) - 0.01f;
            var fore = holds.Fore(k) + 0.01f;
            var level = holds.LevelOf(k);
            var sum = 0f;
            var count = 0;
            for (var r = 0; r < rings.Count; r++)
            {
                var z = rings[r].at;
                // Sections without a line, or with a normal or hull up close to horizontal, are
                // skipped because their divisions would blow up.
                if (z < aft || z > fore || !Found[r] || Mathf.Abs(Normals[r].y) < Every || Mathf.Abs(up.y) < Every)
                {
                    continue;
                }

                // Sea height at the centreline minus the hold's water height there; with level 1
                // and normal y 1 against hold level 0.5 and up (0, 1, 0), this adds 0.5.
                sum += Levels[r] / Normals[r].y - (level - up.z * z) / up.y;
                count++;
            }

            return count > 0 ? sum / count : NoGap;
        }

        private bool DeckUnder(KwShipFlood flooding)
        {
            var top = transform.TransformPoint(flooding.Top);
            // The deck counts as under when the sea above its top point stands higher than that
            // point; it uses the last water cache slot.
            return Floating.GetWaterLevel(new Vector3(top.x, SeaLevel, top.z), ref seas[seas.Length - 1]) > top.y;
        }

        private bool Distant()
        {
            return GameCamera.instance != null && (GameCamera.instance.transform.position - transform.position).sqrMagnitude > Far * Far;
        }

        /// <summary>
        /// Falls back to 30 when no ZoneSystem exists.
        /// </summary>
        private static float SeaLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }
}
