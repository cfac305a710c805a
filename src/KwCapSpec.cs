/*
 * Holds one post cap's settings as an immutable value and turns them to and from the
 * pipe-separated marker text. The constructor clamps the sizes and the lean into range and falls
 * back to the first style for an unknown id, so a built spec always has usable values. TryParse
 * builds such a clamped spec but reports false when the raw numbers were out of range. The spec
 * also yields the piece definition that draws it, its wood cost, a rescaled marker and a
 * description for the player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    // A cap's marker text: cap|style|width|depth|length|lean|in or out.
    // Markers without the lean or the facing still load.
    public readonly struct KwCapSpec
    {
        const string Tag = "cap";

        // `inboard` turns the carving half round about the post's vertical axis.
        const string Out = "out", In = "in";
        public const string Tool = "cap";
        public const string Made = "KW_gen_cap";

        public KwCapSpec(string style, float width, float depth, float length, float lean = 0f, bool inboard = false)
        {
            // The null check keeps Find from being handed null; an unknown id silently becomes the
            // first style rather than failing.
            Style = KwCaps.Find(style ?? "") != null ? style : KwCaps.Styles[0].Id;
            Width = Mathf.Clamp(width, MinBase, MaxBase);
            Depth = Mathf.Clamp(depth, MinBase, MaxBase);
            Length = Mathf.Clamp(length, MinLength, MaxLength);
            float clamped = Mathf.Clamp(lean, -MaxLean, MaxLean);
            // Negative zero compares equal to zero, so this stores a positive zero and the marker
            // never carries a signed zero lean.
            Lean = clamped == 0f ? 0f : clamped;
            Inboard = inboard;
        }

        public string Style { get; }
        public const float MinLength = 0.5f;
        public const float MaxLength = 2f;

        // The post tops a cap may fit, in metres.
        public const float MinBase = 0.03f;
        public const float MaxBase = 3f;
        public float Width { get; }
        public float Depth { get; }
        public float Length { get; }

        // Degrees off plumb, positive forwards: only the stem carvings lean.
        public const float MaxLean = 35f;
        public float Lean { get; }
        public bool Inboard { get; }
        public string Name { get { return (KwCaps.Find(Style) ?? KwCaps.Styles[0]).Name; } }

        // The foot's size, for scaling and for the cost.
        public float Size { get { return KwCapForm.Of(Width, Depth); } }

        // Sized to a keel's post top.
        public static KwCapSpec On(string style, KwKeelBody keel, float length)
        {
            return new KwCapSpec(style, keel.PostHalf * 2, keel.PostDepth, length);
        }

        public KwCapSpec With(string style, float width, float depth, float length)
        {
            return new KwCapSpec(style, width, depth, length, Lean, Inboard);
        }

        public override string ToString()
        {
            // Invariant culture and at most three decimals keep the text readable by TryParse,
            // e.g. "cap|dragon|0.4|0.3|1|0|out".
            return string.Join("|", Tag, Style, F(Width), F(Depth), F(Length), F(Lean), Inboard ? In : Out);
        }

        public static bool TryParse(string text, out KwCapSpec spec)
        {
            spec = default(KwCapSpec);
            string[] p = (text ?? "").Split('|');
            float width, depth, length;
            if (p.Length < 5 || p[0] != Tag || KwCaps.Find(p[1]) == null ||
                !Num(p[2], out width) || !Num(p[3], out depth) || !Num(p[4], out length)) return false;
            // A missing or unreadable lean falls back to upright, and any facing other than
            // exactly "in" means outboard.
            float lean = p.Length > 5 && Num(p[5], out float a) ? a : 0f;
            bool inboard = p.Length > 6 && p[6] == In;
            // The spec is assigned even when the check below fails, so a caller gets the clamped
            // values: a width of 5 yields a spec 3 m wide and a false result.
            spec = new KwCapSpec(p[1], width, depth, length, lean, inboard);
            return Within(width, MinBase, MaxBase) && Within(depth, MinBase, MaxBase) && Within(length, MinLength, MaxLength);
        }

        // The per-style prefabs (KW_cap_dragon) carry their style in their name.
        public static bool Old(string prefab, out string style)
        {
            // "KW_cap_dragon" gives "dragon"; names without the prefix give no style match.
            style = prefab.StartsWith(KwCaps.Prefix, StringComparison.Ordinal) ? prefab.Substring(KwCaps.Prefix.Length) : "";
            return KwCaps.Find(style) != null;
        }

        public KwDef Def()
        {
            // A lambda inside a struct cannot capture this, so the copy is captured instead and
            // keeps the values the spec had when Def was called.
            KwCapSpec spec = this;
            return new KwDef(KwCapSpec.Made, "Post cap", Tool)
            {
                Wood = true,
                Shape = (b) => KwCaps.Draw(b, spec),
            };
        }

        // Wood by the foot's size squared and the length, at least one.
        public List<(string item, int amount)> Cost()
        {
            // Rounding can reach zero, e.g. Size 0.5 and length 1 give 0.25, rounded to 0, so the
            // floor of one still charges a piece of wood.
            return new List<(string, int)> { ("Wood", Mathf.Max(1, Mathf.RoundToInt(Size * Size * Length))) };
        }

        // The same cap at another size, or null and why it cannot be.
        public string Scaled(float s, out string error)
        {
            float width = Width * s, depth = Depth * s;
            if (!KwBpPartText.Within(width, MinBase, MaxBase, "a post cap would be {0} m wide; post caps are {1} to {2} m", out error)
                || !KwBpPartText.Within(depth, MinBase, MaxBase, "a post cap would be {0} m deep; post caps are {1} to {2} m", out error)) return null;
            // Only the foot is scaled; the length, lean and facing stay as they were.
            return With(Style, width, depth, Length).ToString();
        }

        // The setting in words.
        public string Words
        {
            get { return Name + ", length " + Length.ToString("0.0", CultureInfo.InvariantCulture) + "×" + Leaning + (Inboard ? ", facing inboard" : ""); }
        }

        public string Leaning
        {
            get
            {
                // Lean is shown only for styles that lean and only from half a degree, so -10
                // reads ", leaning 10° back".
                if (!(KwCaps.Find(Style)?.Leans ?? false) || Mathf.Abs(Lean) < 0.5f) return "";
                return ", leaning " + Mathf.Abs(Lean).ToString("0", CultureInfo.InvariantCulture) + "° " + (Lean > 0 ? "forward" : "back");
            }
        }

        /// <summary>
        /// The 0.005 slack means a length of 2.004 still passes while 2.006 fails.
        /// </summary>
        static bool Within(float value, float least, float most) { return value >= least - 0.005f && value <= most + 0.005f; }
        static string F(float value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
        static bool Num(string text, out float value)
        {
            // NaN and infinities are rejected here, so only finite numbers reach the constructor's
            // clamps.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
