using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Broadside;

/// The ship panel on the HUD: the ship's name over every row shown now, and beside it the help of
/// the row under the pointer.
public sealed class KwShipPanelView
{
    private const float Width = 240f, Row = 22f, Margin = 6f;
    private readonly RectTransform rect;
    private readonly Image back;
    private readonly TMP_Text text, tip;
    private List<KwPanelLine> shown = new List<KwPanelLine>();

    private KwShipPanelView(RectTransform rect, Image back, TMP_Text text, TMP_Text tip)
    {
        (this.rect, this.back, this.text, this.tip) = (rect, back, text, tip);
        Hover = new KwShipPanelHover(this);
    }

    public string Heading { get; set; } = "";
    public KwShipPanelHover Hover { get; }

    /// On the left of the HUD, halfway up.
    public static KwShipPanelView Create(Transform root)
    {
        RectTransform rect = KwFormCopies.Rect("KW_ShipPanel", root);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = new Vector2(20f, 0f);
        Image back = rect.gameObject.AddComponent<Image>();
        back.color = new Color(0f, 0f, 0f, 0.45f);
        return new KwShipPanelView(rect, back, Text(rect, "Text"), Text(rect, "Tip"));
    }

    private static TMP_Text Text(Transform parent, string name)
    {
        TextMeshProUGUI made = KwFormCopies.Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        made.fontSize = 16f;
        made.raycastTarget = false;
        return made;
    }

    public void SetVisible(bool on) => rect.gameObject.SetActive(on);

    /// Only a panel the pointer may reach catches it.
    public void Interactive(bool on) => back.raycastTarget = on;

    /// Writes the rows shown now and sizes the panel to them.
    public void Place()
    {
        shown = KwShipPanel.Lines.FindAll(line => line.Shown);
        var words = new StringBuilder("<b>" + Heading + "</b>");
        foreach (KwPanelLine line in shown)
            words.Append("\n" + line.Label + ": " + line.Value + (line.Bar >= 0f ? "  " + new string('|', Mathf.RoundToInt(line.Bar * 10f)) : ""));
        text.text = words.ToString();
        rect.sizeDelta = new Vector2(Width, Row * (shown.Count + 1) + 2f * Margin);
        KwFormCopies.Fill(text.rectTransform, Margin);
        KwFormCopies.Place(tip.rectTransform, Width + Margin, 0f, Width, Row * 4f);
    }

    /// The row under a screen point, or null; the heading is the first line.
    internal KwPanelLine At(Vector2 pointer)
    {
        if (!RectTransformUtility.RectangleContainsScreenPoint(rect, pointer, null)) return null;
        float scale = rect.lossyScale.y;
        float top = rect.position.y + rect.rect.height * (1f - rect.pivot.y) * scale - Margin * scale;
        int row = Mathf.FloorToInt((top - pointer.y) / (Row * scale)) - 1;
        return row >= 0 && row < shown.Count ? shown[row] : null;
    }

    internal void Tip(string words) => tip.text = words;
}
