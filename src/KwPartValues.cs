using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// What an editing tool reads off a part and will put back: the part's values by key.
    /// Holding values instead of a text keeps a part's own spelling of a value (<c>"2.5"</c>
    /// stays <c>"2.5"</c>), and lets a form change one value while the rest it does not touch
    /// are put back exactly as found.
    /// </summary>
    public sealed class KwPartValues
    {
        /// <summary>
        /// Keys are sorted ordinally, so ToString and Changed give the same order on every culture.
        /// </summary>
        private readonly SortedDictionary<string, string> values;

        public KwPartValues()
        {
            values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        }

        private KwPartValues(SortedDictionary<string, string> from)
        {
            values = new SortedDictionary<string, string>(from, StringComparer.Ordinal);
        }

        public string this[string key]
        {
            get
            {
                string value;
                // A missing key reads as an empty string and not as an error, so Has is the only
                // way to tell missing from empty.
                return values.TryGetValue(key, out value) ? value : "";
            }
            set
            {
                // A null value is stored as empty, so reading never returns null.
                values[key] = value ?? "";
            }
        }

        public bool Has(string key)
        {
            return values.ContainsKey(key);
        }

        public void Remove(string key)
        {
            values.Remove(key);
        }

        public IEnumerable<string> Keys
        {
            get
            {
                return values.Keys;
            }
        }

        /// <summary>A value as a number, or the fallback where the part has no such value or
        /// it does not read as one.</summary>
        public float Number(string key, float fallback = 0f)
        {
            float value;
            return float.TryParse(this[key], NumberStyles.Float, CultureInfo.InvariantCulture,
                out value) ? value : fallback;
        }

        /// <summary>A whole-numbered value as a number.</summary>
        public int Whole(string key, int fallback = 0)
        {
            // Rounds to the nearest whole number: a value of "2.6" reads as 3.
            return Mathf.RoundToInt(Number(key, fallback));
        }

        /// <summary>Sets a value as a number, written the way <see cref="F"/> writes it.</summary>
        public void Set(string key, float value)
        {
            values[key] = F(value);
        }

        /// <summary>A number at up to four decimal places, in the invariant culture.</summary>
        public static string F(float value)
        {
            // Trailing zeros are dropped and the invariant culture is used: 2.5f writes "2.5" and
            // 3f writes "3", whatever the player's locale.
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        public KwPartValues Copy()
        {
            return new KwPartValues(values);
        }

        /// <summary>
        /// The keys whose value differs between <paramref name="before"/> and
        /// <paramref name="after"/>, or that only one of them has, in ordinal order.
        /// </summary>
        public static List<string> Changed(KwPartValues before, KwPartValues after)
        {
            var changed = new List<string>();
            foreach (var pair in after.values)
            {
                string was;
                if (!before.values.TryGetValue(pair.Key, out was) || was != pair.Value)
                {
                    changed.Add(pair.Key);
                }
            }
            foreach (string key in before.values.Keys)
            {
                if (!after.values.ContainsKey(key))
                {
                    changed.Add(key);
                }
            }
            // The two passes give keys out of order; sorting puts them back in ordinal order.
            changed.Sort(StringComparer.Ordinal);
            return changed;
        }

        /// <summary>This set with <paramref name="edited"/>'s value for each of
        /// <paramref name="keys"/> put in, in place of that key's own, and a key
        /// <paramref name="edited"/> has no value for removed.</summary>
        public KwPartValues With(KwPartValues edited, IEnumerable<string> keys)
        {
            var result = Copy();
            foreach (string key in keys)
            {
                if (edited.Has(key))
                {
                    result[key] = edited[key];
                }
                else
                {
                    // A key missing from the edited set is removed and not kept, so an edit can
                    // drop a value.
                    result.Remove(key);
                }
            }
            return result;
        }

        public override string ToString()
        {
            var lines = new List<string>();
            foreach (var pair in values)
            {
                lines.Add(pair.Key + "=" + pair.Value);
            }
            return string.Join(";", lines);
        }
    }
}
