/*
 * Assembles each tool's description, the help text its menu piece carries. Of joins the tool's own
 * lines, an optional at-sea line and the shared line about clicking other parts. Own routes the
 * tool to a builder for its family. Most builders go through KwToolText.WithEdits, which appends
 * the click and shift-click edit lines after the tool's own lines. Name gives the piece's name,
 * which KwToolPieces.Tool uses.
 */
using System.Linq;

namespace Broadside
{
    // Each tool's help lines, what its click can do: what it makes and what it
    // can change, then the lines every tool shares.
    public static class KwToolWords
    {
        // The label under the menu piece's icon; clicking one equips it.
        public static string Name(string tool)
        {
            // Only these three differ from Label plus " tool": sail would otherwise read "Mast and
            // sail tool", while keel falls through to "Keel tool" and castle to "Cabin tool".
            switch (tool) {
                case "rail": return "Railing tool";
                case "sail": return "Sail tool";
                case "cap" : return "Post cap tool";
                default    : return KwToolPieces.Label(tool) + " tool";
            }
        }

        /// <summary>
        /// Sea either starts with its own newline or is empty, so a tool that no sea kind serves
        /// gets just its own lines, a newline and the other-parts line.
        /// </summary>
        public static string Of(string tool) => Own(tool) + Sea(tool) + "\n" + KwToolText.OtherParts;

        private static string Sea(string tool)
        {
            // The first sea kind that serves the tool adds the line once; later kinds are not
            // checked.
            foreach (KwSeaKind kind in KwSeaKinds.All)
            if (kind.Serves(tool)) return "\n" + KwToolText.Lines(("At sea", "the same on a launched ship where it floats, a workbench in range; its cost or refund is yours (hammer's remove: that part only)"));

            return "";
        }

        private static string Own(string tool)
        {
            // Any name not listed here, including cabin, doorway, window and castle, goes to
            // Houses.
            switch (tool) {
                case "planking":
                case "deck":
                case "rail": return Span(tool);
                case "keel":
                case "ladder":
                case "rib": return Frame(tool);
                case "bowsprit":
                case "sail": return Rig(tool);
                case "cap": return Cap();
                default: return Houses(tool);
            }
        }

        private static string Span(string tool)
        {
            switch (tool) {
                case "planking":
                    // Both planking Click lines come before the two shared edit lines, giving four
                    // lines in all.
                    return KwToolText.WithEdits(
                        "a planking part",
                        "planking part",
                        (KwToolText.Click, "a rib, then another rib or a keel end"),
                        (KwToolText.Click, "both ends of a keel line: plank all of it")
                    );
                case "deck":
                    return KwToolText.WithEdits(
                        "a deck away from its ends",
                        "deck",
                        (KwToolText.Click, "a rib, then another rib or a keel end"),
                        ("Shift + second click", "lay the deck sloping")
                    );
                // Through Own, only rail reaches this branch.
                default:
                    return KwToolText.WithEdits(
                        "a railing, or the hull or roof under it",
                        "railing",
                        (KwToolText.Click, "a rib or the hull's planking, then another (or a keel end)"),
                        (KwToolText.Click, "a cabin's roof: rail its edges")
                    );
            }
        }

        private static string Frame(string tool)
        {
            switch (tool) {
                case "ladder":
                    // WithEdits adds its two edit lines after this one, so the ladder text has
                    // three lines.
                    return KwToolText.WithEdits(
                        "a ladder",
                        "ladder",
                        (KwToolText.Click, "a hatch, or the open edge of a deck or a cabin's roof: a ladder down to the floor")
                    );
                case "keel":
                    // The keel gets three lines of its own plus the two edit lines, so five in
                    // all.
                    return KwToolText.WithEdits(
                        "a keel's middle",
                        "keel",
                        (KwToolText.Wheel, "turn the way a new keel runs"),
                        (KwToolText.Click, "a keel block, or near a keel's open end: a new keel"),
                        (KwToolText.Click, "a keel's end, then another keel's end: join them")
                    );
                // Through Own, only rib reaches this branch.
                default:
                    return KwToolText.WithEdits(
                        "a rib",
                        "rib",
                        (KwToolText.Click, "a keel: a new rib, then type its shape and size")
                    );
            }
        }

        private static string Rig(string tool)
        {
            // Any tool but sail gets the bowsprit text; through Own, that means only bowsprit.
            if (tool != "sail") return KwToolText.WithEdits("a bowsprit", "bowsprit", (KwToolText.Wheel, "turn it to the keel's other end"), (KwToolText.Click, "the top of the bow's stem post: a bowsprit and its jibs"));

            return KwToolText.WithEdits(
                "a mast",
                "mast",
                (KwToolText.Wheel, "turn the way the sail faces"),
                (KwToolText.Click, "a deck, a cabin's roof or a keel: a new mast and its sails")
            );
        }

        private static string Cap() =>
            KwToolText.WithEdits(
                "a post cap",
                "post cap",
                (KwToolText.Wheel, "the cap's style"),
                (KwToolText.ShiftWheel, "longer or shorter"),
                ("Ctrl + wheel", "lean the neck"),
                (KwToolText.Click, "a stem or stern post's top: cap it")
            );

        private static string Houses(string tool)
        {
            if (tool == "doorway") return Openings("a doorway", "a cabin's wall, its raised side or the hull's planking: cut the doorway shown");
            if (tool == "window") return Openings("a window", "the hull's planking or a cabin's wall: cut the window shown");

            // Every tool other than doorway and window gets the cabin text, castle included.
            return KwToolText.WithEdits(
                "a cabin's wall",
                "cabin",
                (KwToolText.Click, "a deck section, then the cabin's last one along the deck (or the same again): a new cabin"),
                (KwToolText.Click, "a cabin's roof twice: a cabin on top of it")
            );
        }

        /// <summary>
        /// Built with Lines rather than WithEdits, so the openings' own click and shift-click edit
        /// lines replace the shared ones; the result has five lines: type, cut, row, change and row
        /// change.
        /// </summary>
        private static string Openings(string one, string click) =>
            KwToolText.Lines(
                (KwToolText.Wheel, "the type"),
                (KwToolText.Click, click),
                ("Shift", "row of evenly spaced (wheel: how many, click: place)"),
                (KwToolText.Click, one + ": change it or fill it in"),
                (KwToolText.ShiftClick, one + ": change its row (number, type)")
            );
    }
}
