using UnityEngine;

namespace PlateColumn;

/// <summary>
/// How one of the two plates on the marker looks.
/// </summary>
internal sealed class SkinRecipe
{
    /// <summary>
    /// Name, Size, Radius, Border and the rings are stored as given, with no range check. Radius
    /// and ring widths are fractions of half a side, so a Radius of 0.5 on a 64 pixel plate sits 16
    /// pixels from the centre.
    /// </summary>
    public SkinRecipe(string name, int size, float radius, int border, Color32 fill, params SkinRing[] rings)
    {
        Name = name;
        Size = size;
        Radius = radius;
        Border = border;
        Fill = fill;
        // A caller passing an array of its own shares it with this recipe, so changing that array
        // later changes the trim.
        Rings = rings;
    }

    /// <summary>Written into the settings file; lower case, no spaces</summary>
    public string Name { get; }

    /// <summary>The texture's width and height, in pixels</summary>
    public int Size { get; }

    /// <summary>Where the cut-away corners sit, out of half a side</summary>
    public float Radius { get; }

    /// <summary>The depth of the bevel on the rim, in pixels</summary>
    public int Border { get; }

    /// <summary>The main colour</summary>
    public Color32 Fill { get; }

    /// <summary>The trim, drawn over the edge in the order given</summary>
    public SkinRing[] Rings { get; }
}

/// <summary>
/// One band of trim, where it starts on the way in and how strong it is.
/// </summary>
internal readonly struct SkinRing
{
    public SkinRing(float width, Color32 colour)
    {
        // Width 0 is the very edge and 1 is the centre, measured the same way as the recipe's
        // Radius.
        Width = width;
        Colour = colour;
    }

    /// <summary>How far in from the very edge the band stops, out of half a side</summary>
    public float Width { get; }

    /// <summary>Alpha is how much of this colour is showing</summary>
    public Color32 Colour { get; }
}
