/*
 * Works out which generated tool a blueprint piece is and rewrites its saved text when a reshape
 * lengthens, widens or scales it. Each resize method picks a path by tool: span tools go to
 * KwBpSpanText, house tools to KwBpHouseText, and keel, rib, sail, bowsprit, ladder and cap sizes
 * are checked here against fixed metre ranges through Within. A size out of range gives null with
 * a readable error, while a tool with no rule, or text that does not parse, comes back unchanged.
 * Unreadable then compares the reshaped blueprint with the saved one and refuses it if any new
 * text no longer parses for its tool.
 */
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>What a part piece means: which span tool it is, whether it is one at all, and its
/// text resized.</summary>
internal static class KwBpPartText
{
    public static readonly int SpanHash = StringExtensionMethods.GetStableHashCode("kw_span");
    private static readonly int LayHash = StringExtensionMethods.GetStableHashCode("kw_rudder_lay");

    /// <summary>
    /// Any prefab without the KW_gen_ prefix gives an empty string, and Unreadable relies on that
    /// to skip pieces that are not generated.
    /// </summary>
    public static string Tool(KwBpPiece piece)
    {
        return piece.Prefab.StartsWith("KW_gen_", System.StringComparison.Ordinal)
            ? piece.Prefab.Substring("KW_gen_".Length) : "";
    }

    public static bool IsSpan(string tool)
    {
        return tool == "planking" || tool == "deck" || tool == "rail";
    }

    /// <summary>The piece moved, with its span text replaced when given one and its rudder lay
    /// dropped when asked.</summary>
    public static KwBpPiece Moved(KwBpPiece piece, Vector3 at, string text = null, bool dropLay = false)
    {
        List<KwBpValue> data = new List<KwBpValue>(piece.Data.Count);
        foreach (KwBpValue value in piece.Data)
        {
            // When asked, both the rudder lay and the rudder gear entries are dropped, so a moved
            // rudder loses both together.
            if (dropLay && (value.Hash == LayHash || value.Hash == KwRudderGear.Hash)) { continue; }
            // Only a string value under the span hash is swapped for the new text; every other
            // entry is kept in its original order.
            data.Add(text != null && value.Hash == SpanHash && value.Value is string
                ? new KwBpValue(SpanHash, text) : value);
        }
        return new KwBpPiece(piece.Prefab, at, piece.Rotation, data);
    }

    /// <summary>The piece's text with its length changed; null when that length is refused.</summary>
    public static string Lengthened(string tool, string saved, float length, out string error)
    {
        error = null;
        if (IsSpan(tool)) { return KwBpSpanText.Lengthened(saved, length, out error); }
        // Only a keel's length changes here; its rise, curve and post are carried over, and any
        // other tool keeps its text with no error.
        if (tool != "keel" || !KwKeelSpec.TryParse(saved, out KwKeelSpec spec)) { return saved; }
        return Keel(new KwKeelSpec(length, spec.Rise, spec.Curve, spec.Post, spec.PostAbove, spec.Body), out error);
    }

    /// <summary>The piece's text with its width changed; null when that width is refused.</summary>
    public static string Widened(string tool, string saved, float w, out string error)
    {
        error = null;
        if (IsSpan(tool)) { return KwBpSpanText.Widened(saved, w, out error); }
        if (KwBpHouseText.Is(tool)) { return KwBpHouseText.Widened(tool, saved, w, out error); }
        // A rib is widened with a height factor of 1, so only its beam changes.
        return tool == "rib" ? Rib(saved, w, 1f, out error) : saved;
    }

    /// <summary>The piece's text all over its size; null when that size is refused.</summary>
    public static string Scaled(string tool, string saved, float s, out string error)
    {
        error = null;
        if (IsSpan(tool)) { return KwBpSpanText.Scaled(saved, s, out error); }
        if (tool == "keel" && KwKeelSpec.TryParse(saved, out KwKeelSpec keel))
        {
            // Scaling a keel multiplies its length and rise by s but keeps its curve and post
            // flag.
            return Keel(new KwKeelSpec(keel.Length * s, keel.Rise * s, keel.Curve, keel.Post,
                Post(keel, s), keel.Body), out error);
        }
        if (tool == "rib") { return Rib(saved, s, s, out error); }
        if (tool == "sail") { return Mast(saved, s, out error); }
        if (KwBpHouseText.Is(tool)) { return KwBpHouseText.Scaled(tool, saved, s, out error); }
        if (tool == "bowsprit" && KwBowsprit.TryParse(saved, out KwBowsprit spirit))
        {
            if (!Within(spirit.Length * s, 1.5f, 10f,
                    "a bowsprit would be {0} m long; bowsprits are {1} to {2} m", out error)) { return null; }
            return spirit.With(spirit.Length * s, spirit.Rise, spirit.Jibs, spirit.Cloth).ToString();
        }
        if (tool == "ladder" && KwLadder.TryLength(saved, out float rungs))
        {
            if (!Within(rungs * s, 0.6f, 6f, "a ladder would be {0} m long; ladders are {1} to {2} m", out error))
            {
                return null;
            }
            return KwLadder.Save(rungs * s);
        }
        if (tool == "cap" && KwCapSpec.TryParse(saved, out KwCapSpec cap)) { return cap.Scaled(s, out error); }
        return saved;
    }

    /// <summary>A rib's hull scaled by beam and height: null past the allowed sizes.</summary>
    public static KwFrame? Frame(KwFrame frame, float beam, float height, out string error)
    {
        // Sizes are rounded to centimetres before the checks, so a 3.333 m beam widened by 1.5
        // gives 4.9995, which becomes 5 m.
        float width = Round(frame.Beam * beam), tall = Round(frame.Height * height);
        if (!Within(width, 1.5f, 14f, "the hull would be {0} m wide; ribs and planking are {1} to {2} m", out error)
            || !Within(tall, 0.8f, 10f, "the hull would be {0} m tall; ribs and planking are {1} to {2} m", out error))
        {
            return null;
        }
        // With both factors at 1 the original frame is returned untouched; otherwise a new frame
        // is built from the rounded sizes.
        return beam == 1f && height == 1f ? frame : new KwFrame(width, tall, 0, frame.KeelHalf);
    }

    public static bool Within(float value, float least, float most, string reason, out string error)
    {
        // A 0.005 margin absorbs rounding, so 14.004 m passes a 14 m limit and 14.006 m fails; the
        // reason fills {0} with the value, {1} with the least and {2} with the most.
        bool ok = value >= least - 0.005f && value <= most + 0.005f;
        error = ok ? null : string.Format(reason, Num(value), Num(least), Num(most));
        return ok;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point, and "0.##" shows at most two decimals, so 2.5
    /// prints as "2.5" and 3 as "3".
    /// </summary>
    public static string Num(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private static float Round(float value) => Mathf.Round(value * 100f) / 100f;

    /// <summary>A keel's post height scaled; without a post it is clamped to the allowed range.</summary>
    private static float Post(KwKeelSpec keel, float s) =>
        keel.Post ? keel.PostAbove * s : Mathf.Clamp(keel.PostAbove * s, 1f, 12f);

    private static string Keel(KwKeelSpec keel, out string error)
    {
        // The checks stop at the first failure, so error keeps that failure's message; a later
        // passing check would have reset it to null.
        if (!Within(keel.Length, 1f, 50f, "a keel would be {0} m long; keels are {1} to {2} m", out error)
            || !Within(keel.Rise, 0f, 8f, "a keel end would climb {0} m; at most {2} m", out error)
            || !Within(keel.PostAbove, 1f, 12f, "a keel's post would stand {0} m; posts are {1} to {2} m", out error))
        {
            return null;
        }
        return keel.ToString();
    }

    private static string Rib(string saved, float beam, float height, out string error)
    {
        error = null;
        // Text that is not a rib's is returned as it was, with no error.
        if (!KwRibs.TryRead(saved, out string variant, out KwFrame frame)) { return saved; }
        KwFrame? resized = Frame(frame, beam, height, out error);
        return resized == null ? null : KwRibs.Save(variant, resized.Value);
    }

    private static string Mast(string saved, float s, out string error)
    {
        error = null;
        if (!KwMastSpec.TryParse(saved, out KwMastSpec mast)) { return saved; }
        // The mast height is checked first, then every sail, and a single sail out of range
        // refuses the whole mast.
        if (!Within(mast.Mast * s, 2f, 20f, "a mast would be {0} m tall; masts are {1} to {2} m", out error))
        {
            return null;
        }
        var sails = new List<KwSailSpec>();
        foreach (KwSailSpec sail in mast.Sails)
        {
            if (!Within(sail.Width * s, 1f, 16f, "a sail would be {0} m wide; sails are {1} to {2} m", out error)
                || !Within(sail.Height * s, 0.5f, 16f, "a sail would be {0} m tall; sails are {1} to {2} m", out error))
            {
                return null;
            }
            sails.Add(sail.With(sail.Shape, sail.Width * s, sail.Height * s));
        }
        // The nest and top heights scale by the same factor as the mast.
        KwMastTops tops = mast.Tops.With(null, mast.Tops.NestAt * s, null, mast.Tops.TopAt * s, null);
        return KwMastSpec.Fit(mast.Mast * s, sails).With(tops).ToString();
    }

    /// <summary>Null when every piece the scaling changed still reads its own text back.</summary>
    public static string Unreadable(KwBlueprint saved, KwBlueprint shaped)
    {
        // Texts already in the saved blueprint count as unchanged, so only texts the reshape
        // actually produced are parsed.
        HashSet<string> texts = new HashSet<string>();
        foreach (KwBpPiece piece in saved.Pieces) { texts.Add(KwShipParts.Saved(piece)); }
        foreach (KwBpPiece piece in shaped.Pieces)
        {
            string tool = Tool(piece);
            string text = KwShipParts.Saved(piece);
            // The first new text that fails to read is logged and ends the check with a message
            // naming its tool.
            if (tool.Length == 0 || texts.Contains(text) || Reads(tool, text)) { continue; }
            Log.Warn("Broadside reshape made a " + tool + " text that does not read: " + text);
            return "a " + tool + " part could not be made to that size";
        }
        return null;
    }

    /// <summary>Whether a part's own maker would read the text back into a piece of its kind.</summary>
    private static bool Reads(string tool, string text)
    {
        switch (tool)
        {
            case "planking": case "deck": case "rail":
                // A span text is accepted if it parses either as a span or as a roof rail.
                return KwSpan.TryParse(text, out _) || KwRoofRail.TryParse(text, out _);
            case "keel": return KwKeelSpec.TryParse(text, out _);
            case "rib": return KwRibs.TryRead(text, out string _, out KwFrame _);
            case "sail": return KwMastSpec.TryParse(text, out _);
            case "ladder": return KwLadder.TryLength(text, out _);
            case "bowsprit": return KwBowsprit.TryParse(text, out _);
            case "cap": return KwCapSpec.TryParse(text, out _);
            case "castle": case "cabin": return KwCabinSpec.TryParse(text, out _);
            // A tool with no parser here never blocks a reshape.
            default:
                return true;
        }
    }
}
