using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The cabin form's fields and its note. The fields carry the saved shape so a cabin reopens on
/// what it is; the height steps by 0.1 m and the insets by 0.05 m, unless a saved value lies off
/// those steps.
/// </summary>
public static class KwCabinForm
{
    /// <summary>The form's field keys.</summary>
    public const string Height = "height", Front = "front", Back = "back", Left = "left", Right = "right";

    /// <summary>The fields of the form, shaped by the saved cabin.</summary>
    public static List<KwField> Fields(KwCabinSizes s, float length, float wide, KwBiomeTier tier)
    {
        // The end insets leave at least 0.5 m of length and the side insets 0.3 m of width, never
        // below zero.
        var ends = Mathf.Max(0f, length - 0.5f);
        var sides = Mathf.Max(0f, wide - 0.3f);
        return new List<KwField>
        {
            KwField.Number(Height, "Height over the deck", Mathf.Clamp(s.Height, 1f, 3.5f),
                1f, 3.5f, Step(s.Height, 0.1f), "m"),
            KwField.Number(Front, "Front inset", Mathf.Min(s.Front, ends), 0f, ends, Step(s.Front, 0.05f), "m"),
            KwField.Number(Back, "Back inset", Mathf.Min(s.Back, ends), 0f, ends, Step(s.Back, 0.05f), "m"),
            KwField.Number(Left, "Left inset", Mathf.Min(s.Left, sides), 0f, sides, Step(s.Left, 0.05f), "m"),
            KwField.Number(Right, "Right inset", Mathf.Min(s.Right, sides), 0f, sides, Step(s.Right, 0.05f), "m"),
            KwBiomeField.Field(KwPart.Hull, tier),
        };
    }

    // The step a field moves by: the given one where the value sits on it, else a centimetre, so a
    // saved value off the step is kept as it is.
    private static float Step(float value, float step) =>
        Mathf.Abs(value / step - Mathf.Round(value / step)) < 0.001f ? step : 0.01f;

    /// <summary>The sizes the fields say.</summary>
    public static KwCabinSizes Read(KwFormValues values) =>
        new(values.Number(Height), values.Number(Back), values.Number(Front), values.Number(Left), values.Number(Right));

    /// <summary>The widest inside width of the stations, one metre over the floor.</summary>
    public static float Wide(List<Station> stations, float floor)
    {
        // With no stations the width stays 0, which leaves no room for side insets.
        var width = 0f;
        foreach (var station in stations)
        {
            // Each station's outline is taken 1 m over the floor, and its inside half-width is
            // doubled.
            var half = KwCabinOutline.Extend(station, floor + 1f).Half;
            width = Mathf.Max(width, 2f * KwShapes.InsideWidth(half, floor));
        }
        return width;
    }

    /// <summary>What the hull reports when the buildable kit can hold the cabin.</summary>
    public static string Note(KwCabinSpec spec, string front, int rails)
    {
        // A cabin with fitted words reports only those words and the front.
        if (spec.Fitted.Count > 0) return string.Join(" ", spec.Fitted) + " " + front + ".";
        var held = new List<string> { front };
        var raised = KwCabinOutline.Raise(spec);
        if (raised > 0.05f) held.Add($"the hull's sides are raised up to {raised:0.0} m with planking");
        if (rails > 0) held.Add("the railing along it goes from " +
            (spec.Left.AtHull != spec.Right.AtHull ? "the side at the hull (the walkway keeps its own)" : "both sides") +
            $", {rails} part{(rails == 1 ? "" : "s")} changed");
        held.Add("its walls are solid: cut doorways with the Doorway tool");
        var note = string.Join("; ", held);
        // The list always holds the walls sentence, so there is a first letter to raise.
        return char.ToUpperInvariant(note[0]) + note[1..];
    }
}
