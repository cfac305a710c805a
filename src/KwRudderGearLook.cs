using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The visible mechanism: the fixed parts and the shaft runs, built under the rudder from its
    // gear record, the runs spinning as the rudder turns.
    public sealed class KwRudderGearLook : MonoBehaviour
    {
        public const string Name = "gear";
        private const float Near = 0.6f;
        private static readonly List<KwRudderGearLook> All = new List<KwRudderGearLook>();

        private readonly List<(Transform, Vector3)> runs = new List<(Transform, Vector3)>();
        private Transform blade;
        private Ship ship;
        private float last = float.NaN;

        public KwRudderGear Gear { get; private set; } = KwRudderGear.Refused(
            Vector3.zero, KwGearWhy.Route);

        // Builds the rudder's mechanism from its gear, or removes it when there is none.
        public static void Set(GameObject rudder, KwRudderGear gear)
        {
            var look = rudder.GetComponent<KwRudderGearLook>();
            if (gear == null)
            {
                if (look != null)
                {
                    look.Clear();
                    // The component is removed only after its parts are cleared, so no stale mesh
                    // is left under the rudder.
                    Destroy(look);
                }
                return;
            }
            if (look == null)
            {
                look = rudder.AddComponent<KwRudderGearLook>();
            }
            look.Build(gear);
        }

        // The hover line for a wheel: what it turns when a gear near it is linked, otherwise the
        // first refusal found near it.
        public static string Words(Vector3 wheel)
        {
            KwRudderGear refusal = null;
            foreach (var look in All)
            {
                if (look == null
                    || (look.transform.TransformPoint(KwMesh.ToUnity(look.Gear.Wheel)) - wheel).sqrMagnitude
                        > Near * Near)
                {
                    continue;
                }
                if (look.Gear.Linked)
                {
                    return look.Gear.Climbs
                        ? "\nTurns the rudder through the steering shaft up the cabin's wall and under its roof"
                        : "\nTurns the rudder through the steering shaft under the deck";
                }
                // A linked gear anywhere near wins over refusals, so this keeps looking after the
                // first refusal.
                refusal = refusal ?? look.Gear;
            }
            return refusal != null ? "\n<color=#888888>Not linked to the rudder: " + refusal.Words
                + " The rudder keeps its deck tiller.</color>" : "";
        }

        private void Awake()
        {
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Build(KwRudderGear gear)
        {
            // Each build starts from nothing, so rebuilding with the same gear does not stack
            // parts.
            Clear();
            Gear = gear;
            blade = transform.Find("blade");
            ship = GetComponentInParent<Ship>();
            // NaN never equals an angle, so the first LateUpdate after a build always sets the
            // runs' spin.
            last = float.NaN;
            if (!gear.Linked || !KwShipBody.Drawn)
            {
                return; // the deck tiller stays
            }
            var tier = KwRudderTiers.Of(gameObject) ?? KwRudderTiers.All[0];
            var holder = new GameObject(Name);
            holder.layer = gameObject.layer;
            var part = holder.transform;
            part.SetParent(transform, false);
            KwRudderKit.Part(part, "fixed", KwGearParts.Fixed(gear, tier), "kw_gear_fixed");
            var runs = KwGearParts.Runs(gear, tier);
            for (var n = 0; n < runs.Count; n++)
            {
                var run = KwRudderKit.Part(part, "shaft" + n, runs[n].Parts,
                    "kw_gear_shaft" + n);
                run.localPosition = KwMesh.ToUnity(runs[n].From);
                this.runs.Add((run, KwMesh.ToUnity(runs[n].Way)));
            }
        }

        private void Clear()
        {
            runs.Clear();
            var old = transform.Find(Name);
            if (old == null)
            {
                return;
            }
            // Renamed before the deferred Destroy so a Find(Name) in the same frame cannot return
            // the old object; it is also hidden at once.
            old.name = "gear_old";
            old.gameObject.SetActive(false);
            Destroy(old.gameObject);
        }

        // On a ship the blade follows the ship's rudder value; without one the blade's own angle is
        // read. The shaft runs spin by the gear train's ratio whenever that angle changes.
        private void LateUpdate()
        {
            if (runs.Count == 0 || blade == null)
            {
                return;
            }
            // The ship's rudder value is scaled to degrees with 35 as the full deflection.
            var degrees = ship != null ? KwRudder.MaxAngle * ship.GetRudderValue() : Angle(blade.localRotation);
            if (ship != null)
            {
                blade.localRotation = Quaternion.Euler(0f, -degrees, 0f);
            }
            // The spin is set afresh from the angle, not added up, so skipping unchanged frames
            // loses nothing.
            if (degrees == last)
            {
                return;
            }
            last = degrees;
            var spin = KwGearTrain.Spin(degrees);
            foreach (var (run, way) in runs)
            {
                run.localRotation = Quaternion.AngleAxis(-spin, way);
            }
        }

        private static float Angle(Quaternion q)
        {
            // Reads the turn about the up axis, assuming the blade turns only about y, wrapped
            // into -180..180 and negated to match the Euler angle set above.
            return Mathf.DeltaAngle(0f, -2f * Mathf.Atan2(q.y, q.w) * Mathf.Rad2Deg);
        }
    }
}
