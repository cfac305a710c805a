/*
 * Turns a KwBpFigures record into TextMeshPro rich text for the figures panel. Lines writes one
 * row per figure through Line, with a pale label and the value set at a fixed indent column.
 * Speed, Stability and Turning choose the wording for the cases where a ship has no sail, no hull
 * under water, no rudder or no turning circle. N formats every number with the invariant culture,
 * so the decimal mark is always a point whatever the player's locale.
 */
using System;
using System.Text;
using UnityEngine;
using Color = UnityEngine.Color;

namespace Broadside
{
    /// How the figures read: KwBpFigures's record turned into the lines every
    /// surface shows, and the colours the panel uses.
    static class KwBpFiguresText
    {
        const string Pale = "#DBCCAD";
        const string Indent = "100"; // the value column

        public static string Header(string text) => "<color=#FFB83D>" + text + "</color>";
        public static string Quiet(string text) => "<color=" + Pale + ">" + text + "</color>";

        /// The colour of the note under the picked ship's figures.
        public static Color Note => new Color(1f, 0.72f, 0.24f);

        /// Text shown as it is, protected from tags.
        const string AsText = "</noparse>";
        /// <summary>
        /// Any "&lt;/noparse&gt;" inside the text is removed so it cannot close the wrapper early
        /// and let later tags be parsed; null becomes empty. For example,
        /// "a&lt;/noparse&gt;&lt;b&gt;" is shown literally as "a&lt;b&gt;".
        /// </summary>
        public static string Plain(string text) => "<noparse>" + (text ?? "").Replace(AsText, "") + "</noparse>";

        public static string Lines(KwBpFigures f)
        {
            StringBuilder text = new StringBuilder();
            Line(text, "Size", N(f.Length, 1) + " m by " + N(f.Beam, 1) + " m, "
                + N(f.Depth, 1) + " m deep");
            Line(text, "Top speed", Speed(f.Handling));
            Line(text, "Sails", KwSailWords.Areas(f.Stats.Mix));
            Line(text, "Winds", KwSailWords.Winds(f.Stats.Mix, f.Handling.Closest));
            Line(text, "Draught", N(f.Draught, 2) + " m (waterline "
                + N(f.Waterline, 2) + " m up the hull)");
            Line(text, "Freeboard", N(f.Freeboard, 2) + " m");
            Line(text, "Stability", Stability(f.Stability));
            // Weight is divided by 1000 and labelled tonnes, so 2340 reads "2.3 t empty".
            Line(text, "Weight", N(f.Weight / 1000f, 1) + " t empty");
            Line(text, "Hull health", N(f.Stats.Health, 0));
            Line(text, "Turning", Turning(f));
            Line(text, "Cost", KwBpCost.Words(f.Cost));
            // The no-planking note comes last and has no trailing newline.
            if (!f.Hull)
                text.Append("<color=" + Pale + ">No planking: sized as a small boat.</color>");
            return text.ToString();
        }

        static void Line(StringBuilder text, string name, string figure)
        {
            text.Append("<color=" + Pale + ">" + name + "</color><indent=" + Indent
                + ">" + figure + "</indent>\n");
        }

        static string Speed(KwBpHandling handling)
        {
            // A top speed of zero or less means no sail pulls, so rowing speed is shown instead.
            // The factor 3.6 turns metres per second into km/h: 2 m/s reads "7 km/h".
            if (handling.TopSpeed <= 0)
                return "no sail pulls it: rows at " + N(handling.RowSpeed * 3.6f, 0) + " km/h";
            // Relative is a fraction of the karve's speed: 1.25 reads "125% of a karve's".
            return N(handling.Relative * 100f, 0) + "% of a karve's, "
                + N(handling.TopSpeed * 3.6f, 0) + " km/h";
        }

        static string Stability(KwBpStability stability)
        {
            // Compared by reference, so only the None instance itself takes this branch.
            if (ReferenceEquals(stability, KwBpStability.None)) return "no hull under the water";
            // Any word other than the three named ones falls through to the last colour.
            string colour = stability.Word == "stiff" ? "#A8E08F"
                : stability.Word == "steady" ? "#FFFFFF"
                : stability.Word == "tender" ? "#FFB84D" : "#FF6B5B";
            // A period of zero or less leaves out the roll time.
            return "GM " + N(stability.Height, 2) + " m, <color=" + colour + ">"
                + stability.Word + "</color>" + (stability.Period > 0
                    ? " (" + N(stability.Period, 1) + " s roll)" : "");
        }

        static string Turning(KwBpFigures f)
        {
            // A negative Rudder means no rudder; otherwise Steering 0.85 reads "rudder 85%".
            string rudder = f.Stats.Rudder < 0 ? "no rudder: a third of the push"
                : "rudder " + N(f.Stats.Steering * 100f, 0) + "%";
            // A circle of zero or less reads as oars only.
            return f.Handling.Circle > 0
                ? N(f.Handling.Circle, 0) + " m circle (" + rudder + ")"
                : "under oars only (" + rudder + ")";
        }

        /// Invariant-culture fixed-point.
        public static string N(float value, int decimals) =>
            value.ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture);
    }
}
