/*
 * Builds form input widgets by copying the build menu's search field. Template reads that field
 * from the HUD's build UI by reflection and returns null when the HUD, the build UI or the field
 * is missing. Number clones the template, swaps every event for a fresh empty one so the copy
 * starts with no listeners, limits it to one short line and styles it. Choice builds a separate
 * clickable box that takes its sprite and colour from the template and centres a label on it.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Broadside {

    /// <summary>
    /// Input widgets: number entry (StringListView's field look) and a one-button choice cycle
    /// (CategorySelect's recipe).
    /// </summary>
    internal static class KwFormBoxes {
        /// <summary>
        /// The search field is private, so it is read through reflection. If the field is not found
        /// this is null, and Template then returns null.
        /// </summary>
        private static readonly FieldInfo SearchField = AccessTools.Field(typeof(BuildUi), "m_searchField");

        /// <summary>
        /// Shared by the number text and the choice label, so both kinds of box show text at the
        /// same size.
        /// </summary>
        private const float FontSize = 18f;

        /// <summary>Finds the search field, the source of every input these boxes use.</summary>
        public static TMP_InputField Template() {
            BuildUi buildUi = Hud.instance != null ? Hud.instance.m_buildUi : null;
            if (buildUi == null) { return null; }
            return SearchField?.GetValue(buildUi) as TMP_InputField;
        }

        /// <summary>A copy of the template, cleaned down into a plain boxed entry under parent.</summary>
        public static TMP_InputField Number(TMP_InputField template, Transform parent, string name) {
            TMP_InputField field = KwFormCopies.Copy(template, parent, name).GetComponent<TMP_InputField>();
            // Each event gets a new empty instance, so no listener carried over by the copy can
            // fire on input.
            field.onValueChanged = new TMP_InputField.OnChangeEvent();
            field.onEndEdit      = new TMP_InputField.SubmitEvent();
            field.onSubmit       = new TMP_InputField.SubmitEvent();
            field.onSelect       = new TMP_InputField.SelectionEvent();
            field.onDeselect     = new TMP_InputField.SelectionEvent();
            field.lineType        = TMP_InputField.LineType.SingleLine;
            // No built-in filter is set here; callers attach their own per-character rule.
            field.characterValidation = TMP_InputField.CharacterValidation.None;
            // Ten characters is the most the box accepts.
            field.characterLimit  = 10;
            field.richText        = false;
            field.onFocusSelectAll = true;
            field.restoreOriginalTextOnEscape = true;
            // With navigation off, arrow keys and Tab do not move focus to another control.
            field.navigation = new Navigation { mode = Navigation.Mode.None };
            Look(field);
            return field;
        }

        /// <summary>StringListView's field look: boxed, centred, a bright caret.</summary>
        private static void Look(TMP_InputField field) {
            field.customCaretColor = true;
            field.caretColor       = Color.white;
            field.caretWidth       = 2;
            field.selectionColor   = new Color(1f, 0.75f, 0.35f, 0.45f);
            if (field.textViewport != null) {
                // Insets the text 6 units from each side and 2 from the top and bottom.
                field.textViewport.offsetMin = new Vector2(6f, 2f);
                field.textViewport.offsetMax = new Vector2(-6f, -2f);
            }
            if (field.textComponent != null) {
                Centred(field.textComponent);
            }
            // The placeholder is blanked, so an empty box shows nothing.
            if (field.placeholder is TMP_Text markText) {
                markText.text = "";
            }
        }

        /// <summary>The one-click choice button (CategorySelect's recipe): the template's box colour but no blue.</summary>
        public static RectTransform Choice(TMP_InputField template, TMP_Text font, Transform parent,
                                           string name, System.Action click) {
            RectTransform root = KwFormCopies.Rect(name, parent);

            Image box = root.gameObject.AddComponent<Image>();
            Image templateBox = template.GetComponent<Image>();
            if (templateBox != null) {
                box.sprite = templateBox.sprite;
                box.type   = templateBox.type;
                box.color  = templateBox.color;
            } else {
                // Used only when the template has no Image: a translucent black box.
                box.color = new Color(0f, 0f, 0f, 0.55f);
            }

            Button button = root.gameObject.AddComponent<Button>();
            button.targetGraphic = box;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() => KwFormCopies.Clicked(name, click));

            TMP_Text text = KwFormCopies.Text(font, root, "Text", FontSize, TextAlignmentOptions.Center);
            KwFormCopies.Fill(text.rectTransform, 4f);
            text.color = Color.white;
            return root;
        }

        private static void Centred(TMP_Text text) {
            // Auto-sizing is turned off so the fixed size of 18 always applies.
            text.enableAutoSizing = false;
            text.fontSize         = FontSize;
            text.alignment        = TextAlignmentOptions.Center;
            text.color            = Color.white;
            text.richText         = false;
        }
    }
}
