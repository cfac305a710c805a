using System;
using System.Collections.Generic;

namespace Broadside {

    /// The window and doorway tools while they are held: what the aim would
    /// make shown as a ghost with its line of words, and a click on a clear
    /// wall asking for the opening's size and frame there.

    public static class KwOpeningHover {
        static string held;

        /// Each frame the tool is held; a sea tool hands in its own aim.
        public static void Frame(Player player, string tool, Func<KwOpeningSight> aim = null) {
            held = tool;
            // While a form is open its session draws the ghost and says the words.
            if (KwForm.IsOpen) KwOpeningSession.Preview();
            if (player == null || KwForm.IsOpen) return;
            KwOpeningSight sight = aim != null ? aim() : KwOpeningAimed.Of(player);
            KwOpeningReads.Use(sight.Sea);
            bool row = KwTools.Slant();
            // The wheel steps the type, or with the slant key held the row's count.
            int notches = KwToolNotches.Take(tool);
            if (row && notches != 0) KwOpeningRowShown.Step(tool, notches);
            else if (!row) KwOpeningCurrent.Of(tool).Step(notches);
            KwOpeningContext ctx = KwOpeningReads.Context(tool);
            KwOpeningPlacing placing = sight.Site != null && sight.Opening == null && sight.Cuttable
                ? KwOpeningPlace.At(sight.Site, KwOpeningCurrent.Of(tool).Type, ctx) : null;
            KwOpeningRowPlan rowed = placing != null && row ? KwOpeningRowShown.Of(tool, placing, placing.U) : null;
            KwOpeningGhost.Show(rowed?.Plan ?? placing?.Plan, 0f);
            KwOpeningWords.Hover(KwOpeningWords.Of(tool, sight, placing, row, rowed));
        }

        /// Clears the ghost and the words once neither opening tool is held.
        public static void Unless(string tool) {
            if (held == null || tool == held) return;
            held = null;
            KwOpeningGhost.Hide();
            KwOpeningWords.Hover("");
        }

        /// A new opening, or a row of them, where the clear wall was clicked: the form starts from the
        /// type on offer, and what it asks for is placed as the hover would place it.
        public static void Place(Player player, string tool, KwOpeningSight sight, bool row) {
            KwOpeningSite site = sight.Site;
            if (!sight.Cuttable || !KwOpeningSession.May(player, site)) return;
            KwOpeningContext ctx = KwOpeningReads.Context(tool);
            KwOpeningCurrent current = KwOpeningCurrent.Of(tool);
            KwOpeningAsk ask = current.Type.Ask.Copy();
            Func<KwOpeningAsk, KwFormValues, List<KwField>> fields = (a, _) => tool == "doorway"
                ? KwOpeningForm.Doorway(a, KwOpeningTypes.DoorTall + 0.4f, KwOpeningTypes.DoubleWide)
                : KwOpeningForm.Window(a, false);
            (string one, string many) = KwOpeningWords.Kind(tool);
            string title = "New " + (row ? "row of " + many : one).ToLowerInvariant();
            KwOpeningSession.Start(player, title, fields(ask, null), site, KwOpeningSession.World(site),
                form => {
                    KwOpeningPlacing placing = KwOpeningPlace.At(site, KwOpeningTypes.Own(KwOpeningForm.Read(form, ask)), ctx);
                    return row ? KwOpeningRow.At(placing, placing.U, current.Row, ctx)?.Plan ?? placing.Plan : placing.Plan;
                },
                form => KwOpeningTypes.Describe(KwOpeningForm.Read(form, ask)), (one, many),
                form => current.Keep(KwOpeningForm.Read(form, ask)),
                KwOpeningForm.Reshaper(title, ask, fields));
        }
    }
}
