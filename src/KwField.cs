using System;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// One row of KwForm's window: a number between bounds, a choice among words, or a row of buttons.
    /// </summary>
    public sealed class KwField
    {
        /// <summary>How many buttons a row of buttons lays out per line.</summary>
        public int PerLine { get; private set; } = 1;

        private KwField(string key, string label, string unit, string[] options)
        {
            Key = key ?? "";
            Label = label ?? "";
            Unit = unit ?? "";
            Options = options;
        }

        /// <summary>How the caller finds this row in KwFormValues.</summary>
        public string Key { get; }
        /// <summary>The name on the row.</summary>
        public string Label { get; }
        /// <summary>The unit shown after a number; empty leaves it bare.</summary>
        public string Unit { get; }
        /// <summary>The current value of a number; meaningless for choices and buttons.</summary>
        public float Value { get; private set; }
        /// <summary>The bottom of a number.</summary>
        public float Min { get; private set; }
        /// <summary>The top of a number.</summary>
        public float Max { get; private set; }
        /// <summary>The stride a number snaps to; 0 for none.</summary>
        public float Step { get; private set; }
        /// <summary>The labels of a choice or a row of buttons; null for a number.</summary>
        public string[] Options { get; }
        /// <summary>The selected label of a choice, or the lit button of a row of buttons.</summary>
        public int Index { get; private set; }
        /// <summary>A row whose Options are a choice rather than buttons.</summary>
        public bool IsChoice
        {
            get { return Options != null && Press == null; }
        }
        /// <summary>Told the index of the button the player presses; null for a number and a choice.</summary>
        public Action<int> Press { get; private set; }
        /// <summary>A row of buttons.</summary>
        public bool IsButtons
        {
            get { return Press != null; }
        }
        /// <summary>How many lines the row takes: one, or for a row of buttons as many as PerLine to a line needs.</summary>
        public int Lines
        {
            // Ceiling division: 5 buttons at 4 to a line take 2 lines; no buttons still take 1.
            get { return IsButtons ? Mathf.Max(1, (Options.Length + PerLine - 1) / PerLine) : 1; }
        }
        /// <summary>Decimals a number is shown and rounded with, from Step when there is one, else three.</summary>
        internal int Decimals { get; private set; }
        /// <summary>How far one nudge moves a number: Step, or one unit of the last decimal shown.</summary>
        internal float Nudge {
            // With no step and three decimals one nudge is 0.001.
            get { return Step > 0f ? Step : Mathf.Pow(10f, -Decimals); }
        }

        /// <summary>
        /// A number between the bounds, snapped to step when step is positive. Bounds may come the wrong way
        /// round: the lesser one is taken for the bottom. The value is rounded to the decimals the step needs.
        /// </summary>
        public static KwField Number(string key, string label, float value, float min, float max, float step, string unit = "m")
        {
            KwField field = new KwField(key, label, unit, null);
            // Bounds 5 and 1 give Min 1 and Max 5.
            field.Min = Mathf.Min(min, max);
            field.Max = Mathf.Max(min, max);
            // A zero or negative step means no snapping.
            field.Step = step > 0f ? step : 0f;
            field.Decimals = DecimalsOf(field.Step);
            // Snap needs Min, Max, Step and Decimals set, so it comes last.
            field.Value = field.Snap(value);
            return field;
        }

        /// <summary>One of a handful of words, starting at index, clamped to the options.</summary>
        public static KwField Choice(string key, string label, string[] options, int index)
        {
            string[] words = options ?? Array.Empty<string>();
            return new KwField(key, label, "", words)
            {
                Index = words.Length == 0 ? 0 : Mathf.Clamp(index, 0, words.Length - 1),
            };
        }

        /// <summary>A row of buttons, perLine to a line, with the lit one and what a press tells the caller.</summary>
        public static KwField Buttons(string key, string label, string[] buttons, int lit, Action<int> press, int perLine = 4)
        {
            string[] words = buttons ?? Array.Empty<string>();
            // A null press becomes a no-op so the row still counts as buttons rather than a
            // choice.
            KwField field = new KwField(key, label, "", words) { Index = lit, Press = press ?? (_ => { }) };
            field.PerLine = Mathf.Max(1, perLine);
            return field;
        }

        /// <summary>The value snapped to the step, clamped to the bounds and rounded to Decimals; NaN becomes Min.</summary>
        internal float Snap(float value)
        {
            if (float.IsNaN(value))
                value = Min;
            if (Step > 0f)
                value = Mathf.Round(value / Step) * Step;
            // Clamping after snapping keeps the bounds exact even when they are not on the step.
            value = Mathf.Clamp(value, Min, Max);
            // Rounding takes out float error from the multiply, e.g. 0.1 × 3 shown as 0.3.
            return (float)Math.Round(value, Decimals);
        }

        /// <summary>How a number is written in the box, with Decimals decimals.</summary>
        internal string Show(float value)
        {
            return value.ToString("F" + Decimals, CultureInfo.InvariantCulture);
        }

        /// <summary>A reading of a typed number, accepting a comma for the decimal point; false when it is not a finite number.</summary>
        internal static bool TryRead(string text, out float value)
        {
            // "1,5" reads as 1.5; thousands separators are not accepted.
            string trimmed = (text ?? "").Trim().Replace(',', '.');
            const NumberStyles styles = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
            return float.TryParse(trimmed, styles, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>The fewest decimals, up to four, that show the step exactly; three when there is no step.</summary>
        private static int DecimalsOf(float step)
        {
            if (step <= 0f)
                return 3;
            for (int decimals = 0; decimals < 4; decimals++)
            {
                // Step 0.25 gives 2 decimals; step 0.5 gives 1; step 0.00001 hits the cap of 4.
                float scaled = step * Mathf.Pow(10f, decimals);
                // The 0.001 tolerance absorbs float error such as 0.1 × 10 not being exactly 1.
                if (Mathf.Abs(scaled - Mathf.Round(scaled)) < 0.001f)
                    return decimals;
            }
            return 4;
        }
    }
}
