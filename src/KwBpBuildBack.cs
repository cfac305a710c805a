using UnityEngine;

namespace Broadside
{
    /// Makes the typed figures come into the world: stretches a blueprint by the
    /// typed shape and refuses one whose keel would reach past the dock's ends.
    public static class KwBpBuildBack
    {
        /// The stern or bow allowed to reach past the dock's end before a typed
        /// length is refused.
        const float Past = 5.5f;

        /// " (shape)", or nothing while the typed values are the ship's own.
        public static string Words => KwBpFiguresPanel.Shape.IsSame
            ? "" : " (" + KwBpFiguresPanel.Shape.Label + ")";

        /// The blueprint as it would come back onto the ground through the given dock,
        /// or null with the player told why.
        public static KwBlueprint Shaped(Player player, KwBlueprint blueprint, KwBpDockInfo dock)
        {
            string why;
            // Refused does the work; this method only adds the message, and only when there is a
            // player to tell.
            var shaped = Refused(blueprint, dock, out why);
            if (shaped == null && player != null)
                player.Message(MessageHud.MessageType.Center,
                    blueprint.Name + " cannot be built so: " + why, 0, null);
            return shaped;
        }

        /// Shaped, no message: out says why.
        public static KwBlueprint Refused(KwBlueprint blueprint, KwBpDockInfo dock, out string why)
        {
            KwBpShape shape = KwBpFiguresPanel.Shape;
            KwBlueprint shaped = KwBpReshape.Apply(blueprint, shape, out why);
            // Nothing typed: the blueprint is as saved, and no overhang is checked.
            if (shaped != null && dock != null && !shape.IsSame) why = Overhang(shaped, dock);
            // Any reason from the reshape or the overhang refuses the ship, even a shaped one.
            return why != null ? null : shaped;
        }

        /// The reason the stretched keel would reach past the dock's end, or null.
        static string Overhang(KwBlueprint ship, KwBpDockInfo dock)
        {
            // Start at the opposite extremes so the first piece sets both ends; with no pieces bow
            // stays at float.MinValue and stern at float.MaxValue, so neither check fires.
            float bow = float.MinValue, stern = float.MaxValue;
            foreach (KwBpPiece b in ship.Pieces)
            {
                float z = b.Position.z;
                bow = Mathf.Max(bow, z);
                stern = Mathf.Min(stern, z);
            }
            // Only piece origins are compared, not their extents: with the dock 20 m long, a bow
            // piece at z 26 reaches 6 m past and is refused, one at 25 is let through.
            if (bow > dock.Length + Past)
                return "it would reach " + KwBpPartText.Num(bow - dock.Length)
                    + " m past the dock's fore end: lengthen the dock, or build it shorter";
            // The aft end is the frame's origin, so anything below -5.5 on z is past it.
            if (stern < -Past)
                return "it would reach " + KwBpPartText.Num(-stern) + " m past the dock's aft end";
            return null;
        }
    }
}
