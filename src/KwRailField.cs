using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

/// The rail rows of a form: how far apart the posts stand and which sides are railed, with the
/// last choice kept for the next rail.
public static class KwRailField
{
    private static readonly string[] OffOn = { "Off", "On" };

    public static float LastSpacing { get; private set; } = KwRailText.Usual;

    /// The roof sides' letters last railed; all of them at first.
    public static string LastSides { get; private set; } = new string(KwRoofRail.Letters);

    public static KwField Spacing(float spacing) =>
        KwField.Number("posts", "Post spacing", spacing, KwRailText.Least, KwRailText.Most, 0.1f, "m");

    /// The hull's sides: both, port or starboard.
    public static KwField SidesRow(int index) => KwField.Choice("sides", "Sides", KwRailBow.Labels, index);

    /// A roof's four sides, each on or off.
    public static List<KwField> SideRows(string on) => KwRoofRail.Sides.Select(side =>
        KwField.Choice(side, char.ToUpper(side[0]) + side.Substring(1), OffOn, on.IndexOf(side[0]) >= 0 ? 1 : 0)).ToList();

    public static string Sides(KwFormValues form) =>
        new string(KwRoofRail.Sides.Where(side => form.ChoiceIndex(side) == 1).Select(side => side[0]).ToArray());

    public static void Keep(KwFormValues form)
    {
        LastSpacing = form.Number("posts");
        LastSides = Sides(form);
    }

    /// The rows a span tool's form adds: the rail tool's spacing and sides.
    public static List<KwField> Fields(string tool) =>
        tool == "rail" ? new List<KwField> { Spacing(LastSpacing), SidesRow(0) } : new List<KwField>();

    /// The form's spacing and sides written into each planned rail.
    public static void Apply(KwFormValues values, string tool, List<KwPlan> plans)
    {
        if (tool != "rail" || !values.Has("posts")) return;
        LastSpacing = values.Number("posts");
        string name = KwRailBow.Names[Mathf.Clamp(values.ChoiceIndex("sides"), 0, 2)];
        foreach (KwPlan plan in plans)
            plan.Span.Rail = KwRailText.Write(LastSpacing, KwRailBow.Letters(name, KwRailBow.Runs(plan.Position, plan.Direction)));
    }

    /// The plans with the last spacing, for a rail's preview before its form is open.
    public static List<KwPlan> Spaced(string tool, List<KwPlan> plans)
    {
        if (tool == "rail")
            foreach (KwPlan plan in plans)
                if (plan.Span.Rail.Length == 0) plan.Span.Rail = KwRailText.Write(LastSpacing, KwRailText.Both);
        return plans;
    }
}
