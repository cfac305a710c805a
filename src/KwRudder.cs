/*
 * Defines rudder pieces, one for each tier, and keeps each placed rudder's meshes and blade in
 * step with its surroundings. When a prefab is set up, it gets a blade child and meshes built for
 * a standard fit, and Refit rebuilds both for a given post fit and layout. KwRudderBlade runs on
 * each placed rudder. It steers the blade every frame from a linked wheel. Every two seconds it
 * first fits the rudder to the post it is found on, and after that it dresses any change in the
 * saved layout, gear or water. On the owning side it also measures the surroundings and writes
 * them to the networked object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public static class KwRudder
    {
        public const string Prefix = "KW_rudder_";
        public const string BladeName = "blade";
        public const float MaxAngle = 35f;

        public static bool Is(string prefab)
        {
            return prefab.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static IEnumerable<KwDef> All()
        {
            foreach (KwRudderTier tier in KwRudderTiers.All) yield return Def(tier);
        }

        private static KwDef Def(KwRudderTier tier)
        {
            return new KwDef(tier.Prefab, tier.Label, "fitting")
            {
                Shape = delegate (MeshBuilder b)
                {
                    // The build shape is drawn for a standard fit with no layout; placed rudders
                    // are redressed later by Refit.
                    tier.Fixed(new KwRudderKit(tier, KwRudderFit.Standard, b, null));
                },
                Wood = true,
                Setup = delegate (GameObject prefab) { Setup(prefab, tier); },
                Snaps = { ("Rudder pin", Vector3.zero) },
            };
        }

        private static void Setup(GameObject prefab, KwRudderTier tier)
        {
            GameObject blade = new GameObject(BladeName)
            {
                layer = prefab.layer,
            };
            blade.transform.SetParent(prefab.transform, false);
            blade.AddComponent<MeshFilter>();
            blade.AddComponent<MeshRenderer>();
            blade.AddComponent<BoxCollider>();

            // The model's previous mesh is taken before Dress replaces it, and then destroyed.
            // Dress runs unowned here, so it assigns the new mesh directly and would otherwise
            // leave the old one unreferenced.
            Mesh stock = prefab.transform.Find("model")?.GetComponent<MeshFilter>().sharedMesh;
            Dress(prefab, tier, KwRudderFit.Standard, false, KwRudderLay.Plain);
            if (stock != null) UnityEngine.Object.Destroy(stock);

            prefab.AddComponent<KwRudderBlade>();
            prefab.GetComponent<Piece>().m_description = tier.Made
                + " Hangs on a stern post and is sized to the ship, its blade from the keel up to the waterline;"
                + " a tiller, or a yoke with lines or rods to a deck tiller, links it to the deck where the stern allows;"
                + " with a captain's wheel aboard, a steering gear under the deck.";
        }

        /// <summary>Re-dresses a placed rudder: the model with a post the post fits, the blade to its pivot.</summary>
        public static void Refit(GameObject piece, KwRudderFit fit, KwRudderLay? lay = null)
        {
            KwRudderTier tier = KwRudderTiers.Of(piece);
            if (tier != null) Dress(piece, tier, fit, true, lay ?? KwRudderLay.Plain);
        }

        private static void Dress(GameObject piece, KwRudderTier tier, KwRudderFit fit, bool owned, KwRudderLay lay)
        {
            Transform model = piece.transform.Find("model");
            Transform blade = piece.transform.Find(BladeName);
            // Both children are needed; a piece without them is left as it is.
            if (model == null || blade == null) return;

            KwRudderKit kit = tier.Build(fit, lay);
            Mesh mesh = Wear(model, kit, false, owned, tier.Prefab + "_fitted");
            // The collider is the point a hover is taken on: it has to be the part that is drawn.
            MeshCollider collider = model.GetComponent<MeshCollider>();
            if (collider != null) collider.sharedMesh = mesh;

            // The blade child sits on the pivot, so the rotation Steer applies turns the blade
            // about that point.
            blade.localPosition = KwMesh.ToUnity(tier.Pivot(fit));
            Wear(blade, kit, true, owned, tier.Prefab + "_blade");
            Box(blade.GetComponent<BoxCollider>(), kit);

            // Links are dressed only on placed pieces, never on the prefab set up above.
            if (owned) KwRudderLink.Dress(piece, kit, blade);
        }

        /// <summary>The part's own mesh with the kit's geometry on it, and the kit's materials against it.</summary>
        private static Mesh Wear(Transform part, KwRudderKit kit, bool onBlade, bool owned, string name)
        {
            (Mesh mesh, Material[] paint) = kit.Combined(onBlade, name);
            // A placed piece goes through Own so that its earlier mesh can be freed; the prefab
            // takes the mesh directly.
            if (owned) Own(part, mesh); else part.GetComponent<MeshFilter>().sharedMesh = mesh;
            part.GetComponent<MeshRenderer>().sharedMaterials = paint;
            return mesh;
        }

        /// <summary>A refit keeps one mesh of its own; the one it was given is the whole of what went before.</summary>
        private static void Own(Transform part, Mesh mesh)
        {
            MeshFilter filter = part.GetComponent<MeshFilter>();
            // The old mesh is destroyed only when the marker shows it was made by an earlier
            // refit. The first refit leaves the shared mesh it started with alone and adds the
            // marker.
            if (part.GetComponent<KwMeshOwner>() != null && filter.sharedMesh != null) UnityEngine.Object.Destroy(filter.sharedMesh);
            filter.sharedMesh = mesh;
            if (part.GetComponent<KwMeshOwner>() == null) part.gameObject.AddComponent<KwMeshOwner>();
        }

        private static void Box(BoxCollider box, KwRudderKit k)
        {
            // The box runs aft from the pivot by the longest blade times B, plus 0.05. Its height
            // runs from the stock's foot to whichever is higher, the top or 0.15 T above the head
            // base.
            float aft = k.Tier.Longest() * k.B + 0.05f;
            float foot = k.StockFoot, top = Mathf.Max(k.Top, k.HeadBase + 0.15f * k.T), height = top - foot;
            box.center = KwMesh.ToUnity(new Vector3(-aft / 2f, 0f, foot + height / 2f));
            // Size is given directly in Unity axes: height on y and the aft length on z.
            box.size = new Vector3(0.12f * Mathf.Max(k.T, k.BT), height, aft);
        }
    }

    /// <summary>A rudder, hung on its pintles and turned by its wheel, which frees its fitting and the meshes the blade built.</summary>
    public sealed class KwRudderBlade : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Seconds between fitting or layout passes.
        /// </summary>
        private const float Every = 2f;
        /// <summary>
        /// Fitting waits up to FitFor seconds for a post; the owner does not measure until
        /// MeasureAfter seconds have passed.
        /// </summary>
        private const float FitFor = 20f, MeasureAfter = 5f;
        /// <summary>
        /// Rate, in full deflections per second, at which an unlinked blade eases back to centre.
        /// </summary>
        private const float Follow = 1.7f;
        /// <summary>
        /// Radius for finding the wheel at the gear's saved wheel point.
        /// </summary>
        private const float WheelNear = 0.6f;

        private ZNetView view;
        private Transform blade;
        private KwWheelHelm wheel;
        private KwRudderGear gear;
        private float next, fitUntil, measureAt;
        private float turn;
        private int measured, seen;
        private bool fitted, broken, doubted;
        private KwRudderTier tier = KwRudderTiers.All[0];
        private KwRudderFit fit = KwRudderFit.Standard;
        private KwRudderLay lay = KwRudderLay.Plain;

        private void Start()
        {
            view = GetComponent<ZNetView>();
            blade = transform.Find(KwRudder.BladeName);
            tier = KwRudderTiers.Of(gameObject) ?? tier;
            if (view == null || view.GetZDO() == null || blade == null)
            {
                // The fields below are still set, with null-guarded lookups, so a disabled
                // component holds sane defaults.
                enabled = false;
            }
            // A random start of up to one second spreads the passes of many rudders across frames.
            next = Time.time + UnityEngine.Random.value;
            fitUntil = Time.time + FitFor;
            measureAt = Time.time + MeasureAfter;
            lay = KwRudderLay.Of(view != null ? view.GetZDO() : null) ?? lay;
            gear = KwRudderGear.Of(view != null ? view.GetZDO() : null);
            fit = fit.WithWater(KwRudderWater.Of(view != null ? view.GetZDO() : null));
        }

        /// <summary>Waits out the placing frames, then dresses the rudder to the post it was found on.</summary>
        private void Fit()
        {
            KwRudderFit? found = KwRudderFit.At(transform.position);
            // The fit is retried until a post is found or the FitFor window ends; after that, the
            // current fit is used.
            if (found == null && Time.time < fitUntil) return;
            fitted = true;
            // A found fit brings no water of its own, so the water already read is carried over.
            fit = (found ?? fit).WithWater(fit.Water);
            KwRudder.Refit(gameObject, fit, lay);
            KwRudderGearLook.Set(gameObject, gear);
        }

        /// <summary>Dresses a changed layout, and so a new post and tiller; the owner measures it first.</summary>
        private void Lay()
        {
            ZDO zdo = view.GetZDO();
            // Only the owner measures, and only after MeasureAfter, so that the saved state has
            // one writer.
            if (view.IsOwner() && Time.time >= measureAt) Watch(zdo);
            KwRudderLay next = KwRudderLay.Of(zdo) ?? KwRudderLay.Plain;
            KwRudderGear gear = KwRudderGear.Of(zdo);
            float water = KwRudderWater.Of(zdo);
            // The wheel is looked up again on every pass, so a wheel placed or removed later is
            // picked up.
            wheel = gear != null && gear.Linked
                ? KwWheelHelm.Nearest(transform.TransformPoint(KwMesh.ToUnity(gear.Wheel)), WheelNear)
                : null;
            // A redress happens only when layout, gear or water has changed from what was last
            // dressed.
            if (next.Same(lay) && KwRudderGear.Same(gear, this.gear) && KwRudderWater.Same(water, fit.Water)) return;
            lay = next;
            this.gear = gear;
            fit = fit.WithWater(water);
            KwRudder.Refit(gameObject, fit, lay);
            KwRudderGearLook.Set(gameObject, gear);
        }

        /// <summary>Measures once the docked signature holds steady across two reads.</summary>
        private void Watch(ZDO zdo)
        {
            int signature = KwRudderGearDock.Signature(transform);
            // A measurement needs the same signature on two passes in a row that differs from the
            // last one measured. For example, reads A, A measure once, and further A reads skip. A
            // failed measure resets measured to 0, so the next matching read tries again.
            if (signature != measured && signature == seen) measured = Measure(zdo) ? signature : 0;
            seen = signature;
        }

        private bool Measure(ZDO zdo)
        {
            KwRudderFit fit = Wet(zdo);
            KwRudderGear gear = KwRudderGearDock.Measure(transform, tier, fit, out KwRudderLay found);
            KwRudderLay made = gear != null && gear.Linked ? found : KwRudderLayFind.Find(transform, tier, fit);
            bool lost = gear == null && KwRudderLay.Of(zdo) is KwRudderLay was && (was.Steered || was.Geared);
            // When steering or gearing that was saved is no longer found, the first such
            // measurement only sets doubted and saves nothing. The next one clears doubted and
            // saves the loss, so a loss must be seen twice before it is written.
            doubted = lost && !made.Steered && !made.Geared && !doubted;
            if (doubted) return false;
            made.Save(zdo);
            KwRudderGear.Save(zdo, gear);
            return true;
        }

        /// <summary>The fit with the water it sits in, saved when it can be read.</summary>
        private KwRudderFit Wet(ZDO zdo)
        {
            float seen = KwRudderWater.OnDock(transform.position);
            // NaN means the water could not be read here, so the fit and the saved value stay as
            // they were.
            if (float.IsNaN(seen)) return fit;
            KwRudderWater.Save(zdo, seen);
            return fit.WithWater(seen);
        }

        private void Update()
        {
            if (broken) return;
            // If Run does not return, broken stays set and this rudder stops ticking.
            broken = true;
            PatchGuard.Guard.Run("Broadside rudder", delegate (KwRudderBlade r) { r.Tick(); }, this);
            broken = false;
        }

        private void Tick()
        {
            // Steering runs every frame, while fitting and layout run on the Every interval.
            Steer();
            if (Time.time < next) return;
            next = Time.time + Every;
            // Layout passes begin only once the first fit has been made.
            if (!fitted) Fit();
            else Lay();
        }

        private void Steer()
        {
            float wanted = wheel != null ? wheel.Shown : 0f;
            if (blade == null || Mathf.Approximately(turn, wanted)) return;
            // A linked blade jumps to the wheel's shown value. An unlinked blade eases back to 0
            // at Follow per second; from 0.5 it takes about 0.29 s.
            turn = wheel != null ? wanted : Mathf.MoveTowards(turn, wanted, Follow * Time.deltaTime);
            // A turn of 1 swings the blade -35 degrees about its vertical axis.
            blade.localRotation = Quaternion.Euler(0f, -turn * KwRudder.MaxAngle, 0f);
        }

        public string GetHoverText()
        {
            return tier.Name + HelmLine();
        }

        private string HelmLine()
        {
            // The second hover line depends on the layout's helm kind; any other kind adds
            // nothing.
            switch (lay.Kind)
            {
                case KwRudderHelm.Tiller: return "\nA tiller over the post to the helm on the deck, " + lay.Reach.ToString("0.0") + " m forward";
                case KwRudderHelm.Lines: return "\nA yoke and " + (tier.Rod != null ? "rods" : "lines") + " to a deck tiller " + lay.Reach.ToString("0.0") + " m forward";
                case KwRudderHelm.Yoke: return "\n<color=#888888>A yoke, and no deck before the post for a deck tiller: lay a deck there</color>";
                case KwRudderHelm.Gear: return "\nA quadrant on its stock, turned by the captain's wheel through the steering shaft under the deck: " + KwWheelHelm.Describe(turn * KwRudder.MaxAngle);
                default: return "";
            }
        }

        public string GetHoverName()
        {
            return tier.Name;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
