using System;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Swings a fore-and-aft sail's boom, with the sail, its gaff and the rigging that
    /// hangs from them, over to the side the apparent wind puts it on, easing into and
    /// out of each swing. Only a boom near the camera is swung.
    /// </summary>
    public sealed class KwBoomSwing : MonoBehaviour
    {
        private const string BoomName = "boom";

        /// <summary>
        /// The SmoothDamp time: roughly how long the boom takes to reach its target.
        /// </summary>
        private const float Ease = 0.9f;           // s, into turning and out of it

        private const float Fastest = 90f;         // deg/s, the fastest the boom swings

        private const float Least = 0.05f;         // deg, what's left isn't swung at all

        /// <summary>Beyond this distance from the camera the boom is left where it is.</summary>
        private const float Seen = 150f;

        private const string LacingName = "lacing";

        private KwSailLayout s;

        /// <summary>
        /// -1 until Make finds a fore-and-aft sail; it is also the loop's stop condition.
        /// </summary>
        private int index = -1;
        private float angle;                       // the boom's swing now
        private float shown;                       // the boom's swing at the last rotation
        private float turning;                     // the swing's own rate

        // The ship the boom rides on and its wind, found when the swing starts.
        private Ship ship;
        private KwShipWind wind;

        // The sheet's foot, read off the rope once.
        private Vector3? foot;
        private int side = 1;                      // the side the boom sat on last frame
        private bool broken;                       // set while a swing runs; stays set if it threw

        /// <summary>
        /// Runs a build with the sail shapes' booms left loose, so they can be swung.
        /// </summary>
        public static void Apart(Action build)
        {
            KwSailShapes.LooseBooms = true;
            try
            {
                build();
            }
            finally
            {
                KwSailShapes.LooseBooms = false;
            }
        }

        /// <summary>Dresses a mast from its saved spec with loose booms, and adds the
        /// swing to it.</summary>
        public static void Dress(Transform made, string saved)
        {
            Apart(() => KwSailDress.Dress(made, saved));
            if (KwMastSpec.TryParse(saved, out KwMastSpec mast))
                made.gameObject.AddComponent<KwBoomSwing>().Make(made, mast);
        }

        private void Make(Transform made, KwMastSpec mast)
        {
            // Picks the first sail that is not square. A square sail sets index back to -1, so the
            // loop keeps looking.
            for (int i = 0; i < mast.Sails.Count && index < 0; i++)
                index = mast.Sails[i].Square ? -1 : i;
            if (index < 0)
            {
                // A mast with only square sails gets no swing at all.
                enabled = false;
                return;
            }
            s = new KwSailLayout(mast.Sails[index]);

            // The boom and its lacing under a child named for the sail's index.
            Transform parent = Part(made, BoomName + index, KwSailShapes.Boom(s, false),
                KwPrefabs.Planks);
            // The lacing is a child of the boom, so it turns with the boom's rotation.
            Part(parent, LacingName, KwSailShapes.Boom(s, true), KwSailCloth.Rope);
        }

        private void Start()
        {
            Ship boat = GetComponentInParent<Ship>();
            KwShipWind gust = GetComponentInParent<KwShipWind>();
            ship = boat;
            wind = gust;
        }

        /// <summary>
        /// Swings the boom once a frame through the guard; a swing that throws leaves
        /// the boom alone from then on.
        /// </summary>
        private void Update()
        {
            if (broken) return;
            // Raised before the run and lowered only if the run returns, so a throw leaves it set
            // and every later frame returns early.
            broken = true;
            PatchGuard.Guard.Run("Broadside boom swing", b => b.Swing(), this);
            broken = false;
        }

        private void Swing()
        {
            // Away from the camera the angle stays where it is; when the camera comes back it
            // damps from there.
            if (s == null || wind == null || !Near()) return;

            KwApparentWind now = wind.Now(transform.forward);
            // The side is passed in with the last one, so KwSailTrim.Side can weigh the crossing
            // against where the boom already sits.
            side = KwSailTrim.Side(side, now.Across);
            // When not sailing ahead, the boom eases back to the centreline.
            float target = Sailing() ? side * KwSailTrim.Boom(now.Angle) : 0f;
            angle = Mathf.SmoothDamp(angle, target, ref turning, Ease, Fastest, Time.deltaTime);
            // Changes smaller than Least aren't applied, which saves moving transforms for tiny
            // steps.
            if (Mathf.Abs(angle - shown) < Least) return;

            // Sail and gaff are moved by the change only, while the boom and its ropes take the
            // full angle, so shown has to track what was last applied.
            Turn(KwSailTrim.Boomed(angle - shown), KwSailTrim.Boomed(angle));
            shown = angle;
        }

        /// <summary>True where there is no ship, or its speed setting is ahead.</summary>
        private bool Sailing()
        {
            if (ship == null) return true;
            Ship.Speed speed = ship.GetSpeedSetting();
            return speed == Ship.Speed.Slow || speed == Ship.Speed.Half || speed == Ship.Speed.Full;
        }

        /// <summary>
        /// True while the camera is near enough to see the boom.
        /// </summary>
        /// <returns>True when there's a camera within range to watch it.</returns>
        private bool Near()
        {
            Camera view = Utils.GetMainCamera();
            if (view != null)
                return (view.transform.position - transform.position).sqrMagnitude < Seen * Seen;
            return false;
        }

        /// <summary>Turns the sail and gaff by the change, and sets the boom, its yards
        /// and the rigging to the new swing.</summary>
        private void Turn(Quaternion by, Quaternion now)
        {
            foreach (string path in new[] { KwSailDress.Cloth(index), "gaff" + index })
            {
                Transform cloth = transform.Find(path);
                if (cloth != null) Swung(cloth, by);
            }

            foreach (string path in new[] { BoomName + index, "halyard" + index, "peak" + index, "ropes/lift" })
                Turned(transform.Find(path), now);
            Sheet(transform.Find("ropes/sheet_boom" + index), now);
        }

        private static void Swung(Transform part, Quaternion by)
        {
            if (part == null) return;
            // The position is rotated too, so the part swings about the parent's origin and
            // doesn't just spin in place.
            part.localPosition = by * part.localPosition;
            part.localRotation = by * part.localRotation;
        }

        /// <summary>A fixed part that only turns: no arm, so nothing to set down.</summary>
        /// <param name="part">The part's transform.</param>
        private static void Turned(Transform part, Quaternion turn)
        {
            if (part != null)
                part.localRotation = turn;
        }

        /// <summary>Runs the sheet from the boom's swung end down to its foot, which
        /// stays where the rope first ran to.</summary>
        /// <param name="rope">The sheet's own transform.</param>
        /// <param name="turn">The boom's own turn on the post.</param>
        private void Sheet(Transform rope, Quaternion turn)
        {
            LineRenderer line = rope != null ? rope.GetComponent<LineRenderer>() : null;
            if (line == null || line.positionCount < 2) return;

            // The boom's end: a tenth past the sail's width, turned by the swing.
            Vector3 aside = turn * KwMesh.ToUnity(new Vector3(-s.Width - 0.1f, 0f, s.At));

            // The foot is read once, before the first rewrite of the line, so it keeps the rope's
            // original end.
            if (!foot.HasValue) foot = line.GetPosition(line.positionCount - 1);

            KwSailRigging.Set(line, KwSailRigging.Sag(KwMesh.ToKit(aside), KwMesh.ToKit(foot.Value)));
        }

        /// <summary>Builds a child under <paramref name="parent"/> on its layer, with the
        /// given mesh and material, marked as owning its mesh.</summary>
        /// <param name="parent">The part's transform.</param>
        private static Transform Part(Transform parent, string name, Mesh mesh, UnityEngine.Material material)
        {
            GameObject part = new GameObject(name) { layer = parent.gameObject.layer };
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer draw = part.AddComponent<MeshRenderer>();
            draw.sharedMaterial = material;
            // Marks the mesh as owned by this part.
            part.AddComponent<KwMeshOwner>();
            return part.transform;
        }
    }
}
