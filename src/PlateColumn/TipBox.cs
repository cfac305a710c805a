using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PlateColumn;

/// <summary>
/// The box that says what a place is called and what it does, set next to the plate so it
/// can not be missed.
/// </summary>
internal static class TipBox
{
    // the gap between the plate and the box, before the whole UI is scaled
    private const float Gap = 6f;

    /// <summary>
    /// Sets the box next to a plate, on the canvas the plate is drawn on.
    /// </summary>
    public static GameObject Show(GameObject prefab, RectTransform plate, string topic, string text)
    {
        // Unity fills these bottom-left, top-left, top-right, bottom-right, which Place relies on
        // to find the left and right edges.
        Vector3[] corners = new Vector3[4];
        plate.GetWorldCorners(corners);
        return Show(prefab, plate.GetComponentInParent<Canvas>(), corners, topic, text);
    }

    /// <summary>Sets the box next to any rectangle on any canvas, zero corner first</summary>
    public static GameObject Show(GameObject prefab, Canvas canvas, Vector3[] corners, string topic, string text)
    {
        if (prefab == null || canvas == null)
        {
            return null;
        }

        GameObject box = Object.Instantiate(prefab, canvas.transform, false);
        box.name = "PlateColumn_tip";
        // The box ignores clicks and raycasts, so whatever lies under it on the canvas still gets
        // them.
        CanvasGroup group = box.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;

        Write(box.transform, "Topic", topic);
        Write(box.transform, "Text", text);

        // Activated before placing, since inactive objects are not laid out and the size Place
        // reads would be stale.
        box.SetActive(true);

        // Only the first child is moved. With no children, or a first child that is not a
        // RectTransform, the box stays where the prefab put it.
        if (box.transform.childCount > 0 && box.transform.GetChild(0) is RectTransform panel)
        {
            Place(panel, corners);
        }

        return box;
    }

    private static void Write(Transform root, string name, string words)
    {
        // Inactive texts count too, and every text of that name gets the words. A prefab with none
        // leaves the box unchanged.
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text.name == name)
            {
                text.text = Localization.instance != null ? Localization.instance.Localize(words) : words;
            }
        }
    }

    /// <summary>Right of the plate, or left of it where there is no room, nudged to stay on the screen</summary>
    private static void Place(RectTransform panel, Vector3[] corners)
    {
        // the text has to have been laid out before its size can be read
        LayoutRebuilder.ForceRebuildLayoutImmediate(panel);

        // The gap grows with the UI scale: at a scale of 2 it is 12 screen units.
        float gap = Gap * panel.lossyScale.x;

        // centred on its left edge, beside the plate's right edge
        panel.pivot = new Vector2(0f, 0.5f);
        panel.position = (corners[2] + corners[3]) / 2f + (Vector3.right * gap);

        Vector3[] own = new Vector3[4];
        panel.GetWorldCorners(own);
        // Corners are compared with the screen size, so they are taken to be screen pixels. The
        // box flips to the left only when its right edge passes the screen.
        if (own[2].x > Screen.width)
        {
            // centred on its right edge, beside the plate's left edge
            panel.pivot = new Vector2(1f, 0.5f);
            panel.position = (corners[0] + corners[1]) / 2f + (Vector3.left * gap);
            panel.GetWorldCorners(own);
        }

        // The box moves up by as much as its bottom is below 0 and down by as much as its top is
        // above the screen. Bottom at -20 moves it up 20; top 15 past the height moves it down 15.
        float nudge = Mathf.Max(0f, -own[0].y) - Mathf.Max(0f, own[1].y - Screen.height);
        panel.position += Vector3.up * nudge;
    }
}
