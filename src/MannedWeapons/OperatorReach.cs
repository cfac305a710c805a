using UnityEngine;

namespace MannedWeapons
{
    /// <summary>Whether the operator may stand at a spot; "Why" is the reason when they may not.</summary>
    internal static class OperatorReach
    {
        /// <summary>Most the feet may rise above their own level.</summary>
        public const float Climb = 1.2f;

        /// <summary>Most the feet may fall below their own level.</summary>
        public const float Drop = 3f;

        /// <summary>
        /// One shared buffer: hits past 16 are dropped, and calls must not overlap.
        /// </summary>
        static readonly RaycastHit[] hits = new RaycastHit[16];
        static readonly string[] Solid =
            { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };

        /// <summary>
        /// Waist and chest heights above the path.
        /// </summary>
        static readonly float[] Heights = { 0.5f, 1.3f };
        const int Legs = 6;
        const float Over = 1f;
        const float Under = 2.5f;
        static int mask;

        /// <summary>
        /// The reason the operator may not stand at the spot: water, a step too high, a drop too deep, or something
        /// between them and the spot.
        /// </summary>
        public static ReachBlock Why(Player player, Vector3 spot, Vector3 centre, Transform weapon)
        {
            if (player.IsSwimming())
                return ReachBlock.Water;

            Vector3 feet = Floor(spot, weapon, player);
            float floor = feet.y - player.transform.position.y;
            // Both a step too high and a drop too deep report Climb; feet 1.5 above the operator
            // are blocked.
            if (floor > Climb || -floor > Drop)
                return ReachBlock.Climb;

            if (!Clear(player, feet, centre, weapon))
                return ReachBlock.Wall;

            return ReachBlock.None;
        }

        /// <summary>The spot moved straight down onto whatever is under it. Unchanged when nothing is near.</summary>
        public static Vector3 Floor(Vector3 spot, Transform weapon, Player player)
        {
            // The cast starts Over above the spot and runs Over plus Under down, so floors from 1
            // above to 2.5 below are found.
            Vector3 top = spot + Vector3.up * Over;
            float drop = Nearest(top, Vector3.down, Over + Under, weapon, player);
            // A distance equal to the full reach means nothing was hit.
            return drop >= Over + Under ? spot : top + Vector3.down * drop;
        }

        /// <summary>Whether nothing at waist and chest height blocks the path from the operator to the feet's spot.</summary>
        /// <remarks>The path follows the same arc around the centre that the quick-step takes.</remarks>
        static bool Clear(Player player, Vector3 feet, Vector3 centre, Transform weapon)
        {
            // Worked in the weapon's frame so the checked path matches the arc QuickStep.Along
            // takes.
            Vector3 from = weapon.InverseTransformPoint(player.transform.position);
            Vector3 to = weapon.InverseTransformPoint(feet);
            Vector3 pivot = weapon.InverseTransformPoint(centre);
            for (int leg = 0; leg < Legs; leg++)
            {
                // Six straight segments between samples of the arc stand in for the curve.
                Vector3 head = weapon.TransformPoint(QuickStep.Along(from, to, pivot, (float)leg / Legs));
                Vector3 next = weapon.TransformPoint(QuickStep.Along(from, to, pivot, (leg + 1f) / Legs));
                foreach (float height in Heights)
                {
                    Vector3 lift = Vector3.up * height;
                    Vector3 way = next - head;
                    // A zero-length segment has no direction to cast along.
                    if (way.sqrMagnitude > 0.000001f &&
                        Nearest(head + lift, way.normalized, way.magnitude, weapon, player) < way.magnitude)
                        return false;
                }
            }

            return true;
        }

        /// <summary>Distance to the nearest solid hit, ignoring the weapon and the player. The full reach when there is none.</summary>
        static float Nearest(Vector3 from, Vector3 way, float reach, Transform weapon, Player player)
        {
            // The mask is looked up once and cached; it is looked up again only while it is still
            // zero.
            mask = mask != 0 ? mask : LayerMask.GetMask(Solid);

            int count = Physics.RaycastNonAlloc(from, way, hits, reach, mask, QueryTriggerInteraction.Ignore);
            float nearest = reach;
            for (int i = 0; i < count; i++)
            {
                Collider hit = hits[i].collider;
                // RaycastNonAlloc results are not sorted, so every hit is scanned for the nearest.
                if (hits[i].distance >= nearest || hit == null ||
                    hit.transform.IsChildOf(weapon) || hit.transform.IsChildOf(player.transform))
                    continue;

                nearest = hits[i].distance;
            }

            return nearest;
        }
    }
}
