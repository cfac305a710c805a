using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The checks a placement has to survive before the game looks at it, and the per-frame
    /// reasons the preview shows.
    /// </summary>
    public static class KwPierChecks
    {
        // How far a section's box stays short of its ends, and how far past the planned body
        // an old ladder still counts as in the way.
        private const float Shy = 0.2f;
        /// <summary>
        /// OverlapBoxNonAlloc fills at most these 64 slots, so hits beyond 64 are not seen. Every
        /// call shares this one buffer.
        /// </summary>
        static readonly Collider[] touching = new Collider[64];
        static readonly int Pieces = LayerMask.GetMask("piece");

        /// <summary>The checks every station gets, plus the ladders that are already standing.</summary>
        public static void Run(KwPierPlan plan, bool flash)
        {
            int section;
            // A non-null Why means the plan is refused. Each loop stops at the first refusal, so
            // Why keeps the first reason found.
            for (section = 0; section < plan.Sections.Count && plan.Why == null; ++section)
            {
                var spec = plan.Sections[section];
                for (int i = 0; i < spec.Stations && plan.Why == null; ++i)
                    Place(plan, plan.SectionAt(section) + plan.Way * spec.StationZ(i), flash);
                // Runs after the section's stations and returns at once if one of them already
                // refused.
                Clear(plan, section);
            }
            Ladders(plan);
        }

        /// <summary>No-build and ward checks at one station.</summary>
        private static void Place(KwPierPlan plan, Vector3 point, bool flash)
        {
            if (Location.IsInsideNoBuildLocation(point))
            {
                plan.Refuse("$msg_nobuildzone");
                return;
            }
            if (!PrivateArea.CheckAccess(point, 0f, flash))
                plan.Refuse("$msg_privatezone");
        }

        /// <summary>
        /// Refuses when a piece of another dock lies inside the space this section will occupy.
        /// </summary>
        private static void Clear(KwPierPlan plan, int section)
        {
            if (plan.Why != null) return;
            float run = plan.Sections[section].Length;
            // CapFoot is negative, so thick is a positive height. For wood, CapFoot is -0.42, so
            // thick is 0.42.
            float thick = -plan.Kind.CapFoot;

            // Everything this section will occupy, from the deck top down to the cap.
            var centre = plan.SectionAt(section) + plan.Way * (run * 0.5f) + Vector3.up * (thick * -0.5f);
            // The 0.05 trim keeps a dock that only touches this edge out of the box. The 0.05
            // floor keeps a real box on very short sections. For a 1 m run, the half length is
            // max(0.05, 0.3) = 0.3.
            var half = new Vector3(plan.Width * 0.5f - 0.05f, thick * 0.5f, Mathf.Max(0.05f, run * 0.5f - Shy));
            int found = Physics.OverlapBoxNonAlloc(centre, half, touching, plan.Turn, Pieces);
            for (int i = 0; i < found; ++i)
                if (touching[i] != null && touching[i].GetComponentInParent<KwPier>() != null)
                {
                    plan.Refuse("Another dock is in the way");
                    return;
                }
        }

        /// <summary>
        /// Refuses when a standing ladder lies within the planned body, level with its deck.
        /// </summary>
        private static void Ladders(KwPierPlan plan)
        {
            foreach (var ladder in KwPierLadder.Loaded)
            {
                if (plan.Why != null) return;
                if (ladder == null) return;
                var rel = ladder.transform.position - plan.At;
                float along = Vector3.Dot(rel, plan.Way);
                float across = Vector3.Dot(rel, plan.Right);
                // The ladder counts only from just behind the start to Shy past the end, within
                // Shy of either side, and within 0.3 m of the deck's height.
                if (along <= -0.05f || along >= plan.Length + Shy || Mathf.Abs(across) >= plan.Width * 0.5f + Shy || Mathf.Abs(rel.y) >= 0.3f)
                    continue;
                plan.Refuse("A dock ladder is in the way (the hammer takes it down)");
            }
        }
    }
}
