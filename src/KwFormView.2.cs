using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Broadside;

/// <summary>The popup as a screen of its own over the crafting window: key art backing,
/// title heading, a row per field, a note while it waits, and OK or Cancel. Its canvas is a
/// sibling of the inventory's and sorted above it, and a screen too short for it is climbed
/// rather than the rows squeezed together.</summary>
internal static class KwFormView
{
    /// <summary>
    /// Height of one line of a row; a field taking two lines takes twice this, both in the frame's
    /// height and in where the next row starts.
    /// </summary>
    public const float Spacing = 42f;
    /// <summary>
    /// Higher than the inventory canvas's order so the popup draws over the crafting window it sits
    /// beside.
    /// </summary>
    private const int SortingOrder = 650;

    // Where across the screen the frame is anchored.
    private const float Across = 0.72f;
    // From the top edge of the frame to the top of the first row, so the groups keep their
    // places as they grow, and from the last row to the buttons.
    private const float Top = 76f;
    private const float Bottom = 76f;
    private const float NoteHeight = 44f;

    /// <summary>
    /// An amber tint so the note reads apart from the row labels copied from the same heading.
    /// </summary>
    private static readonly Color NoteColour = new(1f, 0.72f, 0.24f);
    private const float ButtonWidth = 130f;

    private static readonly List<KwFormRow> rows = new();
    private static GameObject canvas;
    private static GameObject window;
    private static KwFormRow selected;
    private static TMP_Text note;
    private static float? held;
    private const float Edge = 20f;

    /// <summary>
    /// Returns false and builds nothing when the inventory, its crafting panel, its craft button or
    /// the input template is missing, so the caller can fall back.
    /// </summary>
    public static bool Show(string title, IReadOnlyList<KwField> fields, KwFormValues values, bool noted)
    {
        var gui = InventoryGui.instance;
        var template = KwFormBoxes.Template();

        if (gui == null || gui.m_crafting == null || gui.m_craftButton == null || template == null)
        {
            return false;
        }

        Clear();
        // The canvas is made once and kept; only the frame under it is rebuilt per Show.
        var layer = canvas != null ? canvas : canvas = MakeCanvas(gui);
        // Kept inactive while the rows are built so nothing draws or takes input half made.
        layer.SetActive(false);

        Build(gui, template, layer.transform, title, fields, values, noted);
        layer.SetActive(true);
        return true;
    }

    /// <summary>Over the frame now, for the swallowing half of the gate.</summary>
    public static bool PointerOver() => window != null && window.activeInHierarchy &&
        RectTransformUtility.RectangleContainsScreenPoint(window.transform as RectTransform, ZInput.pointerPosition, null);

    public static void Hide()
    {
        Clear();
        if (canvas != null)
        {
            canvas.SetActive(false);
        }
    }

    /// <summary>Gone for good on a scene change, so a stale reference cannot match again.</summary>
    public static void Forget()
    {
        Release();
        window = null;
        canvas = null;
    }

    /// <summary>
    /// Only number rows take focus; with none, nothing is focused.
    /// </summary>
    public static void FocusFirst() => rows.Find(row => row.IsNumber)?.Focus();

    public static void Say(string text)
    {
        if (note != null && note.text != text)
        {
            note.text = text;
        }
    }

    public static void Selected(KwFormRow row) => selected = row;

    /// <summary>
    /// Moves focus among number rows only, committing the one being left first so its typed text is
    /// not lost on the jump.
    /// </summary>
    public static void Tab(int direction)
    {
        var numbers = rows.FindAll(row => row.IsNumber);

        if (numbers.Count == 0)
        {
            return;
        }

        var current = numbers.FindIndex(row => row.Focused);

        // A row that lost focus on a click is still found through the last one selected.
        if (current < 0 && selected != null)
        {
            current = numbers.IndexOf(selected);
        }

        if (current >= 0)
        {
            numbers[current].Commit();
        }

        // Wraps both ways: with 3 rows, index 0 and direction -1 gives (0 - 1 + 3) % 3 = 2. With
        // nothing current, forward starts at the first row and back at the last.
        var next = current >= 0 ? (current + direction + numbers.Count) % numbers.Count : direction > 0 ? 0 : numbers.Count - 1;
        numbers[next].Focus();
    }

    public static void CommitAll()
    {
        for (var i = 0; i < rows.Count; ++i)
        {
            rows[i].Commit();
        }
    }

    public static void Tick()
    {
        for (var i = 0; i < rows.Count; ++i)
        {
            rows[i].Tick();
        }
    }

    private static void Clear()
    {
        Release();

        if (window != null)
        {
            // Deactivated before Destroy, which only takes effect at the end of the frame, so the
            // old frame stops drawing and taking clicks at once.
            window.SetActive(false);
            UnityEngine.Object.Destroy(window);
        }

        // Cleared even when already null so PointerOver never tests a destroyed frame.
        window = null;
    }

    /// <summary>Cut loose from the clones before they go, so the ticking above stops asking
    /// rows that are about to be destroyed.</summary>
    private static void Release()
    {
        foreach (var row in rows)
        {
            row.Live = false;
        }

        rows.Clear();
        selected = null;
        note = null;
    }

    private static GameObject MakeCanvas(InventoryGui gui)
    {
        var go = new GameObject("KW_Form", typeof(RectTransform));
        go.SetActive(false);
        go.layer = gui.gameObject.layer;
        // A sibling of the inventory under the same parent, so it shares the same screen space
        // without being hidden with the inventory.
        go.transform.SetParent(gui.transform.parent, false);

        var target = go.AddComponent<Canvas>();
        var stock = gui.GetComponent<Canvas>();
        target.renderMode = RenderMode.ScreenSpaceOverlay;
        target.sortingOrder = SortingOrder;
        if (stock != null)
        {
            // Copied so the TextMeshPro text cloned from the stock panel gets the shader channels
            // it needs.
            target.additionalShaderChannels = stock.additionalShaderChannels;
        }

        var scaler = go.AddComponent<CanvasScaler>();
        var stockScaler = gui.GetComponent<CanvasScaler>();
        if (stockScaler != null)
        {
            scaler.uiScaleMode = stockScaler.uiScaleMode;
        }

        go.AddComponent<GraphicRaycaster>();
        go.AddComponent<GuiScaler>();
        go.AddComponent<KwFormTicker>();
        return go;
    }

    private static void Build(InventoryGui gui, TMP_InputField template, Transform on, string title, IReadOnlyList<KwField> fields, KwFormValues values, bool noted)
    {
        var rowCount = 0;

        foreach (var item in fields)
        {
            rowCount += item.Lines;
        }

        var noteHeight = noted ? NoteHeight : 0f;
        // Example: three one-line fields with a note give 76 + 126 + 44 + 76 = 322.
        var height = Top + (rowCount * Spacing) + noteHeight + Bottom;

        // Built in place rather than as a copy of the panel below: only the key art and the
        // heading are wanted from it, and everything else would need deleting first.
        var frame = KwFormCopies.Rect("Window", on);
        Pin(frame, on, height);
        frame.sizeDelta = new Vector2(480f, height);
        window = frame.gameObject;

        Backdrop(gui.m_crafting, frame);
        var titleText = Heading(gui.m_crafting, frame, title);

        var kit = new KwFormKit(frame, titleText, gui.m_craftButton, template);

        var top = Top;

        foreach (var item in fields)
        {
            // Rows are placed downward from the frame top, hence the negative offset.
            rows.Add(KwFormRow.Make(kit, item, values, -top));
            top += item.Lines * Spacing;
        }

        // The note sits right below the last row, in the space the height set aside for it.
        note = noted ? Note(kit, top) : null;
        Footer(kit, height);
    }

    /// <summary>The climb hangs on where the last one stopped, so a fresh batch starts it
    /// over; without this a second dialog opens where the first one left off.</summary>
    public static void Fresh() => held = null;

    /// <summary>Anchored at a fixed fraction across and the middle down, with its top held
    /// where the last batch put it, or else half its height above the middle. It is raised
    /// far enough to keep its bottom on screen, but never so far that its top leaves it.</summary>
    private static void Pin(RectTransform frame, Transform on, float height)
    {
        frame.anchorMin = frame.anchorMax = new Vector2(Across, 0.5f);
        frame.pivot = new Vector2(0.5f, 1f);

        var screen = on as RectTransform;
        // Falls back to 1080 before the canvas has a laid out size.
        var size = screen != null && screen.rect.height > 0f ? screen.rect.height : 1080f;
        var half = size / 2f;
        var wanted = held ?? height / 2f;
        // Clamped so the bottom stays Edge above the screen bottom, then so the top stays Edge
        // below the screen top; the top bound wins when both cannot hold. Example on 1080: a 900
        // tall frame wanted at 450 is raised to 900 - 540 + 20 = 380? No, held at max(450, 380) =
        // 450, then capped at 520, giving 450.
        var room = Mathf.Min(Mathf.Max(wanted, height - half + Edge), half - Edge);
        held = room;
        frame.anchoredPosition = new Vector2(0f, room);
    }

    private static TMP_Text Note(KwFormKit kit, float y)
    {
        var text = KwFormCopies.Text(kit.Title, kit.Window, "Note", 15f, TextAlignmentOptions.Center);
        text.textWrappingMode = TextWrappingModes.Normal;
        text.color = NoteColour;
        KwFormCopies.Place(text.rectTransform, 28f, -y, 424f, NoteHeight);
        return text;
    }

    private static void Backdrop(RectTransform crafting, RectTransform frame)
    {
        var darken = crafting.Find("Darken");

        if (darken != null)
        {
            // The darkening copy is spread 50 past the frame on every side; the art backing fills
            // it exactly.
            KwFormCopies.Fill(KwFormCopies.Copy(darken, frame, "Darken").transform as RectTransform, -50f);
        }

        var bkg = crafting.Find("Bkg");

        if (bkg != null)
        {
            KwFormCopies.Fill(KwFormCopies.Copy(bkg, frame, "Bkg").transform as RectTransform, 0f);
        }
    }

    /// <summary>The stock recipe heading, copied at its own size, with the braid under it
    /// when the panel has one.</summary>
    private static TMP_Text Heading(RectTransform crafting, RectTransform frame, string title)
    {
        // Throws if the crafting panel has no child named topic.
        var template = crafting.Find("topic").GetComponent<TMP_Text>();
        var heading = KwFormCopies.Text(template, frame, "Title", 26f, TextAlignmentOptions.Center);
        KwFormCopies.Place(heading.rectTransform, 0f, -12f, 480f, 40f);
        heading.text = title;

        var braid = crafting.Find("BraidLineHorisontalMedium");

        if (braid != null)
        {
            KwFormCopies.Place(KwFormCopies.Copy(braid, frame, "Braid").transform as RectTransform, 80f, -52f, 320f, 12f);
        }

        return heading;
    }

    private static void Footer(KwFormKit kit, float height)
    {
        var centre = 480f / 2f;
        // The buttons' top sits 62 above the frame bottom, inside the Bottom margin.
        var y = -(height - 62f);
        const float gap = 8f;

        var ok = KwFormCopies.Button(kit.Button, kit.Window, "OK", "OK", 17f, KwForm.Ok);
        // OK ends gap left of the centre and Cancel starts gap right of it, leaving 16 between
        // them.
        KwFormCopies.Place(ok.transform as RectTransform, centre - ButtonWidth - gap, y, ButtonWidth, 40f);

        var cancel = KwFormCopies.Button(kit.Button, kit.Window, "Cancel", "Cancel", 17f, KwForm.Close);
        KwFormCopies.Place(cancel.transform as RectTransform, centre + gap, y, ButtonWidth, 40f);
    }
}
