using System;
using System.Collections.Generic;

namespace Broadside {

    /// <summary>
    /// The settings a form describes, keyed by field: the live rows write here as they change, the caller
    /// reads here when asked. Seeded from the fields so a form opens showing their values.
    /// </summary>
    public sealed class KwFormValues {
        private readonly Dictionary<string, float> numbers;
        private readonly Dictionary<string, int>   indexes;
        private readonly Dictionary<string, string[]> options;

        internal KwFormValues(IEnumerable<KwField> fields) {
            numbers = new Dictionary<string, float>();
            indexes = new Dictionary<string, int>();
            options = new Dictionary<string, string[]>();
            foreach (var field in fields) {
                // Buttons fields get no entry, so Has is false for them and Number and ChoiceIndex
                // throw.
                if (!field.IsButtons) {
                    // A field with Options is a choice; anything else is a number.
                    if (field.Options != null) { indexes[field.Key] = field.Index; options[field.Key] = field.Options; }
                    else                       { numbers[field.Key] = field.Value; }
                }
            }
        }

        private KwFormValues(KwFormValues from) {
            numbers = new Dictionary<string, float>(from.numbers);
            indexes = new Dictionary<string, int>(from.indexes);
            // The option arrays are shared with the copy. Numbers and indexes are duplicated, so
            // setting a value on one leaves the other as it was.
            options = from.options;
        }

        /// <summary>True when the form has a value under <paramref name="key"/>.</summary>
        public bool Has(string key) => numbers.ContainsKey(key) || indexes.ContainsKey(key);

        /// <summary>The number under <paramref name="key"/>; throws when the form has none.</summary>
        public float Number(string key) {
            if (!numbers.TryGetValue(key, out float value)) {
                throw new System.Collections.Generic.KeyNotFoundException("The form has no number '" + key + "'");
            }
            return value;
        }

        /// <summary>The chosen words under <paramref name="key"/>; "" if the choice offers none.</summary>
        public string Choice(string key) {
            int at = ChoiceIndex(key);
            // ChoiceIndex has already thrown for an unknown key. The constructor fills indexes and
            // options together.
            string[] words = options[key];
            return at >= 0 && at < words.Length ? words[at] : "";
        }

        /// <summary>The index of the chosen words under <paramref name="key"/>; throws when the form has no such choice.</summary>
        public int ChoiceIndex(string key) {
            if (!indexes.TryGetValue(key, out int at)) {
                throw new System.Collections.Generic.KeyNotFoundException("The form has no choice '" + key + "'");
            }
            return at;
        }

        /// <summary>
        /// Adds the key if absent; the setters never validate the key or the value.
        /// </summary>
        internal void SetNumber(string key, float value) => numbers[key] = value;
        internal void SetIndex(string key, int index)    => indexes[key] = index;
        internal KwFormValues Copy()                     => new KwFormValues(this);
    }
}
