using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    /// <summary>The hull's buoyancy on a loaded ship's own rigidbody.</summary>
    ///
    /// <remarks>
    ///     One column a deck-frame metre long and a deck wide at each hull
    ///     section, pressed up by the mass it displaces and damped down by its
    ///     own heave speed, each taken at two stations — the port side and the
    ///     starboard side — because a single point at the section centre lets
    ///     the wave go by under one side and the hull rocks around it, which a
    ///     resting ship does not. A column that does not stand in the water is
    ///     skipped, so a run clear of the hull cannot lift it. The waterline is
    ///     resolved per column rather than taken flat from the sea level, since
    ///     Valheim's heightfield waves are in the tens of centimetres. Inertia
    ///     follows a length-by-beam-by-depth box, and gravity is switched off
    ///     until the area is ready and water is found under the hull, or a
    ///     while has passed without it, so the hull does not sink through
    ///     ground that is not there yet.
    /// </remarks>
    public sealed class KwShipHydro : MonoBehaviour
    {
        /// <summary>
        /// Sea water is taken as 1000 kg per cubic metre, so one cubic metre of wetted section
        /// lifts about 9810 N under Unity's default gravity.
        /// </summary>
        private const float Density = 1000f;
        private const float Damping = 0.3f;
        /// <summary>
        /// Seconds after the area is ready before gravity is handed back even with no water found,
        /// so a beached hull still drops onto the ground.
        /// </summary>
        private const float Waiting = 15f;
        /// <summary>
        /// Anything below this counts as "no water here"; Level and Hold compare against it rather
        /// than against an exact value.
        /// </summary>
        private const float NoWater = -1000f;
        private Rigidbody body;
        private ZNetView view;
        private float damp;
        private float waterplane;
        private bool wet;
        private bool released;

        /// <summary>
        ///     Where the surface has been for this hull — the hull's reported floating level.
        /// </summary>
        public float Waterline { get; private set; }

        /// <summary>True once a column has found water this run, which is when the hull is floating.</summary>
        public bool Afloat { get; private set; }

        /// <summary>
        ///     Take the body apart from the hull: the whole hull is transformed by stations and girths,
        ///     so the columns that support it are also derived from the hull, rather than sampled by
        ///     geometry colliders that would restate what the hull has already said.
        /// </summary>
        ///
        /// <param name="blueprint">The decoded hull.</param>
        /// <param name="hull">This ship's hull prefab entry.</param>
        public void Set(KwBlueprint blueprint, KwBpHull hull)
        {
            body = GetComponent<Rigidbody>();
            view = GetComponent<ZNetView>();
            Waterline = KwShipTuning.Draught(hull);
            Slices = KwHullSlices.Of(blueprint, hull, Waterline);
            // Two volume slots per section, port at 2*i and starboard at 2*i+1, so each side keeps
            // its own cached water volume between frames.
            volumes = new WaterVolume[Slices.Count * 2];
            // Weigh needs Slices and Waterline to be set first, since the mass and waterplane come
            // from them.
            Weigh(hull);
        }

        /// <summary>
        ///     Give the body the weight of what it displaces, its own meeting of sea and keel as the
        ///     waterplane, its centre of mass, and its inertia about each axis — the box it would have
        ///     stood in before the hull replaced the box.
        /// </summary>
        /// <param name="hull">The hull this body carries.</param>
        private void Weigh(KwBpHull hull)
        {
            KwShipWeight weight = KwShipWeight.Of(Slices, Waterline);
            float mass = weight.Mass;
            float length = hull.Length;
            float beam = hull.Beam;
            float depth = hull.Depth;
            waterplane = weight.Waterplane;
            body.mass = mass;
            body.centerOfMass = weight.Centre;
            // Solid-box inertia, m/12 times the sum of the two other squared dimensions; for
            // example a 10 x 3 x 2 box of 12000 kg gets 1000 * (100 + 4) = 104000 about x.
            body.inertiaTensor = new Vector3(
                length * length + depth * depth,
                length * length + beam * beam, beam * beam + depth * depth) * (mass / 12f);
            body.inertiaTensorRotation = Quaternion.identity;
            // Damping is set to 0.6 of the critical value sqrt(k*m), with k = rho*g*waterplane as
            // the heave stiffness; k is floored at 1 so a zero waterplane cannot zero it out.
            damp = 0.6f * Mathf.Sqrt(Mathf.Max(Density * -Physics.gravity.y * waterplane, 1f) * mass);
        }

        /// <summary>
        ///     Apply the forces: one per side at each station, its lift at the wetted centre and its
        ///     damping at the samples (so the ship settles level rather than only upright at a point),
        ///     and gravity is held off until the area is ready so the hull does not sink through the
        ///     unbuilt ground.
        /// </summary>
        public bool Float()
        {
            // This is reset every physics step, so Afloat only reports a column that found water
            // on this call.
            Afloat = false;
            // While the hold is on, no buoyancy is applied, so the frozen hull cannot be shoved
            // around before gravity is back.
            if (body == null || !Hold())
            {
                return false;
            }
            float g = -Physics.gravity.y;
            // World up is expressed in hull coordinates, so the section maths can tilt the
            // waterline by the hull's own heel and trim.
            Vector3 up = transform.InverseTransformDirection(Vector3.up);
            for (int i = 0; i < Slices.Count; i++)
            {
                Slice(i, g, up);
            }
            // Flooding runs after every section has pushed, and only on ships that carry the
            // component.
            if (TryGetComponent(out KwShipFlood flood))
            {
                flood.Step();
            }
            return true;
        }

        /// <summary>One section, sampled at both sides, with no water lifting it unless a surface is actually beneath it.</summary>
        /// <param name="i">Which hull section this is.</param>
        /// <param name="g">Gravity magnitude, for the lift.</param>
        /// <param name="up">The hull's up, taken into hull coordinates to find how much of the section each waterline cuts.</param>
        private void Slice(int i, float g, Vector3 up)
        {
            KwHullSlice s = Slices[i];
            // The breadth is floored at 0.4 m, so a pinched bow or stern section still gets two
            // separate stations and the roll below never divides by zero.
            float halfb = Mathf.Max(s.Breadth, 0.4f) / 2f;
            Vector3 port = transform.TransformPoint(new Vector3(-halfb, Waterline, s.Z));
            Vector3 star = transform.TransformPoint(new Vector3(halfb, Waterline, s.Z));
            float lp = Level(2 * i, port);
            float ls = Level(2 * i + 1, star);
            // If either side lacks water, the whole section is skipped, so a section half over
            // land adds neither lift nor damping.
            if (lp < NoWater || ls < NoWater)
            {
                return;
            }
            // The wave slope across the beam, in metres per metre; it is taken off the hull's heel
            // so the cut follows the tilted surface rather than a flat one.
            float roll = (ls - lp) / (2f * halfb);
            float sea = (lp + ls) / 2f;
            // The surface height relative to the hull origin at this station, with the hull's trim
            // over s.Z taken out.
            float wet = KwSectionMath.Wet(s.Shape, up.x - roll, up.y, sea - transform.position.y - up.z * s.Z,
                out Vector2 centre);
            if (wet <= 0f)
            {
                return;
            }
            Afloat = true;
            body.AddForceAtPosition(Vector3.up * (Density * g * wet * s.Length),
                transform.TransformPoint(new Vector3(centre.x, centre.y, s.Z)), ForceMode.Force);
            // Each section takes its share of the damping in proportion to its plan area over the
            // whole waterplane, halved between the two stations.
            float resist = damp * (s.Breadth * s.Length / Mathf.Max(waterplane, 0.01f)) / 2f;
            body.AddForceAtPosition(Vector3.up * (-resist * body.GetPointVelocity(port).y), port, ForceMode.Force);
            body.AddForceAtPosition(Vector3.up * (-resist * body.GetPointVelocity(star).y), star, ForceMode.Force);
        }

        /// <summary>The flat surface the waterplane is read against.</summary>
        ///
        /// <remarks>
        ///     <c>WaterVolume.GetWaterSurface</c> takes no height and reads at
        ///     the level of its one volume, which sits shallow at mid deck while
        ///     the keel lies metres deep, so it heaved with the float centre the
        ///     instant the draught was resolved and held the ship flat besides.
        ///     <c>Floating.GetWaterLevel</c> takes the height it is asked about
        ///     and resolves every volume at it, so each column reads the surface
        ///     at this height and moves as the ship sinks.
        /// </remarks>
        private static float Sea => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        /// <summary>The surface at a world point, or -1000 where there is no standing water.</summary>
        /// <param name="i">Which column, so each keeps the volume that last found water.</param>
        /// <param name="at">A point against a column.</param>
        private float Level(int i, Vector3 at) => Floating.GetWaterLevel(new Vector3(at.x, Sea, at.z), ref volumes[i]);

        /// <summary>
        ///     Whether the buoyancy holds: still while booting, so the hull does not sink through ground
        ///     that is not there yet, and gravity comes on once the hull is over water — or, once its own
        ///     area is ready, after a wait with that water still missing, which is what keeps a beached or
        ///     grounded hull from hanging in the air.
        /// </summary>
        /// <returns><c>true</c> once gravity has been handed back.</returns>
        private bool Hold()
        {
            if (released)
            {
                return true;
            }
            // With no scene running, the area counts as ready, so the hold cannot block forever.
            bool ready = ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(transform.position);
            // The wait starts counting only once the area is ready, not from spawn.
            if (ready && since < 0f)
            {
                since = Time.time;
            }
            Vector3 at = transform.position;
            // Once water has been seen it stays seen; only column 0's volume slot is used for this
            // check.
            wet = wet || ready && volumes.Length > 0 && Floating.GetWaterLevel(
                new Vector3(at.x, Sea, at.z), ref volumes[0]) > NoWater;
            bool hand = ready && (wet || Time.time - since > Waiting);
            body.useGravity = hand;
            if (!hand)
            {
                // While held, all motion is zeroed every step, so the hull stays where it was
                // placed.
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            // Release is one-way; after this the hold is never checked again.
            released = hand;
            return hand;
        }
        private WaterVolume[] volumes = new WaterVolume[0];
        private float since = -1f;
        public List<KwHullSlice> Slices { get; private set; } = new List<KwHullSlice>();
    }
}
