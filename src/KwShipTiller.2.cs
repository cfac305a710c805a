/*
 * Places a player at a ship's tiller: Stand puts the helm's hand and foot points at the rudder
 * linkage, lifting the feet onto deck found below them, and Lay searches forward from the rudder
 * post for deck to lay out a helm. Deck finds a standable height by downward raycasts against the
 * ship's collider children.
 */
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>Holding the tiller: hands at the haft, feet on the deck below.</summary>
    public static class KwShipTiller
    {
        private const float Look = 3f, Below = 15f, Side = 0.35f;
        private const float Step = 0.2f, Ahead = 4f;

        /// <summary>
        /// Returns false, changing nothing, unless the blade's parent has a steered
        /// KwRudderLinkage. Without deck under the feet, the lift is 0.
        /// </summary>
        public static bool Stand(Transform ship, ShipControlls helm, Transform controls, Transform blade)
        {
            var linkage = blade.parent != null ? blade.parent.GetComponent<KwRudderLinkage>() : null;
            if (linkage == null || !linkage.Steered) return false;

            Transform post = linkage.transform;
            Vector3 hand = ship.InverseTransformPoint(post.TransformPoint(linkage.HandLocal));
            Vector3 feet = ship.InverseTransformPoint(post.TransformPoint(linkage.FeetLocal));
            float lift = (Deck(ship, feet) ?? feet.y) - feet.y;

            controls.localPosition = hand;
            helm.m_attachPoint.position = ship.TransformPoint(feet + Vector3.up * lift);
            helm.m_attachPoint.rotation = ship.rotation;
            // No attach animation; KwNoPosePatch skips SetBool for such an empty name.
            helm.m_attachAnimation = "";
            helm.m_detachOffset = new Vector3(0f, Step, 0f);
            KwHelmsman.OnShip(helm, new KwTillerGrip(linkage, ship.GetComponent<Ship>(), lift));
            return true;
        }

        public static KwRudderLay Lay(Transform ship, Transform rudder, KwRudderFit fit)
        {
            // Tries points from PostDepth + 0.4 to about PostDepth + 4 in 0.2 steps at fit.Height;
            // the first with deck under it sets the lay, and none gives KwRudderLay.Plain.
            for (float x = fit.PostDepth + 0.4f; x <= fit.PostDepth + Ahead; x += Step)
            {
                Vector3 at = ship.InverseTransformPoint(
                    rudder.TransformPoint(KwMesh.ToUnity(new Vector3(x, 0f, fit.Height))));

                if (Deck(ship, at) is float level)
                {
                    float beside = KwMesh.ToKit(rudder.InverseTransformPoint(
                        ship.TransformPoint(new Vector3(at.x, level, at.z)))).z;
                    return new KwRudderLay(KwRudderHelm.Lines, 0.3f,
                        x + 0.3f, beside, Mathf.Max(0.55f, fit.PostHalf + Step));
                }
            }

            return KwRudderLay.Plain;
        }

        /// <summary>
        /// Highest top under the point that also has a top within 0.12 of it 0.35 to either side
        /// along ship x.
        /// </summary>
        private static float? Deck(Transform ship, Vector3 local)
        {
            Collider[] all = Near(ship, local);
            foreach (float y in Tops(ship, all, local))
                if (Wide(ship, all, local + Vector3.right * Side, y) &&
                    Wide(ship, all, local - Vector3.right * Side, y))
                    return y;
            return null;
        }

        /// <summary>
        /// Only horizontal overlap with bounds widened by 1.7 counts; height is ignored.
        /// </summary>
        private static Collider[] Near(Transform ship, Vector3 local)
        {
            Transform colliders = ship.Find("ship/colliders");
            Vector3 world = ship.TransformPoint(local);
            var found = new System.Collections.Generic.List<Collider>();

            foreach (Collider collider in colliders != null ? colliders.GetComponentsInChildren<Collider>() : new Collider[0])
            {
                Bounds bounds = collider.bounds;
                bounds.Expand(new Vector3(1.7f, 0f, 1.7f));
                if (world.x >= bounds.min.x && world.x <= bounds.max.x &&
                    world.z >= bounds.min.z && world.z <= bounds.max.z)
                    found.Add(collider);
            }

            return found.ToArray();
        }

        private static System.Collections.Generic.List<float> Tops(Transform ship, Collider[] all, Vector3 local)
        {
            // The ray starts 3 above and reaches 18; only hits facing up within roughly 45 degrees
            // count, highest first.
            var ray = new Ray(ship.TransformPoint(local + Vector3.up * Look), -ship.up);
            var tops = new System.Collections.Generic.List<float>();
            foreach (Collider collider in all)
                if (collider.Raycast(ray, out RaycastHit hit, Below + Look) &&
                    Vector3.Dot(hit.normal, ship.up) > 0.7f)
                    tops.Add(ship.InverseTransformPoint(hit.point).y);
            tops.Sort((a, b) => b.CompareTo(a));
            return tops;
        }

        private static bool Wide(Transform ship, Collider[] all, Vector3 local, float y) =>
            Tops(ship, all, local).Exists(t => Mathf.Abs(t - y) < 0.12f);
    }

    [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetBool), new[] { typeof(string), typeof(bool) })]
    public static class KwNoPosePatch
    {
        // Returning false makes Harmony skip SetBool for null or empty names.
        [HarmonyPrefix]
        private static bool Prefix(string name) => !string.IsNullOrEmpty(name);
    }
}
