using UnityEngine;

namespace Broadside
{
    /// <summary>What the ladder tool would hang on what it is pointed at, if
    /// anything: a dock's edge or a loose floor's edge, or why not.</summary>
    public static class KwPierLadderAim
    {
        private const float Reach = 50;

        public const float Apart = .8f;

        // How far under the water the ladder's foot reaches, at least; and
        // the step its length is rounded to.
        public const float Below = .4f, Step = .05f;

        private static readonly int Ground = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small");

        public static KwPierLadderSite Of(Player player, bool flash)
        {
            Transform eye = GameCamera.instance.transform;
            if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, Reach, player.m_placeRayMask, QueryTriggerInteraction.Ignore))
            {
                return null;
            }
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            KwPierLadderSite site = piece != null ? Site(player, piece, hit) : null;
            // Drop runs only when the rules pass, and it also fills in Length and Grounded.
            if (site != null && site.Why == null) site.Why = Rules(player, site, flash) ?? Drop(site);
            return site;
        }

        private static KwPierLadderSite Site(Player player, Piece piece, RaycastHit hit)
        {
            if (piece.GetComponent<KwPierLadder>() != null)
            {
                return KwPierLadderSite.Refused("A dock ladder hangs here already (the hammer takes it down)");
            }
            KwPier pier = piece.GetComponent<KwPier>();
            if (pier != null) return KwPierLadderEdge.Dock(pier, hit.point);
            // A hatch under the aim belongs to the other ladder tool, so this tool leaves it
            // alone.
            if (KwLadderAim.Of(player).Hatch != null) return null;
            return KwPierLadderEdge.Floor(piece, hit);
        }

        // What might dismiss the site, checked whether to run the preview or
        // to place it.
        private static string Rules(Player player, KwPierLadderSite site, bool flash)
        {
            foreach (KwPierLadder ladder in KwPierLadder.Loaded)
            {
                // No top may be within Apart (0.8 m) of any loaded ladder's top, on a dock or a
                // floor.
                if (ladder != null && (ladder.transform.position - site.Top).sqrMagnitude < Apart * Apart)
                {
                    return "Another ladder hangs there";
                }
            }
            Piece selected = player.GetSelectedPiece();
            if (Vector3.Distance(player.m_eye.position, site.Top) > player.m_maxPlaceDistance + (selected != null ? selected.m_extraPlacementDistance : 0))
            {
                return "Too far away";
            }
            if (Location.IsInsideNoBuildLocation(site.Top)) return "$msg_nobuildzone";
            // flash is true only on a click, so the preview does not flash the ward.
            if (!PrivateArea.CheckAccess(site.Top, 0f, flash, false)) return "$msg_privatezone";
            return null;
        }

        // The ladder runs from the top down to Below under the water, or to
        // the ground under it where that is higher, in whole steps.
        private static string Drop(KwPierLadderSite site)
        {
            // Water and ground are measured on the rail line, Out in front of the edge.
            Vector3 point = site.Top + site.Outward * KwPierLadderShape.Out;
            float sea = KwPierAim.Sea;
            var surface = new Vector3(point.x, sea, point.z);
            float level = Floating.GetLiquidLevel(surface, 0f, LiquidType.Water), river = Floating.GetLiquidLevel(surface, 1f, LiquidType.Water);
            float ground = Physics.Raycast(point + Vector3.up * .1f, Vector3.down, out RaycastHit hit, 12, Ground)
                ? hit.point.y : float.MinValue;
            // A level below -1000 means no water was found. Ground within a Step of the surface,
            // or above it, leaves no room.
            if (level < -1000 || ground >= level - Step) return "No water under this edge for a ladder";
            // Example: top 31.0, water 30.0, ground 27 gives bottom 29.6. Then ceil(28 - 0.01) ×
            // 0.05 = 1.40. The -0.01 stops an exact multiple being raised a step.
            float bottom = Mathf.Max(Mathf.Min(level, river) - Below, ground);
            site.Length = Mathf.Ceil((site.Top.y - bottom) / Step - .01f) * Step;
            // Grounded when the ground, not the depth below the water, sets the foot.
            site.Grounded = ground > bottom - .01f;
            if (site.Length < KwPierLadderSpec.MinLength) return "The water is too close under this edge for a ladder";
            if (site.Length > KwPierLadderSpec.MaxLength) return $"The water is too far down here ({KwPierLadderSpec.MaxLength:0} m of ladder at most)";
            return null;
        }
    }
}
