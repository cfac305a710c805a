namespace Broadside
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Every spar a sail carries.  A square sail has a horizontal yard with the canvas
    /// hanging under it; any other sail has a fore-and-aft boom astern of the mast with
    /// the canvas standing above it.
    /// </summary>
    public static class KwRigSails
    {
        /// <summary>
        /// Appends solids to into in sail order and keeps what is already there; a square sail adds
        /// two solids, a lateen five, any other two.
        /// </summary>
        public static void Add(List<KwAnchorSolid> into, KwAnchorPose pose, List<KwSailLayout> sails)
        {
            foreach (KwSailLayout s in sails)
            {
                if (s.Square)
                {
                    Square(into, pose, s);
                }
                else
                {
                    Along(into, pose, s);
                }
            }
        }

        private static void Square(
            List<KwAnchorSolid> into,
            KwAnchorPose pose,
            KwSailLayout s)
        {
            float half = s.Width / 2f;
            // The yard overhangs the canvas by 15cm at each end and is 2cm thicker than the spar,
            // so a 4m sail gives a rod from y -2.15 to 2.15.
            into.Add(new KwAnchorRod(
                "a yard",
                pose,
                new Vector3(s.YardX, -half - 0.15f, s.At),
                new Vector3(s.YardX, half + 0.15f, s.At),
                s.Spar + 0.02f));

            // The canvas box hangs from the yard down the sail's height, deep enough for its belly.
            Vector3 lo = new Vector3(s.YardX - 0.06f, -half, s.At - s.Height);
            // The box reaches forward by the belly at full height, with 6cm of margin on either
            // side, so the bulging cloth stays inside it.
            Vector3 hi = new Vector3(s.YardX + s.BellyAt(s.Height) + 0.06f, half, s.At);
            into.Add(new KwAnchorBox("a sail", pose, lo, hi));
        }

        private static void Along(
            List<KwAnchorSolid> into,
            KwAnchorPose pose,
            KwSailLayout s)
        {
            // The boom runs astern, toward negative x, from the mast's face to 10cm past the
            // sail's width.
            float outer = -s.Width - 0.1f;
            // fall is the height from the boom to the sail's top, shared evenly among the panels.
            float fall = s.Spec.Top - s.At;
            into.Add(new KwAnchorRod(
                "a boom",
                pose,
                new Vector3(-s.Radius, 0f, s.At),
                new Vector3(outer, 0f, s.At),
                s.Spar + 0.02f));

            // A lateen is boxed in four panels that narrow toward the top.
            int panels = s.Spec.Shape == 1 ? 4 : 1;
            for (int i = 0; i < panels; i++)
            {
                // Each panel's outer end steps in toward the mast. For width 3 and radius 0.2,
                // outer is -3.1 and the four panels reach -3.1, -2.375, -1.65 and -0.925.
                float root = s.Spec.Shape == 1
                    ? ((outer + s.Radius) * (1f - i / (float)panels)) - s.Radius
                    : outer;
                Vector3 lo = new Vector3(root, -0.25f, s.At + (fall * i / panels));
                Vector3 hi = new Vector3(-s.Radius, 0.25f, s.At + (fall * (i + 1) / panels));
                into.Add(new KwAnchorBox("a sail", pose, lo, hi));
            }
        }
    }
}
