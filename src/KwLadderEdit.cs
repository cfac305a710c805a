/*
 * Edits a saved rope ladder through one "length" field: Read turns the saved text into values,
 * Fields shows that length between 0.6 m and Longest, Values copies the form's number back, and
 * Write checks it before saving.
 */
using System.Collections.Generic;

namespace Broadside {

    /// The rope ladder, as the ladders editor shows it: one length, from 0.6 to 6.5 metres.

    public sealed class KwLadderEdit : KwEditKind {
        const float Longest = 6.5f;

        public KwLadderEdit() : base("ladder", "ladder", "ladders") { }

        /// <summary>
        /// Text that does not read as a ladder gives null, so there is nothing to edit.
        /// </summary>
        public override KwPartValues Read(string saved, KwBiomeTier tier) {
            if (!KwLadder.TryLength(saved, out float length)) {
                return null;
            }
            KwPartValues values = new KwPartValues();
            values.Set("length", length);
            return values;
        }

        public override string Write(KwPartValues values, string saved, out string why) {
            // A missing length reads as 0; if Within refuses the value, Write returns null and
            // leaves the reason in why.
            float length = values.Number("length", 0f);
            if (!Within(length, 0.6f, Longest, "a ladder would be {0} m long; ladders are {1} to {2} m", out why)) {
                return null;
            }
            return KwLadder.Save(length);
        }

        public override List<KwField> Fields(KwPartValues values, string saved) {
            float length = values.Number("length", 0f);
            return [KwField.Number("length", "Length", length, 0.6f, Longest, Step(length, 0.1f), "m")];
        }

        public override KwPartValues Values(KwFormValues form, KwPartValues was) {
            // Copying was keeps any other values it held, and only length changes.
            KwPartValues values = was.Copy();
            values.Set("length", form.Number("length"));
            return values;
        }
    }
}
