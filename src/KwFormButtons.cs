using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Broadside {

    /// <summary>
    /// Header-button field support: a row of <see cref="KwField.Options"/> buttons, the shared index
    /// marked by brass text plus a lifted box (the `ChangelogWindow` view-toggle recipe).
    /// </summary>
    internal static class KwFormButtons {
        private static readonly Color LitText = new Color(1f, 0.72f, 0.24f);
        private static readonly Color LitWood = new Color(1f, 0.86f, 0.62f);
        private const float Gap = 6f;
        private const float FontSize = 15f;

        /// <summary>Builds the whole button row for a buttons field.</summary>
        public static void Make(KwFormKit kit, KwField field, float y, float left) {
            string[] options = field.Options ?? System.Array.Empty<string>();
            int perLine = field.PerLine;
            // Buttons share the space up to x = 452. With left 194, three per line and a 6 gap:
            // (452 - 194 - 12) / 3 = 82 each. PerLine must be at least 1, since at % perLine
            // throws at zero.
            float width = (452f - left - (perLine - 1) * Gap) / perLine;
            for (int at = 0; at < options.Length; at++) {
                // Copied per pass: the lambda must capture this button's index, not the shared
                // loop variable.
                int pressed = at;
                Button button = KwFormCopies.Button(kit.Button, kit.Window, field.Key + at, options[at],
                    FontSize, () => field.Press?.Invoke(pressed));
                float x = left + (at % perLine) * (width + Gap);
                // Each further line sits 42 lower: a 34-high button plus an 8 gap.
                float top = y - (at / perLine) * 42f;
                KwFormCopies.Place((RectTransform)button.transform, x, top, width, 34f);
                // An Index outside the options lights no button.
                if (at == field.Index) {
                    Light(button);
                }
            }
        }

        /// <summary>The current index, lit.</summary>
        private static void Light(Button button) {
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) {
                label.color       = LitText;
                label.fontStyle  |= FontStyles.Bold;
            }
            if (button.targetGraphic != null) {
                button.targetGraphic.color = LitWood;
            }
        }
    }
}
