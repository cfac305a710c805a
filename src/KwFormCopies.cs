using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Broadside;

/// Pieces of a window copied from the game's own: boxes, text and buttons, placed from the parent's
/// top left.
internal static class KwFormCopies
{
    /// The pale of a field's label.
    public static readonly Color Pale = new Color(0.86f, 0.8f, 0.68f);

    public static RectTransform Rect(string name, Transform parent)
    {
        var made = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        made.transform.SetParent(parent, false);
        return (RectTransform)made.transform;
    }

    public static GameObject Copy(Component template, Transform parent, string name)
    {
        GameObject made = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
        made.name = name;
        return made;
    }

    /// x to the right and y up from the parent's top left corner.
    public static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
    }

    /// Stretched over the whole parent, kept in by the margin.
    public static void Fill(RectTransform rect, float margin)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(margin, margin);
        rect.offsetMax = new Vector2(-margin, -margin);
    }

    /// Text in the font and colour of the one given.
    public static TMP_Text Text(TMP_Text font, Transform parent, string name, float size, TextAlignmentOptions alignment)
    {
        TextMeshProUGUI text = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = font.font;
        text.color = font.color;
        text.fontSize = size;
        text.alignment = alignment;
        text.raycastTarget = false;
        return text;
    }

    public static Button Button(Button template, Transform parent, string name, string label, float size, Action click)
    {
        Button button = Copy(template, parent, name).GetComponent<Button>();
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => Clicked(name, click));
        TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
        if (text != null) { text.text = label; text.fontSize = size; }
        return button;
    }

    /// A click's work, a fault in it reported under the button's name.
    public static void Clicked(string name, Action click)
    {
        PatchGuard.Guard.Run("Broadside form " + name, click);
    }
}
