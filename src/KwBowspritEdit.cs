/*
 * Open parses the clicked bowsprit's saved spec and hands it to the bowsprit tool's own window.
 * Each edit, and the final result, goes back to the session as part values, made by writing the
 * spec out and reading it back through Read. Write checks the values against the bowsprit's limits
 * before building a new spec string.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The edit kind for a placed bowsprit: reads and writes its saved spec as part
    /// values, and edits it in its own window.
    /// </summary>
    public sealed class KwBowspritEdit : KwEditKind
    {
        public KwBowspritEdit() : base("bowsprit", "bowsprit", "bowsprits") { }

        public override bool OwnWindow => true;

        public override void Open(KwEditSession session)
        {
            KwEditTarget target = session.Clicked;
            // A saved text that won't parse ends the session with no result, and no window opens.
            if (!KwBowsprit.TryParse(target.Saved, out KwBowsprit now)) { session.Done(null); return; }

            KwBowspritTool.Edit(target.Piece.transform, now, session.Title,
                edited => session.Changed(Of(edited)),
                done => session.Done(done.HasValue ? Of(done.Value) : null));
        }

        private KwPartValues Of(KwBowsprit spec)
        {
            // Falls back to empty values where the round trip reads nothing.
            return Read(spec.ToString(), KwBiomeTiers.Meadows) ?? new KwPartValues();
        }

        public override KwPartValues Read(string saved, KwBiomeTier tier)
        {
            if (!KwBowsprit.TryParse(saved, out KwBowsprit spec)) return null;
            KwPartValues v = new KwPartValues();
            v.Set("length", spec.Length);
            v.Set("rise", spec.Rise);
            v.Set("jibs", spec.Jibs);
            v["cloth"] = spec.Cloth;
            KwMastEdit.PutPattern(v, "", spec.Pattern);
            return v;
        }

        public override string Write(KwPartValues values, string saved, out string why)
        {
            // Missing values read as 0, so a missing length fails its check below (0 < 1.5).
            float length = values.Number("length", 0f);
            float rise = values.Number("rise", 0f);
            int jibs = values.Whole("jibs", 0);
            // The first failing check sets why and stops the rest. Checking here rejects a value
            // such as a 12 m length, where the constructor would quietly clamp it to 10 m.
            if (!KwEditKind.Within(length, KwBowsprit.MinLength, KwBowsprit.MaxLength,
                    "a bowsprit would be {0} m long; bowsprits are {1} to {2} m", out why)
                || !KwEditKind.Within(rise, 0f, KwBowsprit.MaxRise,
                    "a bowsprit would rise {0}°; at most {2}°", out why)
                || !KwEditKind.Within(jibs, 0, KwBowsprit.MostJibs,
                    "a bowsprit would set {0} jibs; at most {2}", out why)) return null;
            return new KwBowsprit(length, rise, jibs, values["cloth"],
                KwMastEdit.Pattern(values, "")).ToString();
        }
    }
}
