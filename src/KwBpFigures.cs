using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Broadside;

/// <summary>
/// A saved ship's figures - size, draught, freeboard, weight, stats,
/// stability and handling - measured from its blueprint.
/// </summary>
public sealed class KwBpFigures
{
    public int Pieces { get; private set; }
    public bool Hull { get; private set; }
    public float Length { get; private set; }
    public float Beam { get; private set; }
    public float Depth { get; private set; }
    public float Waterline { get; private set; }
    public float Draught { get; private set; }
    public float Freeboard { get; private set; }
    public float Weight { get; private set; }
    public KwShipStats Stats { get; private set; } = null!;
    public KwBpStability Stability { get; private set; } = KwBpStability.None;
    public KwBpHandling Handling { get; private set; } = KwBpHandling.None;

    /// <summary>What the ship's pieces cost.</summary>
    public List<(string name, int amount)> Cost { get; private set; } = new();

    public static KwBpFigures Of(KwBlueprint blueprint, KwBpShipRef ship)
    {
        // The blueprint is measured once to find the hull origin, rebased on that origin, and
        // measured again, so every figure below is relative to the hull.
        var raw = KwBpHull.Measure(blueprint);
        var own = KwShipData.Rebased(blueprint, raw.Origin);
        var hull = KwBpHull.Measure(own);
        var waterline = KwShipTuning.Draught(hull);
        // One section table for every measure of the vessel: the freeboard,
        // the weight and the stability below are read from the same slices.
        var slices = KwHullSlices.Of(own, hull, waterline);
        var figures = new KwBpFigures
        {
            Pieces = blueprint.Pieces.Count,
            Hull = KwBpHull.Parts(own).Count > 0,
            Length = hull.Length,
            Beam = hull.Beam,
            Depth = hull.Depth,
            Waterline = waterline,
            Cost = KwBpCost.Of(blueprint)
        };
        var mass = KwShipWeight.Of(slices, waterline);
        figures.Weight = mass.Mass;
        // KeelFoot is zero or below, so a keel hanging below the base adds its depth to the
        // draught.
        figures.Draught = waterline - Mathf.Min(0f, KeelFoot(own));
        // How far the hull's top stands over the water.
        figures.Freeboard = SheerOver(slices, hull, waterline);
        // Movement and handling, built on the same sized weight.
        figures.Stats = KwShipStats.Of(own, hull, KwShipWeight.Sized(slices, hull));
        figures.Stability = KwBpStability.Of(slices, hull, waterline, mass);
        figures.Handling = KwBpHandling.Of(figures.Stats, hull, ship);
        return figures;
    }

    private static float KeelFoot(KwBlueprint own)
    {
        var foot = 0f;
        foreach (var piece in own.Pieces)
            if (KwShipParts.Keel(piece, out var half, out var keel))
                foot = Mathf.Min(foot, piece.Position.y - keel.Depth);
        return foot;
    }

    private static float SheerOver(List<KwHullSlice> slices, KwBpHull hull, float waterline)
    {
        // The freeboard is the lowest top of the hull's sections in the
        // midship band, above the waterline.
        var midship = hull.Origin.z;
        // The band is a quarter length on each side of the origin, so it covers half the hull.
        var band = hull.Length / 4f;
        var hullTop = float.MaxValue;
        var lowest = float.MaxValue;
        foreach (var section in slices)
        {
            var top = float.MinValue;
            foreach (var point in section.Shape) top = Mathf.Max(top, point.y);
            lowest = Mathf.Min(lowest, top);
            if (Mathf.Abs(section.Z - midship) <= band) hullTop = Mathf.Min(hullTop, top);
        }
        // No section in the midship band: the lowest top of any section, else
        // the hull's depth.
        return (hullTop < float.MaxValue ? hullTop : lowest < float.MaxValue ? lowest : hull.Depth) - waterline;
    }
}

/// <summary>
/// The builder's figures form: readouts and three optional size inputs.
/// </summary>
public static class KwBpFiguresPanel
{
    public const string ObjectName = "KW_ShipFigures";

    /// <summary>The rig shape read for the open ship.</summary>
    public static KwBpShape Shape { get; private set; } = KwBpShape.Same;

    /// <summary>Puts the figures form up beside the open window.</summary>
    public static void Opened() => KwForm.Safe("Broadside ship figures", Open);

    private static void Open()
    {
        // Reset on every open, so an earlier reading never serves a new ship.
        Shape = KwBpShape.Same;
        var window = Window();
        if (window == null) return;
        var existing = window.Find(ObjectName);
        var view = existing != null ? existing.GetComponent<KwBpFiguresView>() : null;
        // The view is made only once per window. Make returns null when the crafting parts cannot
        // be copied, and then no form shows.
        if (view == null) view = Make(window);
        // Re-read only: the ship may have been rebuilt since the last open.
        view?.Restart();
    }

    /// <summary>Takes a read shape.</summary>
    internal static void Set(KwBpShape shape) => Shape = shape;

    /// <summary>What the boxes show for a value: one decimal, "." separator.</summary>
    internal static string Shown(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    private static RectTransform? Window()
    {
        var gui = InventoryGui.instance;
        var crafting = gui != null && gui.transform.parent != null
            ? gui.transform.parent.Find(KwBpShelf.Shelf.Settings.CanvasName) : null;
        return crafting != null ? crafting.Find("Window") as RectTransform : null;
    }

    private static KwBpFiguresView? Make(RectTransform window)
    {
        var parts = KwBpFiguresBuild.Make(window);
        if (parts == null) return null;
        var view = parts.Root.gameObject.AddComponent<KwBpFiguresView>();
        view.Wire(parts);
        return view;
    }
}

/// <summary>The form's parts, as built.</summary>
internal sealed class KwBpFiguresParts
{
    public KwBpFiguresParts(
        RectTransform root, TMP_Text[] texts, TMP_InputField[] boxes)
    {
        Root = root;
        // The texts must come in the order Texts returns them: dock head, dock body, pick head,
        // pick body, note.
        DockHead = texts[0];
        DockBody = texts[1];
        PickHead = texts[2];
        PickBody = texts[3];
        Note = texts[4];
        Boxes = boxes;
    }

    public RectTransform Root { get; }
    public TMP_Text DockHead { get; }
    public TMP_Text DockBody { get; }
    public TMP_Text PickHead { get; }
    public TMP_Text PickBody { get; }
    public TMP_Text Note { get; }
    public TMP_InputField[] Boxes { get; }
}

/// <summary>
/// Builds the form from copies of the crafting UI's own parts.
/// </summary>
internal static class KwBpFiguresBuild
{
    public const float Width = 460f;
    public const float Gap = 12f;
    private const float Margin = 20f;
    private const float BodyHeight = 250f;
    private const float BoxWidth = 120f;

    public static readonly string[] Labels = { "Longer %", "Wider %", "Scale %" };

    /// <summary>None when the crafting UI's parts are not there to copy - the
    /// form is an extra, so the catalogue opens without it.</summary>
    public static KwBpFiguresParts? Make(RectTransform window)
    {
        var crafting = InventoryGui.instance != null ? InventoryGui.instance.m_crafting : null;
        var numberTemplate = KwFormBoxes.Template();
        var topic = crafting != null ? crafting.Find("topic") : null;
        if (crafting == null || topic == null || numberTemplate == null) return null;

        var root = KwFormCopies.Rect("KW_ShipFigures", window);
        root.gameObject.SetActive(false);
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0f, 1f);
        // The form is anchored top-left, so x starts one gap past the window's right edge.
        root.anchoredPosition = new Vector2(window.sizeDelta.x + Gap, 0f);
        root.sizeDelta = new Vector2(Width, window.sizeDelta.y);
        Backdrop(crafting, root);
        var heading = Title(crafting, topic.GetComponent<TMP_Text>(), root);
        var parts = new KwBpFiguresParts(
            root, Texts(heading, root),
            Boxes(numberTemplate, heading, root));
        Centre(window);
        root.gameObject.SetActive(true);
        return parts;
    }

    private static void Backdrop(RectTransform crafting, RectTransform root)
    {
        var darken = crafting.Find("Darken");
        if (darken != null && root.parent is RectTransform host)
        {
            var shadow = (RectTransform)KwFormCopies.Copy(darken, root, "KW_ShipFigures_shadow").transform;
            shadow.SetParent(host, false);
            // The shadow is copied under the root and then moved to the root's parent, so it sits
            // behind both the window and the form. SetAsFirstSibling draws it first.
            KwFormCopies.Place(shadow, root.anchoredPosition.x - 50f, 50f, 560f, root.sizeDelta.y + 100f);
            shadow.SetAsFirstSibling();
        }

        var bkg = crafting.Find("Bkg");
        if (bkg != null)
            KwFormCopies.Fill((RectTransform)KwFormCopies.Copy(bkg, root, "Bkg").transform, 0f);
    }

    private static TMP_Text Title(
        RectTransform crafting, TMP_Text topic, RectTransform root)
    {
        var title = KwFormCopies.Text(topic, root, "Title", 26f,
            TextAlignmentOptions.Center);
        KwFormCopies.Place(title.rectTransform, 0f, -12f, Width, 40f);
        title.text = "Ship figures";

        var braid = crafting.Find("BraidLineHorisontalMedium");
        if (braid != null)
            KwFormCopies.Place((RectTransform)KwFormCopies.Copy(braid, root, "Braid").transform,
                80f, -52f, 300f, Gap);
        return title;
    }

    /// <summary>
    /// The text lines sit in fixed slots, with the size boxes between the pick
    /// heading and its body. This keeps the form deterministic instead of
    /// relying on live layout passes while the window is being activated.
    /// </summary>
    private static TMP_Text[] Texts(TMP_Text title, RectTransform root)
    {
        var y = 72f;
        var dock = Words(title, root, "DockHead", 18f, y, 26f, false);
        y += 26f;
        var dockBody = Words(title, root, "DockBody", 15f, y, BodyHeight, true);
        y += BodyHeight + 10f;
        var pick = Words(title, root, "PickHead", 18f, y, 26f, false);
        // The 86 m step after the pick heading leaves room for the size boxes placed at 388 by
        // Boxes. 72 + 26 + 250 + 10 = 358, plus 26 for the heading, is 384.
        y += 86f;
        var pickBody = Words(title, root, "PickBody", 15f, y, BodyHeight, true);
        y = y + BodyHeight + 4f;
        var note = Words(title, root, "Note", 15f, y, 44f, true);
        return new TMP_Text[] { dock, dockBody, pick, pickBody, note };
    }

    private static TMP_Text Words(
        TMP_Text font, RectTransform root, string name,
        float size, float y, float height, bool wrap)
    {
        var text = KwFormCopies.Text(font, root, name, size, TextAlignmentOptions.TopLeft);
        text.richText = true;
        text.color = Color.white;
        text.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        text.overflowMode = wrap ? TextOverflowModes.Truncate : TextOverflowModes.Ellipsis;
        text.enableAutoSizing = wrap;
        text.fontSizeMin = size * 0.8f;
        text.fontSizeMax = size;
        KwFormCopies.Place(text.rectTransform, Margin, -y, 420f, height);
        return text;
    }

    private static TMP_InputField[] Boxes(
        TMP_InputField template, TMP_Text font, RectTransform root)
    {
        // Three 120-wide boxes inside a 420-wide row leave (420 - 360) / 2 = 30 between them. With
        // fewer than two labels this would divide by zero.
        var gap = (420f - Labels.Length * BoxWidth) / (Labels.Length - 1);
        var top = 388f;
        var fields = new TMP_InputField[Labels.Length];
        for (var i = 0; i < fields.Length; i++)
        {
            var left = Margin + i * (BoxWidth + gap);
            var label = KwFormCopies.Text(font, root, "Label" + i,
                15f, TextAlignmentOptions.Center);
            label.color = KwFormCopies.Pale;
            label.text = Labels[i];
            KwFormCopies.Place(label.rectTransform, left, -top, BoxWidth, 20f);
            fields[i] = KwFormBoxes.Number(template, root, "Box" + i);
            KwFormCopies.Place((RectTransform)fields[i].transform, left, -(top + 22f), BoxWidth, 30f);
        }
        return fields;
    }

    /// <summary>
    /// Moves the window left so the form fits beside it; on a narrow screen it
    /// moves only as far as centring the window allows.
    /// </summary>
    private static void Centre(RectTransform window)
    {
        var parentWidth = window.transform.parent is RectTransform host ? host.rect.width : 0f;
        var needed = window.sizeDelta.x + Gap + Width;
        // 236 is the leftward shift used when the screen is wide enough. A narrow screen lowers
        // it, and never below zero.
        var left = 236f;
        // The extra 40 allows a margin. When a narrow screen applies, the window is centred and
        // then shifted left by the margin.
        if (parentWidth > 0f && needed + 40f > parentWidth)
            left = Mathf.Max(0f, (parentWidth - window.sizeDelta.x) / 2f - Margin);
        window.anchoredPosition = new Vector2(-left, window.anchoredPosition.y);
    }
}
