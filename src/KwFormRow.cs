using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Broadside {

    /// <summary>
    /// One row of the admin form: label, then a number field with its steppers and units, or a
    /// choice box. Number rows write the <see cref="KwFormValues"/> as you type; choice boxes apply at
    /// once.
    /// </summary>
    internal sealed class KwFormRow {
        // Between the panel margin and the label: the label sits 28px from the inner edge.
        public const float Margin = 28f;
        // Everything right of the label column, so rows without one align with these.
        public const float Controls = 194f;
        public const float Height = 34f;
        public const float Width = 480f;

        private const float LabelLeft  = 28f;
        private const float LabelWidth = 160f;
        private const float Small = 34f;
        private const float Box   = 130f;
        private const float UnitWidth = 46f;

        // left column: label, a small "−" next to the box
        private const float LeftButton = Controls;
        private const float BoxLeft    = 232f;
        // right column: units after the box, a small "+" before the units
        private const float RightButton = 366f;
        private const float UnitLeft    = 406f;

        /// <summary>
        /// Either '.' or ',' counts as the decimal separator, and only one of them may appear in a
        /// line.
        /// </summary>
        private static readonly char[] Separators = { '.', ',' };
        private static readonly TMP_InputField.OnValidateInput Unsigned =
            (string text, int at, char added) => Accept(text, at, added, false);
        private static readonly TMP_InputField.OnValidateInput Signed =
            (string text, int at, char added) => Accept(text, at, added, true);

        private readonly KwField field;
        private readonly KwFormValues values;
        public bool Live { get; set; } = true;
        private TMP_InputField input;
        private TMP_Text option;
        private float number;
        private int index;
        private bool wasFocused;

        private KwFormRow(KwField field, KwFormValues values) {
            this.field  = field;
            this.values = values;
        }

        /// <summary>True for a number row; false for a choice.</summary>
        public bool IsNumber => input != null;

        /// <summary>True while this row's box has the keyboard focus.</summary>
        public bool Focused => input != null && input.isFocused;

        /// <summary>Builds one row's widgets at <paramref name="y"/>.</summary>
        public static KwFormRow Make(KwFormKit kit, KwField field, KwFormValues values, float y) {
            KwFormRow row = new KwFormRow(field, values);
            if (field.Label.Length > 0) {
                Words(kit, "Label", field.Label, LabelLeft, y, LabelWidth);
            }
            if (field.IsButtons) {
                // A buttons field with no words starts at the form's left edge, not empty space.
                KwFormButtons.Make(kit, field, y, field.Label.Length > 0 ? Controls : LabelLeft);
            } else if (field.IsChoice) {
                row.BuildChoice(kit, y);
            } else {
                row.BuildNumber(kit, y);
            }
            return row;
        }

        /// <summary>Puts the keyboard in this row's box (the form's lead field, on entry).</summary>
        public void Focus() {
            if (input != null) {
                input.ActivateInputField();
            }
        }

        /// <summary>
        /// Per-frame: keeps the input rule fitted to the field's range (a minus sign only where negatives
        /// are allowed), and commits the line when the keyboard leaves, whatever path took it there.
        /// </summary>
        public void Tick() {
            if (input == null) {
                return;
            }
            // Checked every frame, so a change to Min swaps the rule without rebuilding the row.
            TMP_InputField.OnValidateInput want = field.Min < 0f ? Signed : Unsigned;
            if (input.onValidateInput != want) {
                input.onValidateInput = want;
            }
            bool focused = input.isFocused;
            // Commits on the frame focus is lost, even if neither end-edit nor deselect fired.
            // Repeat commits are harmless because Set ignores an unchanged value.
            if (wasFocused && !focused) {
                Commit();
            }
            wasFocused = focused;
        }

        /// <summary>
        /// Tidies the line when entry ends: a readable line becomes the snapped number, and the box is
        /// rewritten to show the current value.
        /// </summary>
        public void Commit() {
            if (input == null) {
                return;
            }
            // An unreadable line changes nothing; the box is just rewritten to the current number.
            if (KwField.TryRead(input.text, out float value)) {
                Set(field.Snap(value));
            }
            string shown = field.Show(number);
            if (input.text != shown) {
                // Without notify, so the rewrite doesn't come back through Typed as fresh input.
                input.SetTextWithoutNotify(shown);
            }
        }

        /// <summary>A mouse wheel turn spins this number (up adds a nudge; Shift takes a whole one).</summary>
        public void Wheel(int direction) {
            Run(() => Step(direction));
        }

        /// <summary>The number box, its steppers, and the unit words.</summary>
        private void BuildNumber(KwFormKit kit, float y) {
            number = values.Number(field.Key);

            SmallButton(kit, "Less", "-", LeftButton, y, () => Step(-1));

            input = KwFormBoxes.Number(kit.Field, kit.Window, "Number");
            KwFormCopies.Place((RectTransform)input.transform, BoxLeft, y, Box, Height);
            input.SetTextWithoutNotify(field.Show(number));
            input.onValidateInput      = field.Min < 0f ? Signed : Unsigned;
            // Every handler goes through Run: nothing happens once Live is false, and KwForm.Safe
            // wraps the call.
            input.onValueChanged.AddListener(text => Run(() => Typed(text)));
            input.onEndEdit.AddListener(_ => Run(Commit));
            input.onDeselect.AddListener(_ => Run(Commit));
            input.onSelect.AddListener(_ => Run(() => KwFormView.Selected(this)));

            KwFormWheel wheel = input.gameObject.AddComponent<KwFormWheel>();
            wheel.Row = this;

            SmallButton(kit, "More", "+", RightButton, y, () => Step(1));

            Words(kit, "Unit", field.Unit, UnitLeft, y, UnitWidth);
        }

        private void BuildChoice(KwFormKit kit, float y) {
            // Throws if the values hold no choice under this key.
            index = values.ChoiceIndex(field.Key);
            SmallButton(kit, "Previous", "<", LeftButton, y, () => Cycle(-1));

            RectTransform cycle = KwFormBoxes.Choice(kit.Field, kit.Title, kit.Window, "Option", () => Cycle(1));
            KwFormCopies.Place(cycle, BoxLeft, y, Box, Height);
            option = cycle.GetComponentInChildren<TMP_Text>(true);

            SmallButton(kit, "Next", ">", RightButton, y, () => Cycle(1));
            ShowOption();
        }

        /// <summary>Keeps a complete reading as you type; an incomplete one waits for the commit.</summary>
        private void Typed(string text) {
            if (KwField.TryRead(text, out float value)) {
                Set(field.Snap(value));
            }
        }

        /// <summary>Spins the number one step (Shift steps) and writes the spun figure into the line.</summary>
        private void Step(int direction) {
            if (input == null) {
                return;
            }
            bool coarse = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
            // With Nudge 0.1 and number 2.5, a step up gives Snap(2.6); with Shift held it gives
            // Snap(3.5).
            Set(field.Snap(number + direction * (coarse ? 1f : field.Nudge)));
            input.SetTextWithoutNotify(field.Show(number));
        }

        private void Set(float value) {
            // Exact compare. An equal value skips the write and KwForm.Changed, so typing, wheel
            // and commit don't report one change twice.
            if (value == number) {
                return; // a round trip already heard this line
            }
            number = value;
            values.SetNumber(field.Key, value);
            KwForm.Changed();
        }

        private void Cycle(int direction) {
            int count = field.Options?.Length ?? 0;
            // With fewer than two options there is nothing to cycle to.
            if (count < 2) {
                return;
            }
            // C# % keeps the dividend's sign, hence the second pass. Index 0, direction -1, count
            // 3: (-1 % 3 + 3) % 3 = 2.
            index = (((index + direction) % count) + count) % count;
            values.SetIndex(field.Key, index);
            ShowOption();
            KwForm.Changed();
        }

        private void ShowOption() {
            string[] options = field.Options ?? System.Array.Empty<string>();
            if (option != null) {
                option.text = index >= 0 && index < options.Length ? options[index] : "";
            }
        }

        private void Run(Action action) {
            if (Live) {
                KwForm.Safe("Broadside form " + field.Key, action);
            }
        }

        /// <summary>One typed character: digits, one decimal separator, "-" only when signed and first.</summary>
        private static char Accept(string text, int at, char added, bool signed) {
            if (added >= '0' && added <= '9') {
                return added;
            }
            if ((added == '.' || added == ',') && text.IndexOfAny(Separators) < 0) {
                return added;
            }
            // A minus is allowed only as the first character and only when the line has none yet.
            if (signed && added == '-' && at == 0 && text.IndexOf('-') < 0) {
                return added;
            }
            // Returning '\0' tells the input field to drop the character.
            return '\0';
        }

        private static void Words(KwFormKit kit, string name, string words, float x, float y, float width) {
            TMP_Text text = KwFormCopies.Text(kit.Title, kit.Window, name, 18f, TextAlignmentOptions.MidlineLeft);
            text.color = KwFormCopies.Pale;
            text.text  = words;
            KwFormCopies.Place(text.rectTransform, x, y, width, Height);
        }

        private static void SmallButton(KwFormKit kit, string name, string label, float x, float y, Action click) {
            Button button = KwFormCopies.Button(kit.Button, kit.Window, name, label, 20f, click);
            KwFormCopies.Place((RectTransform)button.transform, x, y, Small, Small);
        }
    }

    /// <summary>Mouse wheel over a number box spins it: up raises, down lowers (Shift for a whole step).</summary>
    internal sealed class KwFormWheel : MonoBehaviour, IScrollHandler {
        public KwFormRow Row;

        public void OnScroll(PointerEventData eventData) {
            // Null event data counts as no turn. Only the sign of the delta matters, so one event
            // is one step.
            float turn = eventData?.scrollDelta.y ?? 0f;
            if (Row != null && turn != 0f) {
                Row.Wheel(turn > 0f ? 1 : -1);
            }
        }
    }

    /// <summary>
    /// Lets keys typed into a form's number box reach the box: while the form takes the keys, the
    /// inventory control is reset before the inventory reads it.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class KwFormInventoryKey {
        [HarmonyPrefix]
        private static void Prefix() {
            // The prefix runs before InventoryGui.Update, so clearing the inventory control here
            // stops the key toggling the inventory while the form takes keys.
            if (KwForm.TakesKeys && ZInput.instance != null) {
                ZInput.ResetButtonStatus("Inventory");
            }
        }
    }

    /// <summary>
    /// <see cref="TextInput.IsVisible"/> is the game's claim that text entry owns the keyboard; while the
    /// form takes the keys, it reports visible so typed letters don't drive the game.
    /// </summary>
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    internal static class KwFormTyping {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result) {
            // Only ever raises the result to true; the game's own true passes through untouched.
            if (!__result && KwForm.TakesKeys) {
                __result = true;
            }
        }
    }
}
