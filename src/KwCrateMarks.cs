using UnityEngine;

namespace Broadside;

// Weaves a seeded, shifted and mirrored view of the shared pattern into a
// crate's clean albedo where its mask allows, in integer math on Color32s.
public static class KwCrateMarks
{
    public const int Tile = 1024;
    public const int SeedMask = (1 << 25) - 1;
    private const int Unchanged = 200; // a pattern texel of this value leaves the wood as it is
    private const int Full = 51000;    // the multiplier before shading
    private const int Scale = 3264000; // Full * 64: a shade of 64 keeps the color
    private const int Half = 1632000;  // Scale / 2, for rounding

    public static Color32[] Albedo(Color32[] clean, byte[] mask, byte[] pattern,
        int width, int seed)
    {
        var coat = new Color32[clean.Length];
        // Seed bits: 0–9 shift columns, 10–19 shift rows, 20–21 mirror, 22–24 shade. That is 25
        // bits, matching SeedMask.
        int shift = seed & 1023, drift = (seed >> 10) & 1023;
        int spin = (seed >> 20) & 3, shade = 60 + ((seed >> 22) & 7); // 60 to 67
        int rows = clean.Length / width;
        for (int i = 0; i < rows; i++)
        {
            // Mirroring negates before wrapping, so -1 lands on 1023.
            int t = Wrap(((spin & 2) != 0 ? -i : i) + drift) * Tile;
            for (int j = 0; j < width; j++)
            {
                int index = i * width + j;
                int s = pattern[t + Wrap(((spin & 1) != 0 ? -j : j) + shift)];
                // With s = 200, or mask 0, mul is 51000 * shade, so shade 64 keeps the color. With
                // s = 0 and mask 255 it is 0, which is black. With s = 255 and mask 255 it is
                // 65025 * shade, about 1.27× brighter.
                int mul = (Full + (s - Unchanged) * mask[index]) * shade;
                Color32 c = clean[index];
                coat[index] = new Color32(Channel(c.r, mul), Channel(c.g, mul), Channel(c.b, mul), c.a);
            }
        }
        return coat;
    }

    private static int Wrap(int value) => ((value % Tile) + Tile) % Tile;

    private static byte Channel(byte value, int factor)
    {
        // The largest product, 255 * 65025 * 67, stays under int.MaxValue. The Min caps brightened
        // channels at 255.
        return (byte)Mathf.Min(255, (value * factor + Half) / Scale);
    }
}
