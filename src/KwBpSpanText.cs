using System.Globalization;

namespace Broadside;

/// Rebuilding the saved text of hull spans and roof rails for a hull that is
/// lengthened, widened or scaled.
internal static class KwBpSpanText {
    /// <summary>
    /// The shortest a scaled span may be, and the shortest one end of a two ended keel may be, in
    /// metres.
    /// </summary>
    private const float Shortest = 0.2f;
    private const float ShortestEnd = 0.5f;

    /// The span's text with its length set to the one given and its openings
    /// stretched to match.
    public static string Lengthened(string saved, float length, out string error) {
        error = null;
        // Text that is not a span is kept as it was.
        if (!KwSpan.TryParse(saved, out KwSpan span)) return saved;
        return Long(length, out error)
            ? new KwSpan(span.Family, span.FrameA, span.FrameB, length, span.End,
                span.DeckA, span.DeckB, span.Seed) {
                Paint = span.Paint, Rail = span.Rail,
                Openings = KwOpeningSkin.Scaled(span.Openings, length / span.Length, 1f),
            }.ToString()
            : null;
    }

    /// The span's text with its frames widened by w; its length and its ends are
    /// what they were.
    public static string Widened(string saved, float w, out string error) {
        error = null;
        // Text that is not a span may be a roof rail, reshaped by w across.
        if (!KwSpan.TryParse(saved, out KwSpan span)) return Roof(saved, w, 1f);
        KwFrame? ahead = KwBpPartText.Frame(span.FrameA, w, 1f, out error);
        // The aft frame is only tried when the fore one worked, so error keeps the first reason.
        KwFrame? astern = ahead != null ? KwBpPartText.Frame(span.FrameB, w, 1f, out error) : null;
        return ahead == null || astern == null ? null : new KwSpan(span.Family, ahead.Value, astern.Value,
            span.Length, span.End, span.DeckA, span.DeckB, span.Seed) { Paint = span.Paint,
            Rail = span.Rail, Openings = span.Openings }.ToString();
    }

    /// The span's text with its frames, length, ends, decks and openings scaled
    /// by s.
    public static string Scaled(string saved, float s, out string error) {
        error = null;
        if (!KwSpan.TryParse(saved, out KwSpan span)) return Roof(saved, 1f, s);
        KwFrame? ahead = KwBpPartText.Frame(span.FrameA, s, s, out error);
        KwFrame? astern = ahead != null ? KwBpPartText.Frame(span.FrameB, s, s, out error) : null;
        string end = astern != null ? End(span, s, out error) : null;
        // Any failed frame, end or too short length gives null with its reason in error.
        return ahead == null || astern == null || end == null || !Long(span.Length * s,
            out error) ? null : new KwSpan(span.Family, ahead.Value, astern.Value,
            span.Length * s, end, span.DeckA * s, span.DeckB * s, span.Seed) { Paint = span.Paint, Rail = span.Rail,
            Openings = KwOpeningSkin.Scaled(span.Openings, s, s) }.ToString();
    }

    /// A roof rail's text reshaped by w across and s in size; any other text stays.
    private static string Roof(string saved, float w, float s) =>
        !KwRoofRail.TryParse(saved, out KwRoofRail rail) ? saved : rail.Reshaped(w, s).ToString();

    private static bool Long(float length, out string error) {
        error = length >= Shortest ? null :
            "a hull part would be only " + KwBpPartText.Num(length) + " m long";
        return error == null;
    }

    /// The span's end scaled by s: the stem rise and the post top scale, the rest
    /// stays as drawn.
    private static string End(KwSpan span, float s, out string error) {
        error = null;
        if (span.TwoEnded) return Ends(span.End, s, out error);
        if (!KwSpan.Ending(span.End, out string curve, out float rise, out float top,
            out float fore, out float aft, span.Length)) return span.End;
        if (curve == "transom") return KwSpan.TransomToken(rise * s);
        return curve == "q" || curve == "o"
            ? KwSpan.EndToken(curve, rise * s, Top(top, s), fore, aft) : span.End;
    }

    private static float Top(float top, float s) {
        float plain = KwKeel.PostTop(0f, 0f);
        // The post top scales as its distance above the plain top: plain 1, top 3, s 2 gives 5.
        return (top - plain) * s + plain;
    }

    /// Two ended keel drawings, each end with its length, stem rise and post top
    /// scaled by s.
    private static string Ends(string end, float s, out string error) {
        error = null;
        // Unreadable two ended text is kept as it was.
        if (!KwSpanKeels.TryRead(end, out KwSpanKeel fore, out KwSpanKeel aft)) return end;
        string near = One(fore, s, out error);
        string far = near != null ? One(aft, s, out error) : null;
        return near == null || far == null ? null : near + "/" + far;
    }

    private static string One(KwSpanKeel end, float s, out string error) {
        float length = end.Length * s;
        error = length >= ShortestEnd ? null :
            "a keel end would be only " + KwBpPartText.Num(length) + " m long";
        if (error != null) return null;
        // Lengths are written with the invariant culture so a comma locale cannot break the saved
        // text.
        string curtailed = "@" + length.ToString("0.###", CultureInfo.InvariantCulture);
        if (end.Curve == "transom")
            return "transom" + curtailed +
                KwSpan.TransomToken(end.Stem.Rise * s).Substring("transom".Length);
        string shaped = KwSpan.EndToken(end.Curve, end.Stem.Rise * s,
            Top(end.Stem.PostTop, s), end.Stem.PostDepth, 0f);
        return end.Curve + curtailed + shaped.Substring(end.Curve.Length);
    }
}
