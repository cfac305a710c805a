using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Broadside;

// A mark of damage on a rig piece, written down against the piece it is on as
// `type,piece,part,a,b,c,d,seed`; what the four numbers mean depends on the type.
public readonly struct KwRigMark
{
    /// <summary>
    /// These letters must match the "nhcrx" that TryRead accepts.
    /// </summary>
    public const char Notch = 'n';
    public const char Hole = 'h';
    public const char Chip = 'c';
    public const char Chunk = 'r';
    public const char Fall = 'x';

    public KwRigMark(char type, int piece, int part, float a, float b, float c, float d, int seed)
    {
        Type = type; Piece = piece; Part = part; A = a; B = b; C = c; D = d; Seed = seed;
    }

    public char Type { get; }
    public int Piece { get; }
    public int Part { get; }
    public float A { get; }
    public float B { get; }
    public float C { get; }
    public float D { get; }
    public int Seed { get; }

    public bool On(char type, int piece, int part) { return Type == type && Piece == piece && Part == part; }

    public KwRigMark With(float a, float b, float c, float d) { return new KwRigMark(Type, Piece, Part, a, b, c, d, Seed); }

    public override string ToString()
    {
        // The invariant culture keeps '.' as the decimal mark, so a ',' never splits a number when
        // the line is read back.
        return string.Join(",",
            Type.ToString(), I(Piece), I(Part), F(A), F(B), F(C), F(D), I(Seed));
    }

    /// <summary>
    /// The value is rounded to three decimals, so 0.12345 is written as "0.123" and 2 as "2". A
    /// mark that is read back can differ slightly from the one that was written.
    /// </summary>
    static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    static string I(int v) { return v.ToString(CultureInfo.InvariantCulture); }
}

// The marks a rig carries, as one line of text, each mark separated by `;`, and the read and the write back
// into the list. Read without trusting it, and a mark that does not parse is left out.
public static class KwRigMarks
{
    public const string Key = "kw_rig_damage";

    public static readonly int Hash = Key.GetStableHashCode();

    // The most marks one rig's line carries when it is written.
    public const int Most = 160;

    public static List<KwRigMark> Read(string text)
    {
        List<KwRigMark> marks = new List<KwRigMark>();
        // Null or empty text gives an empty list, because the single empty field fails TryRead.
        foreach (string one in (text ?? "").Split(';'))
            if (TryRead(one, out KwRigMark mark)) marks.Add(mark);
        return marks;
    }

    public static string Write(List<KwRigMark> marks)
    {
        // The caller's list is trimmed in place.
        Trim(marks);
        StringBuilder line = new StringBuilder();
        foreach (KwRigMark mark in marks)
            line.Append(line.Length > 0 ? ";" : "").Append(mark);
        return line.ToString();
    }

    // Keep the line to `Most` marks when it is written. The fall marks are kept whole, so the rest are taken
    // off the front, and the marks are in the order they were made, so this takes off the oldest ones.
    static void Trim(List<KwRigMark> marks)
    {
        int at = 0;
        // For example, 162 marks with a fall first: the fall is skipped and the next two are
        // removed, leaving 160. If falls alone number more than `Most`, the loop stops at the end
        // of the list and the line stays longer.
        while (marks.Count > Most && at < marks.Count)
        {
            if (marks[at].Type == KwRigMark.Fall) at++;
            else marks.RemoveAt(at);
        }
    }

    static bool TryRead(string text, out KwRigMark mark)
    {
        mark = default;
        string[] f = text.Split(',');
        // A mark needs exactly eight fields and a type that is one known letter.
        if (f.Length != 8 || f[0].Length != 1 || "nhcrx".IndexOf(f[0][0]) < 0) return false;
        if (!Int(f[1], out int piece) || !Int(f[2], out int part) || !Int(f[7], out int seed)) return false;
        if (!Num(f[3], out float a) || !Num(f[4], out float b) || !Num(f[5], out float c) || !Num(f[6], out float d)) return false;
        mark = new KwRigMark(f[0][0], piece, part, a, b, c, d, seed);
        return true;
    }

    static bool Int(string text, out int value)
    {
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    static bool Num(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}

// The segments a rig's damage is measured with. One form every count shares: `Left(x)` is the area of a
// unit circle below a chord at height `x`, from 0 at -1 to pi at 1
// (<see href="https://en.wikipedia.org/wiki/Circular_segment">circular segment</see>).
public static class KwRigSection
{
    public const float Breaks = 0.5f;

    // The area of a unit circle below the chord at `x`.
    public static float Left(float x)
    {
        x = Mathf.Clamp(x, -1f, 1f);
        // Left(-1) = 0, Left(0) = pi/2 and Left(1) = pi.
        return Mathf.Acos(-x) + x * Mathf.Sqrt(1f - x * x);
    }

    // The share of a circle of radius `r` lying between the heights `d - b` and `d + b`.
    public static float Band(float d, float b, float r)
    {
        if (r <= 0f) return 0f;
        float a = (d - b) / r, c = (d + b) / r;
        // A band that misses the circle gives 0. With d = 0 and b = r it gives the whole circle,
        // (pi - 0) / pi = 1.
        return c <= -1f || a >= 1f ? 0f : (Left(c) - Left(a)) / Mathf.PI;
    }

    // The share of the circle above the chord at `c`.
    public static float Beyond(float c) { return 1f - Left(c) / Mathf.PI; }

    // The chord whose share above it is `f`, found by bisection.
    public static float Chord(float f)
    {
        float low = -1f, high = 1f, c = Mathf.Clamp01(f);
        // Beyond falls as `m` rises, so a share still too large moves the chord up. 24 halvings of
        // a width of 2 narrow it to about 1.2e-7. Chord(0.5) = 0.
        for (int i = 0; i < 24; i++)
        {
            float m = (low + high) * 0.5f;
            if (Beyond(m) > c) low = m; else high = m;
        }
        return (low + high) * 0.5f;
    }

    // The chord `c` raised towards the top as `off` moves away from the middle, reaching it at `half`:
    // `c + (1 - c)(1 - sqrt(1 - (off / half)^2))`. `ChordAt(c, 0, half) == c`.
    public static float ChordAt(float c, float off, float half)
    {
        // A `half` of zero or less puts the chord at the top, so nothing is cut. For example, c =
        // 0 and u = 0.5 give 1 - sqrt(0.75), about 0.134.
        float u = half > 0f ? Mathf.Abs(off) / half : 1f;
        return u >= 1f ? 1f : c + (1f - c) * (1f - Mathf.Sqrt(1f - u * u));
    }

    // The share a notch cuts out at `s` along its piece: `C` is its depth as a share, `A` its middle and
    // `D` its half-width.
    public static float Cut(in KwRigMark notch, float s)
    {
        // At the middle with C = 0.5 the cut is Beyond(0) = 0.5; at the edge, where |s - A| = D,
        // it is Beyond(1) = 0.
        return Beyond(ChordAt(Chord(notch.C), s - notch.A, notch.D));
    }

    // The share lost at `s`, all the notches that reach it added up, no more than the whole.
    public static float Lost(List<KwRigMark> notches, float s)
    {
        float lost = 0f;
        foreach (KwRigMark notch in notches)
            lost += Mathf.Abs(s - notch.A) < notch.D ? Cut(notch, s) : 0f;
        return Mathf.Min(1f, lost);
    }

    // The place, taken midway between each pair of notches, where the most is lost, and how much that is.
    public static System.ValueTuple<float, float> Worst(List<KwRigMark> notches)
    {
        float s = 0f, lost = 0f;
        // Because `j` starts at `i`, each notch's own middle is tried too. With no notches the
        // result is (0, 0).
        for (int i = 0; i < notches.Count; i++)
            for (int j = i; j < notches.Count; j++)
            {
                float mid = (notches[i].A + notches[j].A) * 0.5f, at = Lost(notches, mid);
                if (at > lost) { s = mid; lost = at; }
            }
        return (s, lost);
    }
}
