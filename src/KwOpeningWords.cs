/*
 * Builds the opening tool's hover text and decides when to send it to the game's centre message
 * panel. Of compares a tuple of everything the wording depends on with the tuple it last worded.
 * It calls Words only when they differ, and Words picks one case: an existing opening, nothing
 * aimed at, a part that cannot be cut, a single placement or a row. Hover sends a line no more
 * often than Again allows and sends nothing while Hold's delay runs. All state is static and
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Broadside
{
    /// What the opening tool says about the opening under the crosshair, what it will cut
    /// there, and what a row of them would do. The text is worded again only when what it is
    /// worded from has changed.
    public static class KwOpeningWords
    {
        /// <summary>
        /// Seconds before Hover sends an unchanged line again.
        /// </summary>
        private const float Again = 0.5f;
        /// <summary>
        /// Seconds that Hover stays silent after Hold.
        /// </summary>
        private const float Held = 2.5f;

        /// <summary>
        /// The \b on both sides keeps "door" from matching inside "doorway", so only whole opening
        /// words get pluralised.
        /// </summary>
        private static readonly Regex Noun =
            new Regex(@"\b(doorway|door|gunport|porthole|port|window|opening)\b");

        /// <summary>
        /// The last line sent. It is cleared on empty text and by Hold, so the next line goes out
        /// at once.
        /// </summary>
        private static string shown = "";
        /// <summary>
        /// Time.time before which the same line is not sent again.
        /// </summary>
        private static float next;
        /// <summary>
        /// Time.time until which Hover sends nothing.
        /// </summary>
        private static float held;

        /// <summary>
        /// The opening's noun for this tool, singular and plural.
        /// </summary>
        public static (string Noun, string Plural) Kind(string tool)
        {
            // Any tool other than "doorway" gets the window nouns.
            return tool == "doorway" ? ("Doorway", "doorways") : ("Window", "windows");
        }

        /// <summary>
        /// The key that the cached text was worded from, seeded with an empty tool and the first
        /// window type.
        /// </summary>
        private static (string Tool, KwOpening Opening, bool NoSite, bool Fixed,
            KwOpeningPlacing Intent, bool Row, KwOpeningRowPlan Rowed, KwOpeningType Type) said =
            ("", null, false, false, null, false, null, KwOpeningTypes.Windows[0]);

        private static string text = "";

        public static string Of(string tool, KwOpeningSight sight, KwOpeningPlacing placing,
            bool row, KwOpeningRowPlan rowed)
        {
            // The current opening type is part of the key because Words reads the type's label
            // through KwOpeningCurrent, not through its parameters, so a type change must reword
            // the text.
            var key = (Tool: tool, Opening: sight.Opening, NoSite: sight.Site == null,
                Fixed: !sight.Cuttable, Intent: placing, Row: row, Rowed: rowed,
                Type: KwOpeningCurrent.Of(tool).Type);
            // Tuple equality compares element by element, with each reference element compared
            // through its own Equals.
            if (!key.Equals(said))
            {
                text = Words(tool, sight, placing, row, rowed);
                said = key;
            }
            return text;
        }

        private static string Words(string tool, KwOpeningSight sight,
            KwOpeningPlacing placing, bool row, KwOpeningRowPlan rowed)
        {
            // An existing opening under the crosshair takes precedence over the site it is in.
            if (sight.Opening != null)
            {
                return Opening(tool, sight.Opening);
            }
            if (sight.Site == null)
            {
                return "";
            }

            string noun = KwOpeningCurrent.Of(tool).Label;
            if (!sight.Cuttable)
            {
                // The label stays on the first line and the reason goes on the second.
                return noun + "\nOnly parts on a dry dock or a launched ship can be cut";
            }
            if (placing == null)
            {
                return noun;
            }
            if (!row)
            {
                return One(tool, noun, placing);
            }
            return Row(tool, placing, rowed);
        }

        private static string One(string tool, string label, KwOpeningPlacing placing)
        {
            // The planner's reason is shown along with the Shift hint, because a row may still be
            // placeable.
            if (!placing.Fits)
            {
                return label + "\nCannot: " + placing.Plan.Why +
                    "\n[Shift] a row of them, evenly spaced";
            }
            var opening = new List<string> { label };
            (KwOpeningSite, KwOpening)? cut = placing.Cut;
            string cuts = cut.HasValue ? Sea(tool, new[] { cut.Value }) : "";
            // The middle line is added only when there are placement notes or a waterline warning,
            // so no blank line appears.
            if (placing.Words.Length > 0 || cuts.Length > 0)
            {
                opening.Add(KwOpeningPlace.Join(placing.Words, cuts));
            }
            opening.Add("[Shift] a row of them, evenly spaced");
            return string.Join("\n", opening);
        }

        private static string Row(string tool, KwOpeningPlacing placing,
            KwOpeningRowPlan rowed)
        {
            // Without a site, the planner's reason replaces the whole text.
            if (!placing.Sited)
            {
                return "Cannot: " + placing.Plan.Why;
            }
            if (rowed == null)
            {
                return "No free stretch of wall here for a row";
            }
            string plural = Plural(placing.Type.Name, rowed.Count);
            // With Count 3 and Spacing 1.25 this gives "Row of 3 windows, 1.25 m apart". A Spacing
            // of 1.2 prints as "1.2", because "0.0#" keeps one to two decimals.
            string line = rowed.Count == 1
                ? "Row of 1 " + plural
                : string.Format("Row of {0} {1}, {2:0.0#} m apart", rowed.Count, plural,
                    rowed.Spacing);

            var plan = rowed.Plan;
            // If some were refused and none made, the reason is shown. If fewer were made than the
            // count, e.g. 2 of 3, it gives "2 of 3 fit (…)" with the skip reason. Otherwise the
            // text is empty.
            string cut = plan.Refused > 0 && plan.Made == 0
                ? "Cannot: " + plan.Why
                : plan.Made < rowed.Count
                    ? string.Format("{0} of {1} fit ({2})", plan.Made, rowed.Count, plan.SkipWhy)
                    : "";
            string ribs = rowed.Moved == 0 ? ""
                : rowed.Moved == 1 ? "one moved off a rib"
                : string.Format("{0} moved off the ribs", rowed.Moved);

            string middle = KwOpeningPlace.Join(
                KwOpeningPlace.Join(KwOpeningSpans.Words(rowed.Span), ribs), cut);
            var opening = new List<string>
            {
                line + ": wheel = how many, click = place",
                middle
            };
            string cuts = Sea(tool, Cuts(plan));
            if (cuts.Length > 0)
            {
                opening.Add(cuts);
            }
            return string.Join("\n", opening);
        }

        public static string Plural(string name, int count)
        {
            // Only the first character is lowercased, so the rest of the type name keeps its case.
            string lower = name.Length > 0
                ? char.ToLowerInvariant(name[0]) + name.Substring(1)
                : name;
            string word = count == 1
                ? lower
                : Noun.Replace(lower, m => m.Value + "s", 1);
            // The text after the first ", " goes into parentheses, so the example ends as "small
            // windows (barred)".
            int comma = word.IndexOf(", ", StringComparison.Ordinal);
            return comma >= 0
                ? word.Substring(0, comma) + " (" + word.Substring(comma + 2) + ")"
                : word;
        }

        private static string Opening(string tool, KwOpening o)
        {
            bool doorway = tool == "doorway";
            // An opening of the other kind from the held tool gets a line saying that clicking
            // switches tools, instead of its type name.
            if (o.IsDoorway != doorway)
            {
                return o.IsDoorway
                    ? "A doorway: click to change it (switches to the Doorway tool)"
                    : "A window: click to change it (switches to the Window tool)";
            }
            return KwOpeningTypes.Name(KwOpeningAsk.Of(o)) +
                "\nClick to change it (Shift: its row)";
        }

        private static List<(KwOpeningSite, KwOpening)> Cuts(KwOpeningPlan plan)
        {
            var cuts = new List<(KwOpeningSite, KwOpening)>();
            // Flattens the shown cuts of every part into one list for the waterline check.
            foreach (var cut in plan.Parts)
            {
                cuts.AddRange(cut.Shown);
            }
            return cuts;
        }

        private static string Sea(string tool, IEnumerable<(KwOpeningSite, KwOpening)> cuts)
        {
            var world = KwOpeningReads.Context(tool).World;
            bool below = false;
            bool sealed_ = false;
            foreach (var cut in cuts)
            {
                KwOpeningSite site = cut.Item1;
                KwOpening opening = cut.Item2;
                // A cut is skipped when the world has no Below check or does not report the cut as
                // below the waterline.
                if (world.Below == null || !world.Below(site, opening))
                {
                    continue;
                }
                bool covered = opening.Covered;
                // Any uncovered cut below the waterline sets the stronger warning, which wins over
                // the covered one.
                sealed_ = sealed_ || !covered;
                below = below || covered;
            }
            if (sealed_)
            {
                return "below the waterline: it lets the sea in";
            }
            return below ? "below the waterline: shut it at sea" : "";
        }

        /// <summary>Shows the line on the game's centre message panel, sending the same line
        /// again at most every <see cref="Again"/> seconds, and nothing while a held message
        /// is showing.</summary>
        public static void Hover(string text)
        {
            // Sends nothing when the text is empty, during a hold, when it is the same line within
            // Again, or when there is no panel.
            if (text.Length == 0 || Time.time < held
                || text == shown && Time.time < next
                || MessageHud.instance == null)
            {
                // Clearing shown on empty text lets the same line go out again at once when the
                // crosshair returns.
                if (text.Length == 0)
                {
                    shown = "";
                }
                return;
            }

            shown = text;
            // Starts the wait before this same line may be resent.
            next = Time.time + Again;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false,
                false);
        }

        /// <summary>
        /// Keeps hover lines off the panel for <see cref="Held"/> seconds after the player
        /// acted, so the action's own message stays readable.
        /// </summary>
        public static void Hold()
        {
            held = Time.time + Held;
            // Clearing shown makes the first line after the hold go out immediately.
            shown = "";
        }
    }
}
