/*
 * Builds a form window on its own overlay canvas, made once as a sibling of the InventoryGui. The
 * crafting panel's backdrop, heading and braid are copied into it, and the Craft button is copied
 * for OK and Cancel. Show clears any previous window and sizes the new one from the summed line
 * counts of its fields. It adds one KwFormRow per field to a static list that Tab, CommitAll and
 * Tick walk over. Release marks old rows as no longer Live before they are dropped. The window's
 * vertical position is kept in held between openings until Fresh clears it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Broadside
{
    /// <summary>
    /// The window and its fields. A copy of the crafting window is the frame, and the Craft
    /// button is copied for its buttons.
    /// </summary>
    internal static class KwFormView
    {
        /// <summary>
        /// Height given to each line of a field, used both for the window height and for each row's
        /// offset.
        /// </summary>
        public const float Spacing = 42f;

        /// <summary>
        /// Draws over overlay canvases with a lower sorting order.
        /// </summary>
        private const int SortingOrder = 650;
        /// <summary>
        /// The window's anchor sits at this fraction of the canvas width.
        /// </summary>
        private const float Across = 0.72f;
        private const float Top = 76f;
        private const float Bottom = 76f;
        private const float NoteHeight = 44f;
        private const float ButtonWidth = 130f;

        private static readonly Color NoteColour = new Color(1f, 0.72f, 0.24f);

        private static GameObject canvas;
        private static GameObject window;
        private static readonly List<KwFormRow> rows = new List<KwFormRow>();
        private static KwFormRow selected;
        private static TMP_Text note;

        private const float Edge = 20f;

        // Where the last window stood, so the next one opens there too.
        private static float? held;

        public static bool Show(string title, IReadOnlyList<KwField> fields,
                                KwFormValues values, bool noted)
        {
            InventoryGui gui = InventoryGui.instance;
            TMP_InputField template = KwFormBoxes.Template();

            // Returns false without touching any window that is already shown.
            if (gui == null || gui.m_crafting == null || gui.m_craftButton == null || template == null)
            {
                return false;
            }

            Clear();

            GameObject on = canvas != null ? canvas : (canvas = MakeCanvas(gui));

            // The canvas is inactive while children are added, so the window appears only once it
            // is complete.
            on.SetActive(false);
            Build(gui, template, on.transform, title, fields, values, noted);
            on.SetActive(true);

            return true;
        }

        public static bool PointerOver()
        {
            // A null camera is what a screen-space overlay canvas needs for this test.
            return window != null && window.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(
                    (RectTransform)window.transform, ZInput.pointerPosition, null);
        }

        public static void Hide()
        {
            Clear();

            if (canvas != null)
            {
                canvas.SetActive(false);
            }
        }

        /// <summary>
        /// Drops the references without destroying anything, so the next Show makes a fresh canvas.
        /// </summary>
        public static void Forget()
        {
            Release();
            window = null;
            canvas = null;
        }

        public static void FocusFirst()
        {
            // Only number rows take focus; with none, nothing happens.
            rows.Find(row => row.IsNumber)?.Focus();
        }

        public static void Say(string text)
        {
            // The text is set only when it differs.
            if (note != null && note.text != text)
            {
                note.text = text;
            }
        }

        public static void Selected(KwFormRow row)
        {
            selected = row;
        }

        public static void Tab(int direction)
        {
            List<KwFormRow> fields = rows.FindAll(row => row.IsNumber);

            if (fields.Count == 0)
            {
                return;
            }

            // The focused row is taken first, then the row last selected.
            int at = fields.FindIndex(row => row.Focused);

            if (at < 0 && selected != null)
            {
                at = fields.IndexOf(selected);
            }

            if (at >= 0)
            {
                // The current row's value is committed before focus moves on.
                fields[at].Commit();
            }

            // With 3 fields: at 2 with direction +1 gives (2+1+3)%3 = 0, and at 0 with -1 gives 2.
            // Adding Count keeps the sum non-negative. With no current row, +1 starts at the first
            // field and -1 at the last.
            int to = at >= 0 ? (at + direction + fields.Count) % fields.Count
                             : (direction > 0 ? 0 : fields.Count - 1);

            fields[to].Focus();
        }

        public static void CommitAll()
        {
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Commit();
            }
        }

        public static void Tick()
        {
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Tick();
            }
        }

        private static void Clear()
        {
            Release();

            if (window != null)
            {
                // Destroy acts at the end of the frame, so the window is hidden at once.
                window.SetActive(false);
                UnityEngine.Object.Destroy(window);
            }

            window = null;
        }

        // A controller's rows would edit a window that was put away, so they let go.
        private static void Release()
        {
            foreach (KwFormRow row in rows)
            {
                row.Live = false;
            }

            rows.Clear();
            selected = null;
            note = null;
        }

        private static GameObject MakeCanvas(InventoryGui gui)
        {
            GameObject on = new GameObject("KW_Form", typeof(RectTransform));
            on.SetActive(false);
            on.layer = gui.gameObject.layer;
            // Parented beside the InventoryGui rather than inside it.
            on.transform.SetParent(gui.transform.parent, false);

            Canvas canvas = on.AddComponent<Canvas>();
            Canvas other = gui.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;

            if (other != null)
            {
                // Copies the inventory canvas's shader channels and scale mode where those exist.
                canvas.additionalShaderChannels = other.additionalShaderChannels;
            }

            CanvasScaler scaler = on.AddComponent<CanvasScaler>();
            CanvasScaler copy = gui.GetComponent<CanvasScaler>();

            if (copy != null)
            {
                scaler.uiScaleMode = copy.uiScaleMode;
            }

            on.AddComponent<GraphicRaycaster>();
            on.AddComponent<GuiScaler>();
            on.AddComponent<KwFormTicker>();

            return on;
        }

        private static void Build(InventoryGui gui, TMP_InputField template, Transform on,
                                  string title, IReadOnlyList<KwField> fields,
                                  KwFormValues values, bool noted)
        {
            int lines = 0;

            foreach (KwField field in fields)
            {
                lines += field.Lines;
            }

            // Three field lines with a note give 76 + 3 × 42 + 44 + 76 = 322.
            float height = Top + lines * Spacing + (noted ? NoteHeight : 0f) + Bottom;
            RectTransform copy = KwFormCopies.Rect("Window", on);

            Pin(copy, on, height);

            copy.sizeDelta = new Vector2(480f, height);
            window = copy.gameObject;

            Backdrop(gui.m_crafting, copy);

            KwFormKit kit = new KwFormKit(copy, Heading(gui.m_crafting, copy, title),
                                          gui.m_craftButton, template);

            float y = Top;

            foreach (KwField field in fields)
            {
                // y runs down from the window's top edge, so each row is placed at -y.
                rows.Add(KwFormRow.Make(kit, field, values, -y));
                y += field.Lines * Spacing;
            }

            // The note starts just below the last field.
            note = noted ? Note(kit, y) : null;

            Footer(kit, height);
        }

        // The next window opens at its default place again.
        public static void Fresh()
        {
            held = null;
        }

        private static void Pin(RectTransform frame, Transform on, float height)
        {
            // With a top pivot, anchoredPosition.y is how far the window's top sits above the
            // canvas's vertical centre.
            frame.anchorMin = frame.anchorMax = new Vector2(Across, 0.5f);
            frame.pivot = new Vector2(0.5f, 1f);

            // Uses half the canvas height, or 540 while the canvas has no height yet.
            float half = (on as RectTransform)?.rect.height > 0f
                       ? ((RectTransform)on).rect.height / 2f : 540f;

            // With half 540 and height 322, the first window gets y = 161, kept within -198 to
            // 520. This leaves 20 units at the bottom and top. Min is applied last, so a window
            // taller than the canvas keeps its top inside.
            float y = Mathf.Min(Mathf.Max(held ?? height / 2f, height - half + Edge), half - Edge);
            // Stored so that the next window opens at the same height.
            held = y;
            frame.anchoredPosition = new Vector2(0f, y);
        }

        // The note, below the fields.
        private static TMP_Text Note(KwFormKit kit, float y)
        {
            TMP_Text text = KwFormCopies.Text(kit.Title, kit.Window, "Note", 15f,
                                              TextAlignmentOptions.Center);
            text.textWrappingMode = TextWrappingModes.Normal;
            text.color = NoteColour;
            KwFormCopies.Place(text.rectTransform, 28f, -y, 424f, NoteHeight);

            return text;
        }

        private static void Backdrop(RectTransform crafting, RectTransform frame)
        {
            Transform darken = crafting.Find("Darken");

            // Darken and the background are each copied only when the crafting panel has them.
            if (darken != null)
            {
                KwFormCopies.Fill((RectTransform)KwFormCopies.Copy(darken, frame, "Darken").transform, -50f);
            }

            Transform bkg = crafting.Find("Bkg");

            if (bkg != null)
            {
                KwFormCopies.Fill((RectTransform)KwFormCopies.Copy(bkg, frame, "Bkg").transform, 0f);
            }
        }

        private static TMP_Text Heading(RectTransform crafting, RectTransform frame, string title)
        {
            TMP_Text text = KwFormCopies.Text(crafting.Find("topic").GetComponent<TMP_Text>(),
                                              frame, "Title", 26f, TextAlignmentOptions.Center);
            KwFormCopies.Place(text.rectTransform, 0f, -12f, 480f, 40f);
            text.text = title;

            Transform braid = crafting.Find("BraidLineHorisontalMedium");

            // Without the braid, the heading stands alone.
            if (braid == null)
            {
                return text;
            }

            RectTransform bar = KwFormCopies.Copy(braid, frame, "Braid").transform as RectTransform;
            KwFormCopies.Place(bar, 80f, -52f, 320f, 12f);

            return text;
        }

        private static void Footer(KwFormKit kit, float height)
        {
            const float middle = 240f;
            // The buttons' row sits 62 units above the window's bottom edge.
            float y = -(height - 62f);

            Component ok = KwFormCopies.Button(kit.Button, kit.Window, "OK", "OK", 17f,
                                               KwForm.Ok);
            // 240 is the middle of the 480-wide window: OK at 102 and Cancel at 248, each 130
            // wide, leave 16 between them.
            KwFormCopies.Place(ok.transform as RectTransform,
                               middle - ButtonWidth - 8f, y, ButtonWidth, 40f);

            Component cancel = KwFormCopies.Button(kit.Button, kit.Window, "Cancel", "Cancel", 17f,
                                                   KwForm.Close);
            KwFormCopies.Place(cancel.transform as RectTransform,
                               middle + 8f, y, ButtonWidth, 40f);
        }
    }

    /// <summary>
    /// The crafting window's own things.
    /// </summary>
    internal sealed class KwFormKit
    {
        public KwFormKit(RectTransform window, TMP_Text title, Button button, TMP_InputField field)
        {
            Window = window;
            Title = title;
            Button = button;
            Field = field;
        }

        public RectTransform Window { get; }

        public TMP_Text Title { get; }

        public Button Button { get; }

        public TMP_InputField Field { get; }
    }
}
