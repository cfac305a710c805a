using System.Collections.Generic;

namespace Broadside;

/// <summary>
/// How a pattern's rows read and are written, whichever button shapes it, so the
/// editor's one set of fields is not repeated in each of them.
/// </summary>
static class KwPatternField
{
    /// <summary>
    /// What the pattern row is called, whichever editor holds it.
    /// </summary>
    public const string Key = "pattern";

    /// <summary>
    /// The other fields, and which pattern they belong to: a pattern's own colour
    /// and how many stripes it has, and its picture as well.
    /// </summary>
    const string ColourKey = "patternColour", StripesKey = "patternStripes", EmblemKey = "patternEmblem";

    /// <summary>
    /// The pattern the rest were last shown for, whose values they carry.
    /// </summary>
    static int shown;

    /// <summary>
    /// The pictures last offered, by code and label, in the order they were listed.
    /// </summary>
    static List<(string Code, string Label)> emblems = new();

    /// <summary>
    /// The rows to ask about, leading with the pattern itself; which of the others
    /// apply is read off this choice by <see cref="Read"/>.
    /// </summary>
    public static List<KwField> Fields(KwSailPattern pattern, string label)
    {
        shown = pattern.Kind;
        // Read relies on shown to know which of the other rows were on screen.
        var fields = new List<KwField> { KwField.Choice(Key, label, KwSailPattern.Labels, pattern.Kind) };
        if (!pattern.IsPlain)
            fields.Add(KwField.Choice(ColourKey, "Pattern colour", KwSailDye.Labels, pattern.Colour));
        if (pattern.Striped)
            fields.Add(KwField.Number(StripesKey, "Stripes", pattern.Count, 1f, 6f, 1f));
        if (pattern.HasEmblem)
        {
            emblems = KwSailEmblems.Choices();

            // A picture removed since the sail was made keeps its place in the
            // list rather than silently becoming some other one.
            if (pattern.Art.Length > 0 && emblems.Exists(e => e.Code == pattern.Art) is false)
                emblems.Add((pattern.Art, "Missing picture"));
            // With no pictures loaded a single "None" is listed, and FindIndex then gives -1.
            var names = emblems.Count > 0 ? emblems.ConvertAll(e => e.Label).ToArray() : new[] { "None" };

            // The one whose code the sail carries.
            fields.Add(KwField.Choice(EmblemKey, "Emblem", names,
                emblems.FindIndex(e => e.Code == pattern.Art)));
        }

        return fields;
    }

    /// <summary>
    /// The pattern as the fields were left, keeping what a pattern that was
    /// chosen and taken away still carried.
    /// </summary>
    public static KwSailPattern Read(KwFormValues values, KwSailPattern was)
    {
        var kind = values.ChoiceIndex(Key);
        // Kind numbers are tied to KwSailPattern: 0 means plain, 1 and 2 are striped and 5 has an
        // emblem. Rows that were not shown keep the old values, so switching pattern away and back
        // keeps them.
        var colour = shown != 0 ? values.ChoiceIndex(ColourKey) : was.Colour;
        // The stripe count is truncated from the number field, which is held to 1 to 6.
        var count = shown is 1 or 2 ? (int)values.Number(StripesKey) : was.Count;
        var emblem = shown == 5 ? ChosenEmblem(values.ChoiceIndex(EmblemKey)) : was.Art;

        // An emblem chosen before any came to be listed carries the first there
        // is rather than none, which would otherwise fail to resolve on any ship.
        if (kind == 5 && emblem.Length == 0)
            emblem = ChosenEmblem(0);

        return new KwSailPattern(kind, colour, count, emblem);
    }

    /// <summary>
    /// The picture code at a place in the emblems list, never empty once any are
    /// loaded.
    /// </summary>
    static string ChosenEmblem(int index)
    {
        if (emblems.Count == 0)
            emblems = KwSailEmblems.Choices();
        // An index out of range, such as the -1 FindIndex gives for no match, falls back to the
        // first picture.
        return emblems.Count == 0 ? "" : emblems[index is >= 0 && index < emblems.Count ? index : 0].Code;
    }

    /// <summary>
    /// Where pictures of one's own are kept, shown where the pattern has a picture.
    /// </summary>
    public static string Note(KwSailPattern pattern)
        => pattern.HasEmblem
            ? "Pictures of your own: PNG files in BepInEx/config/Broadside.Sails. " +
              "Other players see them only with the same file."
            : "";
}
