using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public sealed class KwCrateSling
    {
        public const string Name = "kwc_sling";

        public const float RopeHalf = 0.0175f;

        /// <summary>The band runs slightly clear of the box's faces, so the rope never buries itself in the crate.</summary>
        private const float Clear = 0.005f;

        /// <summary>Radius of the hoisting eye above the crate.</summary>
        public const float Eye = 0.07f;

        private const int EyePoints = 12;

        private KwCrateSling(KwCrate crate, LineRenderer along, LineRenderer across, LineRenderer eye)
        {
            this.along = along;
            this.across = across;
            this.eye = eye;
            // The eye's top sits RopeHalf above the lift point, and the knot at its bottom sits
            // 2·Eye − RopeHalf = 0.1225 below it.
            eyeCentre = crate.LiftLocal + Vector3.up * (RopeHalf - Eye);
            KwCrateSlingFit fit = KwCrateSlingFit.Of(crate);
            Vector3 knot = eyeCentre + Vector3.down * Eye;

            Set(along, Band(fit, 0, crate.BoxCentre, knot, RopeHalf));
            // The across band dips Eye − RopeHalf = 0.0525 under the crate, against 0.0175 for the
            // along band. The 0.035 gap is one rope width, so the two bands cross one beneath the
            // other.
            Set(across, Band(fit, 2, crate.BoxCentre, knot, Eye - RopeHalf));
        }

        /// <summary>
        /// The point above the crate where the sling is lifted: over the box top by a rise that grows with the crate's
        /// footprint, within fixed bounds.
        /// </summary>
        public static Vector3 LiftOver(Vector3 centre, Vector3 half)
        {
            // The rise is 0.9 of the larger horizontal half extent, held between 0.3 and 1. For
            // example, half (0.5, _, 0.4) gives a rise of 0.45, half 0.2 gives 0.3, and half 1.5
            // gives 1.
            float pointRise = Mathf.Clamp(0.9f * Mathf.Max(half.x, half.z), 0.3f, 1f);
            return centre + Vector3.up * (half.y + pointRise + 0.14f - RopeHalf);
        }

        /// <summary>Hangs the sling on the crate; null where it cannot be drawn, so the crate goes without it.</summary>
        public static KwCrateSling Make(KwCrate crate)
        {
            // Nothing is created when screens are off or no scene exists.
            if (!KwCargoModel.Screens || ZNetScene.instance == null)
            {
                return null;
            }

            GameObject holder = new GameObject(Name) { layer = crate.gameObject.layer };
            holder.transform.SetParent(crate.transform, false);
            LineRenderer along = Line(holder.transform, "along");
            LineRenderer across = Line(holder.transform, "across");
            LineRenderer eye = Line(holder.transform, "eye");

            // A missing renderer or rope material destroys the half-built holder, so the crate
            // keeps no empty child.
            if (along == null || across == null || eye == null || KwCargoModel.Rope == null)
            {
                Object.Destroy(holder);
                return null;
            }

            eye.loop = true;
            return new KwCrateSling(crate, along, across, eye);
        }

        private readonly LineRenderer along;
        private readonly LineRenderer across;
        private readonly LineRenderer eye;

        private readonly Vector3 eyeCentre;
        private readonly Vector3[] ring = new Vector3[EyePoints];
        /// <summary>
        /// NaN never equals any yaw, so the first Show always builds the ring.
        /// </summary>
        private float shownYaw = float.NaN;

        /// <summary>Turns the eye to the hang yaw and shows the sling.</summary>
        public void Show(float hangYaw)
        {
            if (hangYaw != shownYaw)
            {
                Ring(shownYaw = hangYaw);
            }

            if (!along.enabled)
            {
                along.enabled = across.enabled = eye.enabled = true;
            }
        }

        public void Hide()
        {
            if (!along.enabled)
            {
                return;
            }

            along.enabled = across.enabled = eye.enabled = false;
        }

        /// <summary>Lays the eye's ring in the upright plane across the hang yaw.</summary>
        private void Ring(float hangYaw)
        {
            Quaternion turn = Quaternion.Euler(0f, -hangYaw, 0f);
            Vector3 side = turn * Vector3.right;

            for (int i = 0; i < EyePoints; i++)
            {
                // The twelve points lie 30° apart, and eye.loop closes the ring.
                float angle = i * 2f * Mathf.PI / EyePoints;
                ring[i] = eyeCentre + Eye * (Mathf.Cos(angle) * side + Mathf.Sin(angle) * Vector3.up);
            }

            Set(eye, ring);
        }

        private static LineRenderer Line(Transform holder, string name)
        {
            LineRenderer line = KwCargoModel.Line(holder, name, ZNetScene.instance);

            if (line != null)
            {
                // Local space makes the sling follow the crate's transform.
                line.useWorldSpace = false;
                line.numCornerVertices = 3;
                // Every line starts hidden until Show.
                line.enabled = false;
            }

            return line;
        }

        private static void Set(LineRenderer line, Vector3[] points)
        {
            line.positionCount = points.Length;
            line.SetPositions(points);
        }

        /// <summary>
        /// One loop from the knot down one side of the crate's outline, under it and up the opposite side back to the
        /// knot.
        /// </summary>
        private static Vector3[] Band(KwCrateSlingFit fit, int side, Vector3 centre, Vector3 knot, float under)
        {
            // Sides come in opposite pairs, 0/1 on x and 2/3 on z. The band runs down side a from
            // its top point and up side b from its bottom.
            List<Vector2> a = fit.Sides[side], b = fit.Sides[side + 1];
            List<Vector3> band = new List<Vector3> { knot };

            for (int i = a.Count - 1; i >= 0; i--)
            {
                band.Add(At(a[i], side, centre, Raise(i, a.Count, under)));
            }

            for (int i = 0; i < b.Count; i++)
            {
                band.Add(At(b[i], side + 1, centre, Raise(i, b.Count, under)));
            }

            band.Add(knot);
            return band.ToArray();
        }

        private static float Raise(int index, int count, float under)
        {
            // Taut sorts each side by height, so index 0 is the lowest point, which drops by
            // `under`, and the last is the highest.
            if (index == 0) return -under;
            if (index == count - 1) return RopeHalf;
            return 0f;
        }

        /// <summary>A point of the outline on its side, pushed out by the rope's half-width and the clearance.</summary>
        private static Vector3 At(Vector2 point, int side, Vector3 centre, float raise)
        {
            // Even sides face the positive axis and odd sides the negative.
            float out_ = (point.y + RopeHalf + Clear) * (side % 2 == 0 ? 1f : -1f);
            float up = centre.y + point.x + raise;

            return side >= 2
                ? new Vector3(centre.x, up, centre.z + out_)
                : new Vector3(centre.x + out_, up, centre.z);
        }
    }
}
