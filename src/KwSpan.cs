/*
 * Holds one placed hull span's settings and converts them to and from pipe-separated text:
 * Family|FrameA|FrameB|Length|End, optionally followed by both deck heights and then a seed, all
 * wrapped in the openings, paint and rail texts. The End token chooses the span's end shape. It is
 * either a two-ended keel form read by KwSpanKeels or a curve token that Ending parses. Stations,
 * Level, EndFrom, RibEnded and the flat flags all derive from that token. Def turns the span into
 * a planking, railing or deck definition, and Deck supplies a clamped or default deck height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside;

/// <summary>What a placed part remembers: its family, the frames at its ends, its length, the
/// finish of its ends, optional deck heights and a seed.</summary>
public sealed class KwSpan
{
    /// <summary>The ends' finish: a transom, written as transom:rise.</summary>
    public const string Transom = "transom";

    /// <summary>
    /// Default rise per unit of length for a curved end whose token gives none, and the lowest
    /// height a clicked deck is clamped to.
    /// </summary>
    private const float BareRise = 0.15f;

    public string Paint { get; internal set; } = "";
    public string Rail { get; internal set; } = "";
    public string Openings { get; internal set; } = "";

    public KwSpan(string family, KwFrame frameA, KwFrame frameB, float length, string end,
        float deckA = float.NaN, float deckB = float.NaN, int seed = 0)
    {
        Family = family; FrameA = frameA; FrameB = frameB; Length = length; End = end;
        DeckA = deckA; DeckB = deckB; Seed = seed;
    }

    public string Family { get; }
    public KwFrame FrameA { get; }
    public KwFrame FrameB { get; }
    public float Length { get; }

    public string End { get; }

    /// <summary>The deck heights at the two ends, NaN where none was set.</summary>
    public float DeckA { get; }
    public float DeckB { get; }

    public int Seed { get; }

    /// <summary>
    /// True for keel-form end tokens, which skip the curve-token reading everywhere below.
    /// </summary>
    public bool TwoEnded { get { return KwSpanKeels.Is(End); } }

    public KwSeat Seat { get; internal set; }

    /// <summary>
    /// Openings are wrapped first, then paint, then rail outermost; TryParse strips them in the
    /// reverse order.
    /// </summary>
    public override string ToString() => KwRailText.Join(KwPaint.Join(KwOpeningText.Join(Plain(), Openings), Paint), Rail);

    private string Plain()
    {
        string plain = string.Join("|", Family, FrameA, FrameB, F(Length), End);
        // With a seed, both deck fields are always written so that the seed sits in the eighth
        // field.
        if (Seed != 0) return plain + "|" + F(DeckA) + "|" + F(DeckB) + "|" + Seed.ToString(CultureInfo.InvariantCulture);
        // Without a seed, the deck pair is written only when DeckA is set, so a plain span gives
        // five fields.
        return float.IsNaN(DeckA) ? plain : plain + "|" + F(DeckA) + "|" + F(DeckB);
    }

    /// <summary>The text with a fresh random seed where it carries none.</summary>
    public static string Seeded(string text)
    {
        if (!TryParse(text, out KwSpan span) || span.Seed != 0) return text;
        // Range starts at 1 because 0 means no seed. Paint, Rail and Openings are carried over
        // into the new text.
        return new KwSpan(span.Family, span.FrameA, span.FrameB, span.Length, span.End,
            span.DeckA, span.DeckB, UnityEngine.Random.Range(1, int.MaxValue))
        { Paint = span.Paint, Rail = span.Rail, Openings = span.Openings }.ToString();
    }

    /// <summary>
    /// Up to three decimals in invariant culture; for example, 1/3 is written as 0.333 and 2.5 as
    /// 2.5.
    /// </summary>
    private static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    public static bool TryParse(string text, out KwSpan span)
    {
        span = null;
        string[] fields = KwOpeningText.Strip(KwPaint.Strip(KwRailText.Strip(text ?? "", out string rail), out string paint), out string apertures).Split('|');
        // Five fields are a plain span, seven add both deck heights, and eight add the seed; any
        // other count fails.
        if (fields.Length is not (5 or 7 or 8)
            || !KwFrame.TryParse(fields[1], out KwFrame frameA) || !KwFrame.TryParse(fields[2], out KwFrame frameB)
            || !Num(fields[3], out float length) || !Reads(fields[4]))
            return false;
        const float Break = 0.1f;
        float deckA = float.NaN;
        float deckB = float.NaN;
        int seed = 0;
        if (fields.Length >= 7 && (!Num(fields[5], out deckA) || !Num(fields[6], out deckB)))
            return false;
        if (fields.Length == 8 && !int.TryParse(fields[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out seed))
            return false;
        span = new KwSpan(fields[0], frameA, frameB, length, fields[4], deckA, deckB, seed)
        { Paint = paint, Rail = rail, Openings = apertures };
        // Last checks: the family must be listed in KwRibs.Families and the length must exceed
        // 0.1.
        return Array.IndexOf(KwRibs.Families, span.Family) >= 0 && length > Break;
    }

    /// <remarks>curve:rise:postTop[:postDepth[:from]]; postDepth is left out where it is the default.</remarks>
    public static string EndToken(string curve, float rise, float postTop, float postDepth, float from = 0f)
    {
        // With a from value, all five parts are written. Otherwise postDepth is written only where
        // it differs from the 0.3 default by at least 0.005, so ("q", 0.4, 1.2, 0.3) gives
        // "q:0.4:1.2".
        if (from > 0.001f)
            return string.Join(":", curve, F(rise), F(postTop), F(postDepth), F(from));
        string head = string.Join(":", curve, F(rise), F(postTop));
        return Mathf.Abs(postDepth - 0.3f) >= 0.005f ? head + ":" + F(postDepth) : head;
    }

    public static string TransomToken(float rise) { return Transom + ":" + F(rise); }

    /// <summary>Every transom a span's end can carry: the plain name and its risen token.</summary>
    public static bool IsTransom(string end) { return end == Transom || end.StartsWith(Transom + ":", StringComparison.Ordinal); }

    public bool RibEnded
    {
        // Curved "q" and "o" ends, transoms and keel forms do not count as rib-ended; any other
        // readable single end does.
        get { return !TwoEnded && Ending(out string curve, out _, out _, out _, out _) && curve != "q" && curve != "o" && curve != Transom; }
    }

    public float EndFrom
    {
        get
        {
            if (TwoEnded || !Ending(out _, out _, out _, out _, out float from)) return 0f;
            return from;
        }
    }

    public float Level()
    {
        if (Seat != null) return Seat.Level;
        // Without a seat, only a curved end with a positive from lowers the span; keel forms,
        // transoms, unreadable ends and from = 0 give 0.
        if (TwoEnded || !Ending(out string curve, out float rise, out _, out _, out float from) || from <= 0f || IsTransom(End))
            return 0f;
        // The level is negative: the rise scaled by the keel curve at from, oval for "o" and
        // quarter for every other curve.
        return -rise * KwKeel.Curve(curve == "o" ? KwKeelCurve.Oval : KwKeelCurve.Quarter, from);
    }

    private static bool Reads(string token)
    {
        // Curve tokens are checked with length 0, so only their syntax matters here.
        if (!KwSpanKeels.Is(token)) return Ending(token, out _, out _, out _, out _, out _, 0f);
        return KwSpanKeels.TryRead(token, out KwSpanKeel _, out KwSpanKeel _);
    }

    private bool Ending(out string curve, out float rise, out float postTop, out float postDepth, out float from)
        => Ending(End, out curve, out rise, out postTop, out postDepth, out from, Length);

    internal static bool Ending(string token, out string curve, out float rise, out float postTop, out float postDepth, out float from, float length = 0f)
    {
        string[] ending = token.Split(':');
        curve = ending[0];
        // Defaults come first: a transom rises 0.5 and other curves rise 0.15 per unit of length,
        // with the post top derived from that default rise.
        rise = curve == Transom ? 0.5f : BareRise * length;
        postTop = KwKeel.PostTop(rise, 3f);
        postDepth = 0.3f;
        from = 0f;
        if (ending.Length == 1) return true;
        if (curve == Transom)
            return ending.Length == 2 && Num(ending[1], out rise) && rise >= 0f;
        if (ending.Length >= 3 && ending.Length <= 5 && Num(ending[1], out rise) && Num(ending[2], out postTop)
            && (ending.Length == 3 || Num(ending[3], out postDepth)))
            return ending.Length < 5 || Num(ending[4], out from) && from >= 0f && from < 0.95f;
        return false;
    }

    private static bool Num(string text, out float value)
        => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    public List<Station> Stations()
    {
        return Stations(true);
    }

    private List<Station> Stations(bool bends)
    {
        if (TwoEnded) return KwSpanKeels.Stations(Family, FrameA, Length, End);
        string curve;
        float rise, postTop, postDepth, from;
        Ending(out curve, out rise, out postTop, out postDepth, out from);
        // Shape builders get the seat's level negated.
        float buried = Seat != null ? -Seat.Level : 0f;
        KwStemEnd stem = new KwStemEnd(rise, postTop, postDepth, from, buried);
        // Curve ends build a stem or a mirrored transom. A non-plain seat builds its own stations.
        // Otherwise identical frames give a straight run and differing frames a 6-step taper.
        List<Station> stations = curve switch
        {
            "q" => KwShapes.Stem(Family, FrameA, Length, true, stem, 12),
            "o" => KwShapes.OvalStem(Family, FrameA, Length, true, stem),
            Transom => Mirror(KwShapes.Transom(Family, FrameA, Length, rise, buried)),
            _ when Seat != null && !Seat.Plain => Seat.Between(Family, FrameA, FrameB, Length, bends),
            _ => FrameA.Same(FrameB) ? KwShapes.Run(Family, FrameA, Length) : KwShapes.Taper(Family, FrameA, FrameB, Length, 6)
        };
        return stations;
    }

    /// <summary>Stations mirrored along the span's length and sorted back into order.</summary>
    private List<Station> Mirror(List<Station> stations)
    {
        // Reflects each X about the span's length; for example, on a 4-long span, X 1 becomes 3.
        List<Station> mirrored = stations.ConvertAll(s => new Station(Length - s.X, s.Half));
        // Re-sorted so X rises again; callers take the first and last station as the span's ends.
        mirrored.Sort((p, q) => p.X.CompareTo(q.X));
        return mirrored;
    }

    public KwDef Def(string tool)
    {
        // Bends from a seat are used for every tool except the rail.
        List<Station> stations = Stations(tool != "rail");
        KwDef run = new KwDef("KW_gen", "Planking", "run")
        {
            Stations = stations,
            FlatFore = IsTransom(End) || KwSpanKeels.Flat(End, true),
            FlatAft = KwSpanKeels.Flat(End, false),
            Level = Level(),
            RibStart = !TwoEnded,
            RibEnd = RibEnded
        };
        float level = Seat?.Level ?? 0f;
        // A deck gets its own definition, with heights from the clicked values or the frame
        // defaults, both raised by the seat level.
        if (tool == "deck")
            return new KwDef("KW_gen", "Deck", "deck")
            {
                Stations = stations,
                DeckZ = Deck(DeckA, FrameA, level),
                DeckZEnd = Deck(DeckB, FrameB, level),
                Seed = Seed
            };
        // Any other non-rail tool gets the planking with its openings cut out.
        if (tool != "rail") return KwOpeningSkin.Cut(run, Openings);
        KwDef rail = KwRailing.Railing(run, KwRailText.Spacing(Rail), KwRailText.Sides(Rail));
        rail.Pivot = Vector2.zero;
        return rail;
    }

    internal static float Deck(float clicked, KwFrame frame)
    {
        return Deck(clicked, frame, 0f);
    }

    internal static float Deck(float clicked, KwFrame frame, float level)
    {
        // A clicked height is clamped to [0.15, frame height + level - 0.1]; for example, 3 on a
        // 2-high frame with no seat gives 1.9.
        if (!float.IsNaN(clicked)) return Mathf.Clamp(clicked, BareRise, frame.Height + level - 0.1f);
        // With no click, frames at least 1.6 high use the main deck level and lower ones use 35%
        // of their height; for example, a 1.0-high frame gives 0.35.
        return (frame.Height >= 1.6f ? KwJoints.MainDeckZ(frame) : 0.35f * frame.Height) + level;
    }
}
