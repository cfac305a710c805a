using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Changing a standing build line to the value a player gives it. Each kind
    // knows which values its own line has: the window's fields, what the chosen
    // values become in a line, and what is said about the change come from the
    // kind. Apart from this, the tools are the same.
    public abstract class KwEditKind
    {
        // The tool a piece of the line is built as, and what the line is to the
        // player, one and many
        protected KwEditKind(string tool, string one, string many)
        {
            Tool = tool;
            One = one;
            Many = many;
        }

        public string Tool { get; }
        public string One { get; }
        public string Many { get; }
        /// <summary>
        /// Every kind builds its parts off a prefab of this one name; Edits and ToolOf both compare
        /// against it.
        /// </summary>
        public string Prefab { get { return "KW_gen_" + Tool; } }

        /// <summary>
        /// One part reads as the single word; any other count, zero included, reads as the number
        /// and the plural, so 3 gives "3 " followed by Many.
        /// </summary>
        public string Words(int count) { return count == 1 ? One : count + " " + Many; }

        // What these values say the line should be, or why they say none will do
        public abstract KwPartValues Read(string saved, KwBiomeTier tier);
        public abstract string Write(KwPartValues values, string saved, out string why);

        // Whether a click is kept from opening an edit of this kind
        public virtual bool Keeps(KwClick click) { return false; }

        // Whether the form keeps to its own window and handles its own preview
        public virtual bool OwnWindow { get { return false; } }

        // Whether a part is one of this line rather than one of what the line is
        // built with
        public virtual bool Edits(string prefab) { return prefab == Prefab; }

        // The part to change instead of the one clicked, or none
        public virtual Piece Over(KwClick click) { return null; }

        // Runs the rebuild; a kind may do its own work around it
        public virtual void Rebuild(Player player, List<KwEditPlan> work, Action replace) { replace(); }

        // The parts this change moves of their own; none by default
        public virtual void Follow(List<KwEditPlan> plans, List<string> changed, KwEditFollow follow) { follow.Clear(); }

        // Reads the line as Read does, told whether the part is tiered
        public virtual KwPartValues Read(string saved, KwBiomeTier tier, bool tiered) { return Read(saved, tier); }

        // Reads the line from the part actually clicked; the same as Read where
        // the part itself adds nothing
        public virtual KwPartValues Read(Piece piece, string saved, KwBiomeTier tier, bool tiered) { return Read(saved, tier, tiered); }

        // Told about the change, where the kind has something to say of it
        public virtual string Note(List<string> changed, int count) { return ""; }

        // Said of the clicked part's new line, where the kind has something to say
        public virtual string Said(string text) { return ""; }

        // Whether the window is kept open for values that not every part can take
        public virtual bool HoldsRefused { get { return false; } }

        // The fields a window holds, carrying a part's own values to show before
        // anything is changed
        public virtual List<KwField> Fields(KwPartValues values, string saved) { return new List<KwField>(); }

        // The values a window's fields come to
        public virtual KwPartValues Values(KwFormValues form, KwPartValues was) { return was.Copy(); }

        // The material tier the values hold, or none
        public KwBiomeTier Tier(KwPartValues values)
        {
            // Values with no "tier" give no tier, so a plan made from them keeps the target's own
            // material.
            return values.Has("tier") ? KwBiomeTiers.Of(values["tier"]) : null;
        }

        // The material field the window carries when what the line is made of
        // depends on where it stands: one whose choice is the tier itself
        protected static KwField Material(KwPart part, KwPartValues values)
        {
            // Expects the values to hold a "tier"; Tier above is the guarded way to read it.
            return KwBiomeField.Field(part, KwBiomeTiers.Of(values["tier"]));
        }

        // The tier the picked label is the value of
        protected static void Material(KwPartValues values, KwFormValues form)
        {
            values["tier"] = KwBiomeField.Shown(form).Id;
        }

        public virtual void Open(KwEditSession session)
        {
            var clicked = session.Clicked;
            // Only a kind that holds refused values gets an accept check; without one the form
            // takes whatever is picked.
            Func<KwFormValues, bool> accepts = HoldsRefused ? (form) => session.Accepts(Values(form, session.Now ?? clicked.Values)) : null;
            KwForm.Open(session.Title, Fields(clicked.Values, clicked.Saved), (form) =>
            {
                // Each change is read over the last values asked for, or the clicked part's own
                // values before any change has been made.
                session.Changed(Values(form, session.Now ?? clicked.Values));
            }, (form) => session.Done(form != null ? Values(form, session.Now ?? clicked.Values) : null), true, accepts);
        }

        // The step a value is set in: the given step where the value falls on
        // it, a hundredth where it does not
        protected static float Step(float value, float step)
        {
            // With a step of 0.5, 2.5 gives 2.5 / 0.5 = 5, a whole number, so the step is 0.5; 2.3
            // gives 4.6, off by 0.4, so the step drops to 0.01.
            return Mathf.Abs(value / step - Mathf.Round(value / step)) < 0.001f ? step : 0.01f;
        }

        protected static bool Within(float value, float least, float most, string reason, out string why)
        {
            // A hundredth of slack either side, so a value shown rounded to the step still falls
            // inside the range.
            var ok = value >= least - 0.01f && value <= most + 0.01f;
            // The reason is a format string taking the value, the least and the most, in that
            // order.
            why = ok ? "" : string.Format(reason, KwBpPartText.Num(value), KwBpPartText.Num(least), KwBpPartText.Num(most));
            return ok;
        }
    }

    // What can have a built part's line changed by picking on it
    public static class KwEditKinds
    {
        public static readonly IReadOnlyList<KwEditKind> All = new KwEditKind[]
        {
            new KwKeelEdit(),
            new KwRibEdit(),
            new KwPlankingEdit(),
            new KwDeckEdit(),
            new KwLadderEdit(),
            new KwMastEdit(),
            new KwBowspritEdit(),
            new KwCabinEdit(),
            new KwRailEdit(),
            new KwCapEdit(),
        };

        public static KwEditKind For(string tool)
        {
            // The first kind with the tool wins, so two kinds sharing a tool would leave the later
            // one unreachable.
            foreach (var kind in All)
                if (kind.Tool == tool)
                    return kind;
            return null;
        }
    }
}
