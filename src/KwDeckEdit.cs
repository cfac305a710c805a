using System.Collections.Generic;
using System.Globalization;

using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Editing a deck's two heights afterwards. The heights travel with the deck itself, in its span; the material with its
    /// tier.
    /// </summary>
    public sealed class KwDeckEdit : KwEditKind
    {
        /// <summary>The reach, along the deck, within which right-clicking a deck edits it instead of aiming the Deck tool at its end.</summary>
        public const float EndReach = 0.75f;

        /// <summary>
        /// Level is a form key only: one field feeding both A and B; saved values keep A and B.
        /// </summary>
        const string A = "height_a", B = "height_b", Level = "height";
        /// <summary>
        /// No deck may stand lower than this over the keel line; the top is the rib's height less
        /// 0.1 m.
        /// </summary>
        const float Lowest = 0.15f;

        public KwDeckEdit() : base("deck", "deck", "decks") { }

        /// <summary>
        /// Whether the Deck tool keeps the click: while a deck is pending, where the deck's span does not read, or near either
        /// end of the deck.
        /// </summary>
        public override bool Keeps(KwClick click) => KwTools.Pending(Tool).HasValue ||
            click.Piece.m_nview == null || !click.Piece.m_nview.IsValid() ||
            !KwSpan.TryParse(click.Piece.m_nview.GetZDO().GetString("kw_span", ""), out var span) ||
            NearEnd(Vector3.Dot(click.Point - click.Piece.transform.position, click.Piece.transform.forward), span.Length);

        /// <summary>
        /// The end band is 0.75 m, shrunk to a quarter of the length on short decks: a 2 m deck
        /// gives 0.5 m at each end, leaving 1 m in the middle for editing.
        /// </summary>
        public static bool NearEnd(float along, float length) =>
            along < Mathf.Min(EndReach, length / 4f) || along > length - Mathf.Min(EndReach, length / 4f);

        /// <summary>
        /// The heights, none where the deck stands at its default, with the material's tier, nothing where the deck's span
        /// does not read.
        /// </summary>
        public override KwPartValues Read(string saved, KwBiomeTier tier)
        {
            if (!KwSpan.TryParse(saved, out var span))
                return null;

            return new KwPartValues
            {
                [A] = float.IsNaN(span.DeckA) ? "" : KwPartValues.F(span.DeckA),
                [B] = float.IsNaN(span.DeckB) ? "" : KwPartValues.F(span.DeckB),
                ["tier"] = tier.Id,
            };
        }

        /// <summary>
        /// The deck's span with the heights asked, its other values as they were; nothing, with the reason, where a height is
        /// out of its rib's reach.
        /// </summary>
        public override string Write(KwPartValues values, string saved, out string why)
        {
            why = "the deck's saved span does not read";

            if (!KwSpan.TryParse(saved, out var span))
                return null;

            float a = Height(values[A]), b = Height(values[B]);

            // Both ends are checked before anything is written, so a bad B never leaves a
            // half-changed span.
            if (!Fits(a, span.FrameA, span.DeckA, out why) || !Fits(b, span.FrameB, span.DeckB, out why))
                return null;

            // Only the two heights change; family, frames, length, end, seed and paint are copied.
            return new KwSpan(span.Family, span.FrameA, span.FrameB, span.Length, span.End, a, b, span.Seed) { Paint = span.Paint }.ToString();
        }

        /// <summary>
        /// An empty or unreadable entry gives NaN, the deck's default height.
        /// </summary>
        static float Height(string text) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : float.NaN;

        static bool Fits(float height, KwFrame frame, float own, out string why)
        {
            why = "";

            // A default (NaN) or unchanged height is always accepted, even if it now falls outside
            // the rib's range, so an untouched end never blocks an edit.
            return float.IsNaN(height) || Mathf.Abs(height - own) < 0.0005f ||
                Within(height, Lowest, frame.Height - 0.1f, "a deck would stand {0} m over the keel line; its ribs take {1} to {2} m", out why);
        }

        /// <summary>
        /// One height where the deck has one level, two where it slopes, and the material.
        /// </summary>
        public override List<KwField> Fields(KwPartValues values, string saved)
        {
            if (!KwSpan.TryParse(saved, out var span))
                return new List<KwField> { Material(KwPart.Deck, values) };

            float a = KwSpan.Deck(span.DeckA, span.FrameA), b = KwSpan.Deck(span.DeckB, span.FrameB);

            // Ends within 5 mm count as level and get one field, capped by the lower rib.
            var fields = Mathf.Abs(a - b) < 0.005f
                ? new List<KwField> { Height(Level, "Height", a, Mathf.Min(span.FrameA.Height, span.FrameB.Height)) }
                : new List<KwField>
                {
                    Height(A, "Height at one end", a, span.FrameA.Height),
                    Height(B, "Height at the other end", b, span.FrameB.Height),
                };

            fields.Add(Material(KwPart.Deck, values));

            return fields;
        }

        static KwField Height(string key, string label, float value, float rib) =>
            KwField.Number(key, label, value, Lowest, Mathf.Max(Lowest, rib - 0.1f), 0.01f, "m");

        /// <summary>
        /// The heights asked for, one level setting both ends, and the deck's material and tier into the same values.
        /// </summary>
        public override KwPartValues Values(KwFormValues form, KwPartValues was)
        {
            var values = was.Copy();
            bool level = form.Has(Level);

            // One level sets both ends to the same value.
            values.Set(A, form.Number(level ? Level : A));
            values.Set(B, form.Number(level ? Level : B));
            Material(values, form);

            return values;
        }

        public override string Note(List<string> changed, int count)
        {
            if (!changed.Contains(A) && !changed.Contains(B))
                return "";

            return "Hatches, ladders and masts on " + (count == 1 ? "this deck" : "these decks") + " stay where they are.";
        }
    }
}
