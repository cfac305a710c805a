using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A whole mast: the sails hoisted on it, square and fore and aft. Kept apart from <see cref="KwSailSpec"/> so
    /// that a lone sail saved on its own still reads as a mast carrying it.
    /// </summary>
    public sealed class KwMastSpec
    {
        /// <summary>The most square sails one mast carries.</summary>
        public const int MostSquare = 4;

        internal KwMastSpec(float mast, List<KwSailSpec> sails, string note, KwMastTops tops = default)
        {
            Mast = mast;
            Sails = sails;
            Note = note;
            Tops = tops;
        }

        public float Mast { get; }
        public IReadOnlyList<KwSailSpec> Sails { get; }
        public string Note { get; }

        /// <summary>The tops fitted to this mast.</summary>
        public KwMastTops Tops { get; }

        public KwMastSpec With(KwMastTops tops)
        {
            // Tops are fitted to this mast's height, and the sail list is copied so the new spec
            // shares nothing with this one.
            return new KwMastSpec(Mast, new List<KwSailSpec>(Sails), Note, tops.Fitted(Mast));
        }

        public int Squares
        {
            get
            {
                int squares = 0;
                foreach (KwSailSpec sail in Sails)
                {
                    squares += sail.Square ? 1 : 0;
                }
                return squares;
            }
        }

        /// <summary>The power of all the mast's sails, summed.</summary>
        public float Power
        {
            get
            {
                float power = 0f;
                foreach (KwSailSpec sail in Sails)
                {
                    power += sail.Power;
                }
                return power;
            }
        }

        public static KwMastSpec Fit(float mast, IEnumerable<KwSailSpec> asked)
        {
            return KwSailFit.Fit(mast, asked);
        }

        /// <summary>A mast carrying one sail.</summary>
        public static KwMastSpec Lone(KwSailSpec sail)
        {
            return Fit(sail.Mast, new[] { sail });
        }

        /// <summary>What the hoisted sail in a slot is called: its own square name, and a fore and aft one's shape.</summary>
        public string Name(int index)
        {
            KwSailSpec sail = Sails[index];
            if (!sail.Square)
            {
                // Shape 1 is the triangle sail; every other fore and aft shape is a gaff sail.
                return sail.Shape == 1 ? "Triangle sail" : "Gaff sail";
            }
            return SquareName(sail.Tier);
        }

        public static string SquareName(int tier)
        {
            // A tier out of range takes the nearest name, so tier 5 reads as "Royal".
            return SquareNames[Mathf.Clamp(tier, 0, SquareNames.Length - 1)];
        }

        /// <summary>Whether the sail in a slot is a square sail on an upper yard.</summary>
        public bool Upper(int index)
        {
            return Sails[index].Square && Sails[index].Tier > 0;
        }

        private const string Tag = "mast";
        private static readonly string[] SquareNames = { "Course", "Topsail", "Topgallant", "Royal" };

        public override string ToString()
        {
            List<string> parts = new List<string> { Tag, KwSailSpec.F(Mast) };
            foreach (KwSailSpec sail in Sails)
            {
                parts.Add(sail.Part());
            }
            parts.AddRange(Tops.Parts());
            return string.Join("|", parts);
        }

        /// <summary>
        /// Reads a mast as saved; a lone sail saved on its own is read as a mast carrying it.
        /// </summary>
        public static bool TryParse(string text, out KwMastSpec mast)
        {
            mast = null;
            // The lone sail form is tried first, so text that parses as a single sail never
            // reaches the mast form.
            if (KwSailSpec.TryParse(text, out KwSailSpec lone))
            {
                mast = Lone(lone);
                return true;
            }
            string[] parts = (text ?? "").Split('|');
            // A mast needs its tag, a height between 2 and 20 with a little rounding slack, and at
            // least one further part.
            if (parts.Length < 3 || parts[0] != Tag || !KwSailSpec.Num(parts[1], out float total) ||
                total < 1.99f || total > 20.01f)
            {
                return false;
            }
            List<KwSailSpec> sails = new List<KwSailSpec>();
            KwMastTops tops = default;
            for (int index = 2; index < parts.Length; index++)
            {
                // Tops parts may appear anywhere among the sails; any other part that does not
                // read fails the whole mast.
                if (KwMastTops.TryRead(parts[index], ref tops))
                {
                    continue;
                }
                if (!KwSailSpec.TryPart(parts[index], out KwSailSpec sail))
                {
                    return false;
                }
                sails.Add(sail);
            }
            // A mast with only tops and no sails is rejected.
            mast = sails.Count == 0 ? null : Fit(total, sails).With(tops);
            return sails.Count > 0;
        }
    }
}
