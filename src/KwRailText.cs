using System;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
  /// <summary>How far apart a built railing's posts are, and which sides it is kept on -
  /// both, or one only, written into the railing's saved text.</summary>
  public static class KwRailText
  {
    /// <summary>The spacing's extremes - closer than 0.4 m is posts in a row, further than
    /// three is a rail left unsupported.</summary>
    public const float Least = 0.4f;
    /// <summary>
    /// Spacings above this are clamped down when written, and read back as 0 beyond a small
    /// tolerance.
    /// </summary>
    public const float Most = 3f;
    /// <summary>
    /// Never referred to in these files.
    /// </summary>
    public const float Usual = 1f;

    /// <summary>The rail on both sides.</summary>
    public const string Both = "lr";

    /// <summary>The portside half.</summary>
    public const string Left = "l";

    /// <summary>The starboard half.</summary>
    public const string Right = "r";

    /// <summary>
    /// Field names in the rail half, each field split off by '|'.
    /// </summary>
    private const string Tag = "posts=";
    private const string SidesTag = "sides=";


    /// <summary>Splits the rail half off a zdo's text, returning the rest - see
    /// <see cref="With(string,float,string)"/>.</summary>
    public static string Strip(string text, out string rail)
    {
      rail = "";
      string all = text ?? "";
      // The rail half starts at whichever of the two tags comes first, counting only each tag's
      // last occurrence, and runs to the end of the text.
      int reading = all.LastIndexOf("|" + Tag, StringComparison.Ordinal);
      int sides = all.LastIndexOf("|" + SidesTag, StringComparison.Ordinal);
      int cut = reading < 0 ? sides : sides < 0 ? reading : Mathf.Min(reading, sides);
      if (cut < 0) return all;
      rail = all.Substring(cut + 1);
      return all.Substring(0, cut);
    }

    /// <summary>The two halves of the text as one again.</summary>
    public static string Join(string text, string rail) => string.IsNullOrEmpty(rail) ? text : text + "|" + rail;

    /// <summary>
    /// Written with at most two decimals in invariant culture, so "0.45" reads back the same on any
    /// locale.
    /// </summary>
    public static string Write(float spacing) => Tag + Mathf.Clamp(spacing, Least, Most).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>What is written down for a railing: how close its posts stand - written
    /// only where a spacing was given - and on which sides it is kept, written only where
    /// the answer is not both.</summary>
    public static string Write(float spacing, string sides)
    {
      string reading = spacing > 0f ? Write(spacing) : "";
      string side = Normal(sides) == Both ? "" : SidesTag + Normal(sides);
      // Neither written gives an empty text, which Join then leaves off entirely.
      return reading.Length > 0 && side.Length > 0 ? reading + "|" + side : reading + side;
    }

    /// <summary>How close the posts stand - 0 meaning the builder's own default.</summary>
    public static float Spacing(string rail)
    {
      string value = Field(rail, Tag);
      // The 0.005 tolerance lets a rounded written value near either extreme read back; anything
      // outside is taken as no spacing.
      return value.Length > 0 && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float spacing)
        && spacing >= Least - 0.005f && spacing <= Most + 0.005f ? spacing : 0f;
    }

    /// <summary>Which sides the rail is kept on - <see cref="Both"/> where nothing says
    /// otherwise.</summary>
    public static string Sides(string rail)
    {
      string side = Field(rail, SidesTag);
      return side == Left || side == Right ? side : Both;
    }

    /// <summary>The sides in their plain form - both, or the one kept.</summary>
    public static string Normal(string sides)
    {
      bool left = (sides ?? "").IndexOf('l') >= 0, right = (sides ?? "").IndexOf('r') >= 0;
      // Any text holding both letters, or neither, is Both; null counts as neither.
      return left != right ? (left ? Left : Right) : Both;
    }

    /// <summary>Whether one candidate side (+1 portside, -1 starboard) is kept.</summary>
    public static bool Has(string sides, float side) => Normal(sides).IndexOf(side > 0f ? 'l' : 'r') >= 0;

    /// <summary>A side's share of the supply: a single-sided rail takes half.</summary>
    public static float Share(string rail) => Sides(rail) == Both ? 1f : 0.5f;

    /// <summary>The same text with its spacing swapped and the rest of it kept. The rail
    /// keeps the sides it was built with.</summary>
    public static string With(string saved, float spacing) => Join(Strip(saved, out string rail), Write(spacing, Sides(rail)));

    /// <summary>The same, the new sides too.</summary>
    public static string With(string saved, float spacing, string sides) => Join(Strip(saved, out _), Write(spacing, sides));

    /// <summary>
    /// The first field starting with the tag wins; later duplicates are ignored.
    /// </summary>
    private static string Field(string rail, string which)
    {
      foreach (string field in (rail ?? "").Split('|'))
        if (field.StartsWith(which, StringComparison.Ordinal)) return field.Substring(which.Length);
      return "";
    }
  }
}
