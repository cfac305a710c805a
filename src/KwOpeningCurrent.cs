using System;

namespace Broadside {

    /// The opening type the detailing tool is about to put a window or a doorway of:

    /// the site's kind's fixed set first, then one honouring whatever was last kept —

    /// so the doorway on offer after a wide door is the same wide door rather than that kind's own narrow one.

    public sealed class KwOpeningCurrent {
        public static readonly KwOpeningCurrent Window = new(KwOpeningTypes.Windows);
        public static readonly KwOpeningCurrent Door = new(KwOpeningTypes.Doors);
        readonly KwOpeningType[] fixedTypes;
        KwOpeningType own;
        int index;

        public KwOpeningCurrent(KwOpeningType[] fixedTypes) {
            this.fixedTypes = fixedTypes;
        }

        public static KwOpeningCurrent Of(string tool) => tool == "doorway" ? Door : Window;

        /// <summary>
        /// An index past the fixed set points at own; this holds because Step and Keep set the
        /// index only where a slot exists.
        /// </summary>
        public KwOpeningType Type => index < fixedTypes.Length ? fixedTypes[index] : own;

        /// Which row of the sites in view this is mid-way through placing — so a second stroke
        /// lands under the first rather than over it.

        public int? Row { get; set; }

        public int Count => fixedTypes.Length + (own != null ? 1 : 0);

        public string Label => $"{Type.Name} ({index + 1}/{Count})";

        public void Step(int by) {
            int count = Count;
            // The double modulo keeps a negative step inside range: Step(-1) from index 0 with
            // count 4 gives 3.
            index = ((index + by) % count + count) % count;
        }

        /// Gives the one last placed its own slot in the round — idempotent, so a page that keeps what
        /// it restored each time it opens is not adding a copy of it every time.
        public void Keep(KwOpeningAsk ask) {
            // A kept ask that equals a fixed type just selects that type, so no duplicate own slot
            // is added.
            int match = Array.FindIndex(fixedTypes,
                t => KwOpeningTypes.Same(t.Ask, ask));
            if (match >= 0) {
                index = match;
                return;
            }
            KwOpeningAsk offered = ask.Copy();
            // The own type never carries Filled, so choosing it later does not fill on its own.
            offered.Filled = false;
            own = KwOpeningTypes.Own(offered);
            index = fixedTypes.Length;
        }

        /// Back to the first fixed type, with no own one and no row.
        public void Reset() {
            (own, index, Row) = (null, 0, null);
        }
    }
}
