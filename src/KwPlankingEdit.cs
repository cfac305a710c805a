/*
 * Converts a planking part's saved span text to form values and back. Read parses the span and
 * turns its paint into two bands keyed by index: "at" is a 1-based first strake, with 0 meaning no
 * band, "wide" is a count of strakes, and the colour is stored by name. Write parses the saved
 * span again and replaces only its paint, so everything else comes from the saved text. Fields
 * builds the material row and the band rows, bounded by the span's strake count. Values lays the
 * form's numbers over a copy of the previous values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Editing a planking part: its material and the two paint bands along its strakes, each
    /// a first strake, a width in strakes and a colour.
    /// </summary>
    public sealed class KwPlankingEdit : KwEditKind
    {
        private const string At = "at";
        private const string Wide = "wide";
        private const string Colour = "colour";
        private const int Bands = 2;

        public KwPlankingEdit() : base("planking", "planking part", "planking parts")
        {
        }

        public override bool Keeps(KwClick click)
        {
            // A click is kept while this tool has a pending click.
            return KwTools.Pending(Tool).HasValue;
        }

        public override KwPartValues Read(string saved, KwBiomeTier tier)
        {
            KwSpan span;
            if (!KwSpan.TryParse(saved, out span))
            {
                return null;
            }
            var values = new KwPartValues();
            List<KwBand> bands = KwPaint.Read(span.Paint);
            for (int i = 0; i < Bands; i++)
            {
                // A missing band gets a placeholder, which is read as at 0 and wide 1 and takes
                // the colour at index i, clamped into the names.
                KwBand band = i < bands.Count ? bands[i] : new KwBand(-1, -1, i);
                // From is 0-based, so strake 0 reads as at 1, which leaves 0 free to mean no band.
                values.Set(KwBandField.Key(i, At), i < bands.Count ? band.From + 1 : 0);
                // From and To are inclusive. From 2 and To 4 give at 3 and wide 3.
                values.Set(KwBandField.Key(i, Wide), i < bands.Count ? band.To - band.From + 1 : 1);
                values[KwBandField.Key(i, Colour)] =
                    KwPaint.Names[Mathf.Clamp(band.Colour, 0, KwPaint.Names.Length - 1)];
            }
            values["tier"] = tier.Id;
            return values;
        }

        public override string Write(KwPartValues values, string saved, out string why)
        {
            // This reason is set up front, because a failed parse is the only way this method
            // returns null.
            why = "the planking's saved span does not read";
            KwSpan span;
            if (!KwSpan.TryParse(saved, out span))
            {
                return null;
            }
            var bands = new List<KwBand>();
            for (int i = 0; i < Bands; i++)
            {
                int at = values.Whole(KwBandField.Key(i, At), 0);
                // A width below 1 is raised to 1.
                int wide = Mathf.Max(1, values.Whole(KwBandField.Key(i, Wide), 1));
                // An unknown colour name gives an IndexOf of -1, which becomes colour 0.
                int colour = Math.Max(0,
                    Array.IndexOf(KwPaint.Names, values[KwBandField.Key(i, Colour)]));
                // A band with an at of 0 or less is left out of the paint.
                if (at > 0)
                {
                    // This reverses Read: at 3 and wide 3 give From 2 and To 4.
                    bands.Add(new KwBand(at - 1, at - 2 + wide, colour));
                }
            }
            span.Paint = KwPaint.Write(bands);
            return span.ToString();
        }

        public override List<KwField> Fields(KwPartValues values, string saved)
        {
            var rows = new List<(int, int, int)>();
            for (int i = 0; i < Bands; i++)
            {
                int colour = Math.Max(0,
                    Array.IndexOf(KwPaint.Names, values[KwBandField.Key(i, Colour)]));
                rows.Add((values.Whole(KwBandField.Key(i, At), 0),
                    values.Whole(KwBandField.Key(i, Wide), 1), colour));
            }
            var fields = new List<KwField> { KwEditKind.Material(KwPart.Hull, values) };
            KwSpan span;
            fields.AddRange(KwBandField.Rows(
                KwSpan.TryParse(saved, out span) ? KwBandField.Strakes(span) : 1, rows));
            return fields;
        }

        public override KwPartValues Values(KwFormValues form, KwPartValues was)
        {
            // Working on a copy keeps the keys the form does not set, such as tier, as they were.
            KwPartValues values = was.Copy();
            for (int i = 0; i < Bands; i++)
            {
                values.Set(KwBandField.Key(i, At), form.Number(KwBandField.Key(i, At)));
                values.Set(KwBandField.Key(i, Wide), form.Number(KwBandField.Key(i, Wide)));
                // The chosen colour index is clamped, so an out-of-range choice still maps to a
                // valid name.
                values[KwBandField.Key(i, Colour)] = KwPaint.Names[Mathf.Clamp(
                    form.ChoiceIndex(KwBandField.Key(i, Colour)), 0, KwPaint.Names.Length - 1)];
            }
            KwEditKind.Material(values, form);
            return values;
        }
    }
}
