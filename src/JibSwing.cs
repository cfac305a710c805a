/*
 * Swings each jib on a bowsprit toward the wind. Add puts a KwJibSwing on the bowsprit with one
 * KwJibHung per jib. Each frame, while the main camera is within 150 units, Swing reads the wind
 * along the bowsprit's forward and settles which side it comes from. It then eases a foot angle
 * toward the trimmed angle, or toward zero when the ship is not under sail. Once that angle has
 * moved 0.05 past the last value handed on, each KwJibHung turns its jib and club about the tack
 * and redraws both sheets.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public sealed class KwJibSwing : MonoBehaviour
    {
        private const float Ease = 0.8f;
        private const float Fastest = 80f;
        private const float Least = 0.05f;
        private const float Seen = 150f;
        private const float Slack = 0.07f;
        /// <summary>
        /// Filled by Add right after the component is made; an empty jib list never gets a
        /// component.
        /// </summary>
        private readonly List<KwJibHung> hung = new List<KwJibHung>();
        private Ship ship;
        /// <summary>
        /// Starts at 1 and is fed back into KwSailTrim.Side each frame with the new crossing
        /// reading, so the side carries over between frames.
        /// </summary>
        private int side = 1;
        private KwShipWind wind;
        private float foot;
        private float shown;
        /// <summary>
        /// SmoothDamp's velocity, which has to persist across frames for the easing to stay smooth.
        /// </summary>
        private float turning;
        private bool broken;

        public static void Add(Transform bowsprit, List<KwJib> jibs)
        {
            if (jibs.Count == 0)
                return;
            var swing = bowsprit.gameObject.AddComponent<KwJibSwing>();
            foreach (var jib in jibs)
                swing.hung.Add(new KwJibHung(jib));
        }

        private void Start()
        {
            var afloat = GetComponentInParent<Ship>();
            var wind = GetComponentInParent<KwShipWind>();
            ship = afloat;
            this.wind = wind;
        }

        private void Update()
        {
            // The flag guards against re-entry; if Run lets an exception escape, broken stays true
            // and the jibs stop swinging from then on.
            if (broken)
                return;
            broken = true;
            PatchGuard.Guard.Run("Broadside jib swing", g => g.Swing(), this);
            broken = false;
        }

        private void Swing()
        {
            var camera = Utils.GetMainCamera();
            if (wind == null || camera == null)
                return;
            // Compared squared: beyond 150 units (22500 squared) the jibs are left as they are.
            if ((camera.transform.position - transform.position).sqrMagnitude > Seen * Seen)
                return;
            var seen = wind.Now(transform.forward);
            side = KwSailTrim.Side(side, seen.Across);
            // A jib with no Ship above it counts as under sail.
            var sailing = ship == null || IsUnderSail(ship.GetSpeedSetting());
            // Eases over about 0.8 s, at no more than 80 per second.
            foot = Mathf.SmoothDamp(foot, sailing ? side * KwSailTrim.Foot(seen.Angle) : 0f,
                ref turning, Ease, Fastest, Time.deltaTime);
            // Small steps don't update shown, so they add up: easing from 10.00 to 10.03 is
            // skipped, and a later 10.06 is passed on.
            if (Mathf.Abs(foot - shown) < Least)
                return;
            shown = foot;
            foreach (var jib in hung)
                jib.Sheeted(foot, Slack);
        }

        private static bool IsUnderSail(Ship.Speed speed) =>
            speed == Ship.Speed.Slow || speed == Ship.Speed.Half || speed == Ship.Speed.Full;
    }

    /// <summary>One jib of the bowsprit, which <see cref="KwJibSwing"/> swings whole
    /// around its tack.</summary>
    public sealed class KwJibHung
    {
        private readonly KwJib jib;
        private readonly Transform root;
        private readonly Transform club;
        /// <summary>
        /// Rest poses, read once when hung; every swing starts from these rather than the current
        /// pose, so turns never compound.
        /// </summary>
        private readonly (Vector3 Pos, Quaternion Rot) rootWas;
        private readonly (Vector3 Pos, Quaternion Rot) clubWas;
        private readonly LineRenderer[] sheets = new LineRenderer[2];
        /// <summary>
        /// Fixed far end of each sheet: the last point its line had when hung, or zero if it had
        /// fewer than two points.
        /// </summary>
        private readonly Vector3[] feet = new Vector3[2];

        public KwJibHung(KwJib jib)
        {
            this.jib = jib;
            root = jib.Holder.Find("jib" + jib.Index);
            club = jib.Holder.Find("club" + jib.Index);
            rootWas = root != null ? (root.localPosition, root.localRotation)
                : (Vector3.zero, Quaternion.identity);
            clubWas = club != null ? (club.localPosition, club.localRotation)
                : (Vector3.zero, Quaternion.identity);
            for (int i = 0; i < 2; i++)
            {
                // Looked up as sheet{Index}_-1 and sheet{Index}_1, e.g. sheet2_-1 and sheet2_1 for
                // index 2; a missing sheet stays null and Sheet skips it.
                sheets[i] = jib.Holder.Find($"sheet{jib.Index}_{(i == 0 ? -1 : 1)}")
                    ?.GetComponent<LineRenderer>();
                var line = sheets[i];
                feet[i] = line != null && line.positionCount > 1
                    ? line.GetPosition(line.positionCount - 1) : Vector3.zero;
            }
        }

        public void Sheeted(float foot, float slack)
        {
            var cut = jib.Cut;
            var turned = KwSailTrim.Sheeted(cut, foot);
            var tack = KwMesh.ToUnity(cut.Tack);
            // The position turns about the tack and the rotation is pre-multiplied, so the piece
            // swings rigidly around that corner.
            if (root != null)
                root.SetLocalPositionAndRotation(tack + turned * (rootWas.Pos - tack), turned * rootWas.Rot);
            if (club != null)
                club.SetLocalPositionAndRotation(tack + turned * (clubWas.Pos - tack), turned * clubWas.Rot);

            // the sheets' end, 8 cm past the clew, swung with the jib
            var end = tack + turned * (KwMesh.ToUnity(cut.Tack + cut.FootDir * (cut.Foot + 0.08f)) - tack);
            for (int i = 0; i < 2; i++)
            {
                // The sheet on the side foot points to (index 1 when foot is positive, index 0 at
                // zero or below) sags by SagOf(1f); the other uses the small slack.
                Sheet(sheets[i], end, feet[i], (i == 1) == (foot > 0f) ? KwSailRigging.SagOf(1f) : slack);
            }
        }

        private static void Sheet(LineRenderer line, Vector3 end, Vector3 foot, float share)
        {
            if (line == null)
                return;
            var start = KwMesh.ToKit(end);
            var target = KwMesh.ToKit(foot);
            // Sag scales with the straight span: a share of 0.07 over 5 m gives 0.35.
            var slack = share * (target - start).magnitude;
            var pts = new List<Vector3>();
            // Nine points, at eighths of the way from start to target.
            for (int i = 0; i <= 8; i++)
                pts.Add(KwSailRigging.Hanging(start, target, i / 8f, slack));
            KwSailRigging.Set(line, pts);
        }
    }

    public readonly struct KwJibUv
    {
        public KwJibUv(Vector2 tack, Vector2 clew, Vector2 head)
        {
            Tack = tack;
            Clew = clew;
            Head = head;
        }

        public Vector2 Tack { get; }
        public Vector2 Clew { get; }
        public Vector2 Head { get; }

        public static KwJibUv Of(KwSailFrame frame)
        {
            var c = frame.Corners;
            // Corners 0, 1 and 2 are taken as tack, clew and head.
            return new KwJibUv(c[0], c[1], c[2]);
        }

        /// <summary>
        /// (1,0) gives the clew and (0,1) the head.
        /// </summary>
        public Vector2 At(float along, float up) =>
            Tack + along * (Clew - Tack) + up * (Head - Tack);

        /// <summary>
        /// Along shrinks as v rises, so at v = 1 the point lies on the tack–head edge at fraction
        /// f.
        /// </summary>
        public Vector2 Standing(float u, float v, float f) => At(u * (1f - v), v * f);

        public Vector2 Flaked(float u, float y) => At(u * (1f - y), y);
    }
}
