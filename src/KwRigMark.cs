using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Broadside;

/// <summary>
/// The per-point record that all of the rig's damage is computed from. Type, piece and part
/// say where it is; A to D are type-specific numbers, and Seed keeps a cut's shape.
/// </summary>
public readonly struct KwRigMark(char type, int piece, int part, float a, float b, float c, float d, int seed)
{
	public const char Notch = 'n';
	public const char Hole = 'h';
	public const char Chip = 'c';
	public const char Chunk = 'r';
	public const char Fall = 'x';

	public char Type { get; } = type;
	public int Piece { get; } = piece;
	public int Part { get; } = part;
	/// <summary>Position along the piece's own length, in its own meters.</summary>
	public float A { get; } = a;
	public float B { get; } = b;
	public float C { get; } = c;
	public float D { get; } = d;
	public int Seed { get; } = seed;

	public bool On(char type, int piece, int part) => Type == type && Piece == piece && Part == part;

	/// <summary>The same mark on the same spot under new numbers.</summary>
	public KwRigMark With(float a, float b, float c, float d) => new(Type, Piece, Part, a, b, c, d, Seed);

	/// <summary>
	/// Invariant culture and comma/semicolon separators keep the stored text readable on every
	/// locale; floats keep three decimals.
	/// </summary>
	public override string ToString()
		=> string.Join(",", Type, I(Piece), I(Part), F(A), F(B), F(C), F(D), I(Seed));
	private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
	private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Store-level limit and (de)serialization of the rig damage marks: ';' separates marks,
/// ',' their fields. Past Most marks the oldest ones are dropped, falls excepted.
/// </summary>
public static class KwRigMarks
{
	public const string Key = "kw_rig_damage";
	public static readonly int Hash = Key.GetStableHashCode();
	/// <summary>
	/// Marks beyond this count are trimmed on every write.
	/// </summary>
	public const int Most = 160;

	public static List<KwRigMark> Read(string text)
	{
		var list = new List<KwRigMark>();
		foreach (var part in (text ?? "").Split(';'))
			if (TryRead(part, out var mark)) list.Add(mark);
		return list;
	}

	public static string Write(List<KwRigMark> marks)
	{
		// Trim changes the caller's list in place.
		Trim(marks);
		var b = new StringBuilder();
		foreach (var mark in marks)
			b.Append(b.Length > 0 ? ";" : "").Append(mark);
		return b.ToString();
	}

	// Falls are the mark's state, not its paint: a lost one is a mast that stands again.
	// Everything else is what drops.
	private static void Trim(List<KwRigMark> marks)
	{
		var falls = 0;
		// Stops once every remaining mark is a fall, so the store can still hold more than Most
		// marks when they are all falls.
		while (marks.Count > Most && falls < marks.Count)
			if (marks[falls].Type == KwRigMark.Fall) falls++;
			else marks.RemoveAt(falls);
	}

	private static bool TryRead(string text, out KwRigMark mark)
	{
		mark = default;
		var p = text.Split(',');
		// Malformed records are dropped without a trace instead of failing the whole read.
		if (p.Length != 8 || p[0].Length != 1 || "nhcrx".IndexOf(p[0][0]) < 0) return false;
		if (!Int(p[1], out var piece) || !Int(p[2], out var part) || !Int(p[7], out var seed)) return false;
		if (!Num(p[3], out var a) || !Num(p[4], out var b) || !Num(p[5], out var c) || !Num(p[6], out var d)) return false;
		mark = new KwRigMark(p[0][0], piece, part, a, b, c, d, seed);
		return true;
	}

	private static bool Int(string text, out int value) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
	private static bool Num(string text, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
