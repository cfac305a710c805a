/*
 * Edits a mast in its own window. Open hands the parsed mast to KwSailTool.Edit and reports each
 * change, and the final result, as flat key values. Read turns a saved mast into those values,
 * with per-sail keys prefixed sail0., sail1. and so on. Write checks the values back into a saved
 * string, giving the reason in why when it refuses a height, an unreadable sail or a mix of sails.
 * PutPattern and Pattern are public for reading and writing sail patterns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Editing a mast: its height, its sails, and its tops.
    /// </summary>
    public sealed class KwMastEdit : KwEditKind
    {
        public KwMastEdit() : base("sail", "mast", "masts") { }

        public override bool OwnWindow => true;

        public override void Open(KwEditSession session)
        {
            var target = session.Clicked;
            if (!KwMastSpec.TryParse(target.Saved, out var mast))
            {
                // A saved value that does not parse closes the session with nothing.
                session.Done(null);
                return;
            }
            KwSailTool.Edit(target.Piece.transform, mast, session.Title,
                now => session.Changed(Of(now)),
                done => session.Done(done != null ? Of(done) : null));
        }

        /// <summary>
        /// Always read at the Meadows tier; if Read gives null, an empty set is passed on instead.
        /// </summary>
        private KwPartValues Of(KwMastSpec mast) => Read(mast.ToString(), KwBiomeTiers.Meadows)
            ?? new KwPartValues();

        public override KwPartValues Read(string saved, KwBiomeTier tier)
        {
            if (!KwMastSpec.TryParse(saved, out var mast))
                return null;
            var values = new KwPartValues();
            values.Set("mast", mast.Mast);
            values.Set("sails", mast.Sails.Count);
            for (int i = 0; i < mast.Sails.Count; i++)
                PutSail(values, Sail(i), mast.Sails[i]);
            PutTops(values, mast.Tops);
            return values;
        }

        /// <summary>The key prefix of one sail's values.</summary>
        private static string Sail(int index) => "sail" + index + ".";

        private static void PutSail(KwPartValues values, string at, KwSailSpec sail)
        {
            // Shapes and pattern kinds are stored by name and read back by their index in the same
            // array.
            values[at + "shape"] = KwSailSpec.Shapes[sail.Shape];
            values.Set(at + "width", sail.Width);
            values.Set(at + "height", sail.Height);
            values[at + "cloth"] = sail.Cloth;
            PutPattern(values, at, sail.Pattern);
        }

        public static void PutPattern(KwPartValues values, string at, KwSailPattern pattern)
        {
            values[at + "pattern"] = KwSailPattern.Kinds[pattern.Kind];
            // Colour, stripe and emblem keys are written only where the pattern uses them.
            if (!pattern.IsPlain)
                values[at + "patternColour"] = KwSailDye.Code(pattern.Colour);
            if (pattern.Striped)
                values.Set(at + "patternStripes", pattern.Count);
            if (pattern.HasEmblem)
                values[at + "patternEmblem"] = pattern.Art;
        }

        public static KwSailPattern Pattern(KwPartValues values, string at)
        {
            // An unknown or missing kind falls to index 0; stripes default to 3.
            var kind = Math.Max(0, Array.IndexOf(KwSailPattern.Kinds, values[at + "pattern"]));
            var count = values.Whole(at + "patternStripes", 3);
            return new KwSailPattern(kind, KwSailDye.Index(values[at + "patternColour"]),
                count, values[at + "patternEmblem"]);
        }

        private static void PutTops(KwPartValues values, KwMastTops tops)
        {
            // Heights are written only for tops that exist; Tops reads 1.5 when they are absent.
            values["nest"] = tops.Nest ? "1" : "0";
            if (tops.Nest)
                values.Set("nestAt", tops.NestAt);
            values["top"] = KwMastTops.TopShapes[tops.Top];
            if (tops.HasTop)
                values.Set("topAt", tops.TopAt);
            values["pennant"] = tops.Pennant;
        }

        private static KwMastTops Tops(KwPartValues values) => new KwMastTops(
            values["nest"] == "1",
            values.Number("nestAt", 1.5f),
            Math.Max(0, Array.IndexOf(KwMastTops.TopShapes, values["top"])),
            values.Number("topAt", 1.5f),
            values["pennant"]);

        public override string Write(KwPartValues values, string saved, out string why)
        {
            var mast = values.Number("mast", 0f);
            // Height must be 2 to 20 m; Within sets why when it fails.
            if (!Within(mast, 2f, 20f,
                    "a mast would be {0} m tall; masts are {1} to {2} m", out why))
                return null;
            var sails = Sails(values, out why);
            if (sails == null)
                return null;
            // The sails are fitted to the mast first, then the tops are added.
            return KwMastSpec.Fit(mast, sails).With(Tops(values)).ToString();
        }

        private static List<KwSailSpec> Sails(KwPartValues values, out string why)
        {
            var sails = new List<KwSailSpec>();
            var count = values.Whole("sails", 0);
            var square = 0;
            for (int i = 0; i < count; i++)
            {
                var sail = SailOf(values, Sail(i), out why);
                if (sail == null)
                    return null;
                sails.Add(sail.Value);
                square += sail.Value.Square ? 1 : 0;
            }
            // Overwrites why with the count check: at least one sail, at most four square, at most
            // one other. Three square and two others leaves 2 non-square and is refused.
            why = count == 0 ? "a mast keeps one sail at least"
                : square > 4 ? "a mast carries four square sails at most"
                : count - square > 1 ? "a mast carries one sail along the ship at most"
                : "";
            // An empty why means every check passed.
            return why.Length == 0 ? sails : null;
        }

        private static KwSailSpec? SailOf(KwPartValues values, string at, out string why)
        {
            var shape = Array.IndexOf(KwSailSpec.Shapes, values[at + "shape"]);
            // Set before the checks so an unknown shape has a reason; Within replaces it for bad
            // sizes.
            why = "the mast's sails do not read";
            var width = values.Number(at + "width", 0f);
            var height = values.Number(at + "height", 0f);
            // Width must be 1 to 16 m, height 0.5 to 16 m.
            if (shape < 0
                || !Within(width, 1f, 16f, "a sail would be {0} m wide; sails are {1} to {2} m", out why)
                || !Within(height, 0.5f, 16f, "a sail would be {0} m tall; sails are {1} to {2} m", out why))
                return null;
            return new KwSailSpec(shape, 20f, width, height,
                values[at + "cloth"], 0f, 0, Pattern(values, at));
        }
    }
}
