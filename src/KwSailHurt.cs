using System.Text;

namespace Broadside;

/// <summary>Which of a sail's lashings, hoops and lacing are gone, and where its yard, boom and gaff have broken; a break of -1 means unbroken.</summary>
public sealed class KwSailHurt
{
    /// <summary>
    /// Shared by every caller; setting its properties would change every unhurt sail.
    /// </summary>
    public static readonly KwSailHurt Whole = new KwSailHurt();

    public bool[] Lashings { get; set; } = new bool[0];

    public bool[] Hoops { get; set; } = new bool[0];

    public bool[] Lacing { get; set; } = new bool[0];

    public float YardBreak { get; set; } = -1f;

    public int YardSide { get; set; } = 1;

    public float BoomBreak { get; set; } = -1f;

    public float GaffBreak { get; set; } = -1f;

    public float Droop { get; set; }

    /// <summary>
    /// Neither Droop nor Holed goes into Key, so changing only these does not change the key.
    /// </summary>
    public float Holed { get; set; }
    /// Whether any part of the sail is moved for this: a spar broken or any lashing, hoop or lacing gone.
    public bool Bent
    {
        get { return YardBreak >= 0f || BoomBreak >= 0f || GaffBreak >= 0f || Any(Lashings) || Any(Hoops) || Any(Lacing); }
    }

    private static bool Any(bool[] row) { return System.Array.IndexOf(row, true) >= 0; }

    /// A text key for these hurts, equal for hurts that look the same.
    public string Key
    {
        get
        {
            StringBuilder key = new StringBuilder();
            foreach (bool[] row in new[] { Lashings, Hoops, Lacing })
            {
                foreach (bool gone in row) key.Append(gone ? '1' : '0');
                key.Append('|');
            }
            // Breaks are written to two decimals, so breaks closer together than that share a key
            // and look the same.
            return key.Append(YardBreak.ToString("0.00")).Append(YardSide).Append(BoomBreak.ToString("0.00")).Append(GaffBreak.ToString("0.00")).ToString();
        }
    }
}
