using System.Collections.Generic;

namespace Broadside
{
    /// <summary>The author's way of saying how a sail is decorated. Which
    /// lines follow depends on the pattern, so they are only drawn for the
    /// kind that asked for them, and stay out of the way otherwise.</summary>
    internal static class KwPatternField
    {
        public const string Key = "pattern";
        private const string ColourKey = "patternColour";
        private const string StripesKey = "patternStripes";
        private const string EmblemKey = "patternEmblem";

        /// <summary>the kind each line was laid out for, so Read keeps the
        /// colour and stripes the author set even once another kind is picked</summary>
        private static int shown;

        /// <summary>
        /// Fields must run for the form that Read later reads. It records the kind it laid out in
        /// shown, and fills emblems for Emblem.
        /// </summary>
        public static List<KwField> Fields(KwSailPattern pattern, string label)
        {
            shown = pattern.Kind;
            var fields = new List<KwField> { KwField.Choice(Key, label, KwSailPattern.Labels, pattern.Kind) };
            if (!pattern.IsPlain)
                fields.Add(KwField.Choice(ColourKey, "Pattern colour", KwSailDye.Labels, pattern.Colour));
            if (pattern.Striped)
                fields.Add(KwField.Number(StripesKey, "Stripes", pattern.Count, 1f, 6f, 1f, ""));
            if (pattern.HasEmblem)
            {
                emblems = KwSailEmblems.Choices();
                // A saved picture that is no longer on offer is kept as an extra "Missing picture"
                // choice, so saving the form does not drop it.
                if (pattern.Art.Length > 0 && !emblems.Exists(e => e.Code == pattern.Art))
                    emblems.Add((pattern.Art, "Missing picture"));
                // With no choices the field shows "None", and FindIndex gives -1.
                string[] labels = emblems.Count > 0 ? emblems.ConvertAll(e => e.Label).ToArray() : new[] { "None" };
                fields.Add(KwField.Choice(EmblemKey, "Emblem", labels,
                    emblems.FindIndex(e => e.Code == pattern.Art)));
            }
            return fields;
        }

        public static KwSailPattern Read(KwFormValues values, KwSailPattern was)
        {
            int picked = values.ChoiceIndex(Key);
            // Each value comes from the form only if its field was laid out for the shown kind;
            // otherwise the earlier pattern's value is kept.
            int colour = shown == 0 ? was.Colour : values.ChoiceIndex(ColourKey);
            int stripes = shown == 1 || shown == 2
                ? (int)values.Number(StripesKey) : was.Count;
            string art = shown == 5 ? Emblem(values.ChoiceIndex(EmblemKey)) : was.Art;
            // Switching to kind 5 with no picture takes the first choice, or an empty code when
            // there are none.
            if (picked == 5 && art.Length == 0) art = Emblem(0);
            return new KwSailPattern(picked, colour, stripes, art);
        }

        private static string Emblem(int index)
        {
            if (emblems.Count == 0) emblems = KwSailEmblems.Choices();
            // An index out of range falls back to the first choice.
            return emblems.Count > 0 ? emblems[index >= 0 && index < emblems.Count ? index : 0].Code : "";
        }

        /// <summary>Where a picture of your own goes, when it is one that has
        /// to be copied into place.</summary>
        public static string Note(KwSailPattern pattern) =>
            pattern.HasEmblem ? "Pictures of your own: PNG files in BepInEx/config/Broadside.Sails." +
                " Other players see them only with the same file." : "";

        private static List<(string Code, string Label)> emblems = new List<(string, string)>();
    }
}
