namespace Broadside;

/// <summary>One storage crate the bundle carries: its prefab and bundle names,
/// its label, its slot grid and what building it costs.</summary>
public sealed class KwCrateDef
{
    /// <summary>
    /// Names derive from id: "oak" gives BS_crate_oak and bs_crate_oak.
    /// </summary>
    public KwCrateDef(string id, string label, int width, int height,
        params (string Item, int Amount)[] cost)
    {
        Prefab = "BS_crate_" + id;
        Bundle = "bs_crate_" + id;
        Label = label;
        Width = width;
        Height = height;
        Cost = cost;
    }

    public string Prefab { get; }
    public string Bundle { get; }
    public string Label { get; }
    public int Width { get; }
    public int Height { get; }
    public (string Item, int Amount)[] Cost { get; }
    /// <summary>
    /// Marked only changes the wording of Description.
    /// </summary>
    public bool Marked { get; set; }

    public string Description => "A " + (Marked ? "slatted" : "rope-lashed plank")
        + " crate with " + Width * Height + " slots, built on land or on a"
        + " launched ship's deck.";
}
