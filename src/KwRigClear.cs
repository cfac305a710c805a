namespace Broadside
{
    using UnityEngine;

    /// <summary>
    /// May a rope hang where it is tied to?  Every 10cm down the rope, as it sags,
    /// a point of the rope's thickness must stay clear of every solid near it, leaving
    /// out a stretch at the foot and at the head.
    /// </summary>
    public static class KwRigClear
    {
        /// <summary>The stride along the rope.</summary>
        public const float Step = 0.1f;

        /// <summary>The rope's thickness kept clear of the solids.</summary>
        public const float Rope = 0.03f;

        /// <summary>How far from the rope's end the checks begin.</summary>
        public const float Foot = 0.25f;

        /// <summary>How far short of the rope's top the checks stop.</summary>
        public const float Head = 0.35f;

        public static bool Clear(KwRigShip ship, Vector3 top, Vector3 end)
        {
            // A rope shorter than Foot plus Head (0.6) runs no checks and always counts as clear.
            float reach = (top - end).magnitude;

            // The rope is checked as it hangs, with its sag.
            float sag = KwSailRigging.SagOf(reach);

            // Only the solids this rope could touch at all.
            System.Collections.Generic.List<KwAnchorSolid> near = ship.Near(top, end, KwRigClear.Rope + sag);
            for (float along = KwRigClear.Foot; along < reach - KwRigClear.Head; along += KwRigClear.Step)
            {
                // The parameter runs from near 1 at the end down toward the top; for a reach of 2
                // the first point is at 0.875.
                Vector3 p = KwSailRigging.Hanging(top, end, 1f - (along / reach), sag);
                foreach (KwAnchorSolid solid in near)
                {
                    if (solid.Blocks(p, KwRigClear.Rope, false))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
