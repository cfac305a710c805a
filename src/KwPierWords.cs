namespace Broadside;

/// <summary>
/// The dock tool's words in the game: its name, its help lines and its messages.
/// </summary>
public static class KwPierWords
{
    /// <summary>The tool as the hotbar names it.</summary>
    public const string Name = "Dock tool";

    /// <summary>The build help: what the first click wants.</summary>
    public const string AimStart = "Aim at the shore, or at a dock's end or side, to start a dock";

    /// <summary>And of the second: where to end.</summary>
    public const string AimEnd = "Aim at the water or the ground where the dock should end";

    /// <summary>What the tool is and how to use it.</summary>
    public static readonly string Description =
        "Build a dock: click the shore (or a dock's end or side to carry it on), then the water where it ends. " +
        $"Wheel: wood, core wood or fine wood. Alt + wheel: width, {1.5f:0.0} to {6f:0} m. " +
        "Costs its material by its size, at a workbench; all of it comes back when it is removed.";

    /// <summary>One dock's size, for every line that names it.</summary>
    public static string Size(KwPierPlan plan)
    {
        // A 12.5 m plan in 3 sections crossing one dock reads "12.5 m long in 3 sections, across a
        // dock".
        string size = $"{plan.Length:0.#} m long";
        if (plan.Sections.Count > 1) size += $" in {plan.Sections.Count} sections";
        if (plan.Crosses > 0) size += plan.Crosses == 1 ? ", across a dock" : $", across {plan.Crosses} docks";
        // When Cut is set, the 40 m figure is added to the size.
        return plan.Cut ? size + $" (the longest, {40f:0} m)" : size;
    }

    /// <summary>The announcement when a dock goes up.</summary>
    public static string Built(KwPierPlan plan, int made) =>
        $"{plan.Kind.Label} dock built, {plan.Length:0.#} m long: {plan.Cost} {Item(plan.Kind)}" +
        (made < plan.Sections.Count ? $" ({made} of {plan.Sections.Count} sections; the log says why)" : "");

    /// <summary>Live, beside the tool's name: its settings, and what it would make now once a first point
    /// is placed, or the note otherwise.</summary>
    public static string Live(KwPierPlan plan, string note, bool waiting) =>
        $"{KwPierTool.Kind.Label} dock, {KwPierTool.Width:0.0} m wide " +
        $"(wheel: material, Alt + wheel: width {1.5f:0.0} to {6f:0} m)" +
        (waiting && plan is not null ? $"\n{plan.Why ?? $"{Size(plan)}: {plan.Cost} {Item(plan.Kind)}. Click to build it; right click or Esc cancels."}"
                                     : $"\n{note}");

    /// <summary>
    /// What a dock costs, by the name the game prints its material with; the kind's label where that is
    /// missing.
    /// </summary>
    public static string Item(KwPierKind kind)
    {
        // Either ObjectDB not being ready or the prefab lacking an ItemDrop gives null, and then
        // the kind's label is used.
        ItemDrop item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kind.Item)?.GetComponent<ItemDrop>() : null;
        return item != null && Localization.instance is not null
            ? Localization.instance.Localize(item.m_itemData.m_shared.m_name)
            : kind.Label;
    }
}
