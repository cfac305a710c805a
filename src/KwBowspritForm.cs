using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The bowsprit's form, on its own copy of the spec: the form owns `Spec` while it
    /// is up.
    /// </summary>
    internal static class KwBowspritForm
    {
        private const string Title = "Bowsprit and jibs";
        private static readonly string[] JibLabels = { "None", "One jib", "Two jibs" };
        public static KwJibStay Stay { get; private set; }
        internal static System.Func<KwJibStay> StayElsewhere;
        internal static KwField Extra;
        /// <summary>
        /// The default for a first new bowsprit; Finish replaces it only on a confirmed Open.
        /// </summary>
        private static KwBowsprit last = new KwBowsprit(4f, 12f, 1, "rawhide");
        public static KwBowsprit Spec { get; private set; } = last;
        private static System.Func<KwBowsprit, string> edited;
        private static string title = "Bowsprit and jibs";

        /// <summary>
        /// Opens the form for a new bowsprit, starting from the last one confirmed; a
        /// confirmed spec becomes the new last one.
        /// </summary>
        public static void Open(KwSite site, System.Action<KwBowsprit?> done)
        {
            Start(site, last, Title, null, values => Finish(values, done, true));
        }

        /// <summary>Opens the form on an existing bowsprit's spec; <paramref name="changed"/>
        /// is told of every change and its answer shown in the form's note.</summary>
        public static void OpenOn(KwSite site, KwBowsprit spec, string heading,
            System.Func<KwBowsprit, string> changed, System.Action<KwBowsprit?> done)
        {
            Start(site, spec, heading, changed, values => Finish(values, done, false));
        }

        /// <summary>Takes the spec with its cloth as shown, finds the stay its jibs would
        /// set on, and opens the form.</summary>
        private static void Start(KwSite site, KwBowsprit from, string heading,
            System.Func<KwBowsprit, string> changed, System.Action<KwFormValues> end)
        {
            // The cloth is normalized to the form's shown value before the form reads it.
            Spec = from.With(from.Length, from.Rise, from.Jibs,
                KwClothField.Shown(from.Cloth));
            // A StayElsewhere hook, when set, is used in place of looking for a stay on a dock.
            Stay = StayElsewhere != null ? StayElsewhere.Invoke()
                : KwJibStay.OnDock(site.Point, site.Turn, out _);
            title = heading;
            edited = changed;
            KwForm.Open(title, Fields(), Changed, end, true, null);
        }

        /// <summary>The form's fields: length, rise, jibs, jib cloth, the pattern's
        /// fields, and any extra field.</summary>
        private static List<KwField> Fields()
        {
            List<KwField> fields = new List<KwField>
            {
                KwField.Number("length", "Length", Spec.Length,
                    KwBowsprit.MinLength, KwBowsprit.MaxLength, 0.25f, "m"),
                KwField.Number("rise", "Rise", Spec.Rise,
                    0f, KwBowsprit.MaxRise, 1f, "°"),
                KwField.Choice("jibs", "Jibs", JibLabels, Spec.Jibs),
                KwClothField.Field("cloth", "Jib cloth", Spec.Cloth),
            };
            fields.AddRange(KwPatternField.Fields(Spec.Pattern, "Jib pattern"));

            if (Extra != null) fields.Add(Extra);
            return fields;
        }

        private static void Changed(KwFormValues values)
        {
            KwSailPattern before = Spec.Pattern;
            KwSailPattern pattern = KwPatternField.Read(values, before);
            Spec = new KwBowsprit(values.Number("length"), values.Number("rise"),
                values.ChoiceIndex("jibs"), KwClothField.Read(values, "cloth"), pattern);

            // A new pattern kind brings its own fields, so the form is refilled.
            if (pattern.Kind != before.Kind) { KwForm.Refill(title, Fields()); return; }
            string note = edited != null ? edited.Invoke(Spec) : "";
            KwForm.Say((Note() + " " + KwPatternField.Note(pattern) + " " + note).Trim());
            KwBowspritTool.Preview();
        }

        private static string Note()
        {
            if (Spec.Jibs == 0) return "";
            if (Stay == null)
                return "No mast stands aft of the post on the bowsprit's line: its jibs set once one does.";

            List<KwJibCut> cut = KwJibPlan.Of(Spec, Stay);
            if (cut.Count == 0)
                return "The foremast is too near or too low for a jib: lengthen the bowsprit, or raise or move the mast.";

            // Fewer cuts than jibs asked for means only one fits, as MostJibs is 2.
            string roomed = cut.Count < Spec.Jibs ? " Room for one jib only." : "";
            // Foot.x is negated to read as a distance aft.
            return $"Jibs on a stay to the foremast {-Stay.Foot.x:0.#} m aft: "
                + $"{KwJibPlan.Area(Spec, Stay):0.#} m² of sail, set and furled with its sails.{roomed}";
        }

        private static void Finish(KwFormValues values, System.Action<KwBowsprit?> done, bool keep)
        {
            // Applies the final values once more, so Spec matches the form.
            if (values != null) Changed(values);
            // Cleared so a later Open isn't handed the previous session's callback.
            edited = null;
            if (values != null && keep) last = Spec;
            done(values != null ? Spec : (KwBowsprit?)null);
        }
    }
}
