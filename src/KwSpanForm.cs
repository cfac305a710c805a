/*
 * Sizes spans already planned by drawing. Open stores the plans, tool and note, and opens a form
 * with a biome field, band fields and rail fields. Each change writes the rail values onto the
 * plans, takes the tier, tells the player, and redraws the preview of every plan. Done swaps out
 * the plan list before building, so later previews find nothing. A single plan with no note is
 * built through Build; otherwise each plan is spawned and a count is shown.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The sizes form for spans: one paint and one tier for all of them, and a live preview of them all.
    // The spans themselves were fixed by where they were drawn; this only sizes them.
    public static class KwSpanForm
    {
        /// <summary>
        /// An empty list means no span form is in use. IsOpenFor, Changed and Preview all check it.
        /// </summary>
        private static List<KwPlan> plans = new();
        private static string tool = "";
        private static string note = "";
        /// <summary>
        /// This is the last message shown. Open resets it, so the first Tell of a new form always
        /// speaks.
        /// </summary>
        private static string told = "";
        private static KwBiomeTier tier = KwBiomeTiers.Meadows;

        public static bool Takes(string which)
        {
            return which == "planking" || which == "deck" || which == "rail";
        }

        public static bool IsOpenFor(string which)
        {
            return plans.Count > 0 && KwForm.IsOpen && which == tool;
        }

        public static void Open(Player player, string which, List<KwPlan> planned, string said)
        {
            // Any open form is closed before the new plans and tool are stored.
            KwForm.Close();
            (plans, tool, note, told) = (planned, which, said ?? "", "");
            var part = Part(which);
            // The tier starts at the last tier picked for that part.
            tier = KwBiomeField.Last(part);
            var fields = new List<KwField> { KwBiomeField.Field(part) };
            fields.AddRange(KwBandField.Fields(which, planned));
            fields.AddRange(KwRailField.Fields(which));
            // With 3 plans, the title ends in ", 3 parts". A single plan gets no count.
            KwForm.Open("New " + KwToolPieces.Label(which).ToLowerInvariant()
                        + (planned.Count > 1 ? $", {planned.Count} parts" : ""), fields,
                values => Changed(player, values), values => Done(player, values));
        }

        private static KwPart Part(string which)
        {
            // Deck and rail both use the deck part, and only planking uses the hull.
            return which == "planking" ? KwPart.Hull : KwPart.Deck;
        }

        private static void Changed(Player player, KwFormValues values)
        {
            if (plans.Count == 0)
            {
                return;
            }
            tier = KwBiomeField.Picked(values, Part(tool));
            KwRailField.Apply(values, tool, plans);
            if (player != null)
            {
                Tell(player);
            }
            Preview();
        }

        // Says what the whole line is building, with any note. Only when it changes, so the form's own
        // callbacks do not say it again.
        private static void Tell(Player player)
        {
            // For 2 plans with a note, this gives the named part, then ", 2 parts", then the note
            // on its own line.
            var n = plans.Count > 1 ? $", {plans.Count} parts" : "";
            var said = KwTools.Named(tool, tier) + n + (note.Length > 0 ? "\n" + note : "");
            if (said == told)
            {
                return;
            }
            told = said;
            player.Message(MessageHud.MessageType.Center, said);
        }

        public static void Preview()
        {
            if (plans.Count == 0 || !KwForm.IsOpen)
            {
                KwPreview.Hide();
                return;
            }
            KwPreview.Show(tool, plans, tier);
        }

        private static void Done(Player player, KwFormValues values)
        {
            var planned = plans;
            // The list is replaced before building, so Preview and IsOpenFor see no plans from
            // here on.
            plans = new List<KwPlan>();
            KwPreview.Hide();
            if (values == null || planned.Count == 0 || player == null)
            {
                return;
            }
            tier = KwBiomeField.Picked(values, Part(tool));
            // This paint is joined onto each span's text before building.
            var paint = KwBandField.Picked(values, tool);
            KwRailField.Apply(values, tool, planned);
            // A plan with a note goes through BuildAll, so the note is shown with the count.
            if (planned.Count == 1 && note.Length == 0)
            {
                KwTools.Build(player, tool, planned[0].Position,
                    Quaternion.LookRotation(planned[0].Direction), KwPaint.Join(planned[0].Span.ToString(), paint), tier);
                return;
            }
            BuildAll(player, planned, paint);
        }

        private static void BuildAll(Player player, List<KwPlan> at, string paint)
        {
            foreach (var plan in at)
            {
                KwTools.Spawn(player, tool, plan.Position, Quaternion.LookRotation(plan.Direction),
                    KwPaint.Join(plan.Span.ToString(), paint), tier);
            }
            var topic = $"{at.Count} {KwTools.Named(tool, tier)} {(at.Count == 1 ? "part" : "parts")} built";
            player.Message(MessageHud.MessageType.Center, note.Length > 0 ? topic + "\n" + note : topic);
        }
    }
}
