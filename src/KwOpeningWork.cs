using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The work the opening tool does: cutting the planned openings into the parts they are
    /// cut into.
    public static class KwOpeningWork
    {
        /// <summary>
        /// Cut every opening a plan chose into the parts it reads from, replacing only the parts
        /// the cut changed, planking and cabin parts each in one go; the count is what was
        /// actually done.
        /// </summary>
        public static int Build(Player player, KwOpeningPlan plan)
        {
            var hull = new List<KwEditPlan>();
            var cabin = new List<KwEditPlan>();
            foreach (var cut in plan.Parts)
            {
                // Cuts that would leave a part as it was saved give no plan, and are neither
                // replaced nor counted.
                var made = Made(cut);
                if (made != null)
                {
                    (cut.Site.Planking ? hull : cabin).Add(made);
                }
            }
            int h = 0, c = 0;
            // Planking and cabin parts go in separate batches of one replace call each; an empty
            // batch is not sent.
            if (hull.Count > 0)
            {
                KwEditWork.Replace(player, "planking", hull, out h);
            }
            if (cabin.Count > 0)
            {
                KwEditWork.Replace(player, "cabin", cabin, out c);
            }
            return h + c;
        }

        /// <summary>
        /// Whether a part the cut would change is one the player may not remove, so the tool
        /// can say it cannot rather than fail in silence.
        /// </summary>
        public static bool Warded(KwOpeningPlan plan)
        {
            // Only parts the cut changes count; a warded part the cut leaves alone does not stop
            // the plan.
            return plan.Parts.Exists(cut => cut.Changed
                && cut.Site.Piece != null && !KwUndoWork.Removable(cut.Site.Piece));
        }

        private static KwEditPlan Made(KwPartCut cut)
        {
            var piece = cut.Site.Piece;
            // The text is made only for a changed cut on a part that exists; if it matches the
            // saved text, nothing needs replacing.
            string text = cut.Changed && piece != null ? cut.Site.Text(cut.Openings) : null;
            if (text == null || text == cut.Site.Saved)
            {
                return null;
            }
            return new KwEditPlan(
                new KwEditTarget(piece, cut.Site.Saved, cut.Site.Tier, new KwPartValues()),
                text, cut.Site.Tier, default(Vector3), false);
        }
    }
}
