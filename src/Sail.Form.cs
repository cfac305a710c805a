using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

// The mast-and-sails form: the mast's height, a page of sails (which sail is
// worked on, its shape, size, cloth and pattern) and a page of tops.  Every
// change refits the mast and shows what the fit had to change.
internal static class KwSailForm
{
    private const string Title = "Mast and sails";

    private static readonly string[] ShapeLabels =
        ["Square", "Triangle", "Gaff"];

    private static readonly string[] Edits = ["+ Add sail", "Remove sail"];
    private static readonly string[] Pages =
        ["Sails", "Tops and pennant"];

    private static KwSailDraft draft = Default();
    /// <summary>
    /// Only a fresh mast that is finished, not cancelled, is kept here; OpenOn never sets it.
    /// </summary>
    private static KwSailDraft last;
    private static int page;
    private static List<int> shapes = [];
    private static string told = "";

    // The screen's heading names what it works on; the body notes that change.
    private static string title = "Mast and sails";
    private static Func<KwMastSpec, string> edited;

    /// <summary>
    /// Fitted once from the default draft, so Mast is never null before the form opens.
    /// </summary>
    public static KwMastSpec Mast { get; private set; } = draft.Fitted;
    public static string Saved { get; private set; } = "";

    // A field added under the form's own, when set.
    internal static KwField Extra;

    // A fresh mast, starting from the last one made here.
    public static void Open(Action<KwMastSpec> done)
    {
        draft = (last ?? Default()).Copy();
        Start(Title, null, values => Finish(values, done, true));
    }

    // An existing mast, under a heading of the caller's; changed adds the
    // caller's own note to every change.
    public static void OpenOn(KwMastSpec mast, string heading,
        Func<KwMastSpec, string> changed, Action<KwMastSpec> done)
    {
        // The sails are copied into a new list, so edits in the form do not change the caller's
        // mast until it is finished.
        draft = new KwSailDraft(mast.Mast, new List<KwSailSpec>(mast.Sails)) { Tops = mast.Tops };
        Start(heading, changed, values => Finish(values, done, false));
    }

    private static void Start(string heading, Func<KwMastSpec, string> changed,
        Action<KwFormValues> end)
    {
        // The draft is settled before the fields are built, as the fields read the picked sail
        // from it.
        draft.Settle();
        told = "";
        page = 0;
        title = heading;
        edited = changed;
        KwForm.Open(title, Fields(), Changed, end, true, null);
    }

    private static KwSailDraft Default()
        => new(8f, [new KwSailSpec(0, 20f, 6f, 5f, "rawhide", 0f, 0, default)]);

    private static List<KwField> Fields()
    {
        List<KwField> fields =
        [
            KwField.Number("mast", "Mast height", draft.Mast, 2f, 20f, 0.5f, "m"),
            KwField.Buttons("page", "", Pages, page, PickPage, 2),
        ];
        fields.AddRange(page == 0 ? SailPage() : KwSailTopsForm.Fields(draft));
        if (Extra != null) fields.Add(Extra);
        return fields;
    }

    private static List<KwField> SailPage()
    {
        KwMastSpec fitted = draft.Fitted;
        string[] names = new string[fitted.Sails.Count];
        for (int n = 0; n < names.Length; n++) names[n] = fitted.Name(n);
        List<KwField> fields =
        [
            KwField.Buttons("sails", "", names, draft.Picked, PickSail, 4),
            KwField.Buttons("edit", "", Edits, -1, Edit, 2),
        ];
        fields.AddRange(SailRows());
        return fields;
    }

    // The picked sail's rows, its cloth first settled to one the form shows.
    private static List<KwField> SailRows()
    {
        // Writes the settled cloth back into the draft, so what is saved matches what the cloth
        // field shows.
        KwSailSpec sail = draft.Sails[draft.Picked]
            = draft.Pick.Dressed(KwClothField.Shown(draft.Pick.Cloth));
        // Kept on the class because Asked maps the chosen index back through this same list.
        shapes = draft.Shapes();
        List<KwField> fields =
        [
            KwField.Choice("shape", "Shape",
                shapes.ConvertAll(s => ShapeLabels[s]).ToArray(), shapes.IndexOf(sail.Shape)),
            KwField.Number("width", "Sail width", sail.Width, 1f, 16f, 0.25f, "m"),
            KwField.Number("height", "Sail height", sail.Height, 1f, 16f, 0.25f, "m"),
            KwClothField.Field("cloth", "Cloth", sail.Cloth),
        ];
        fields.AddRange(KwPatternField.Fields(sail.Pattern, "Pattern"));
        return fields;
    }

    // The sail the form's values ask for.
    private static KwSailSpec Asked(KwFormValues values, KwSailSpec was)
    {
        int index = values.ChoiceIndex("shape");
        // An index outside the offered shapes keeps the shape the sail had.
        int shape = index >= 0 && index < shapes.Count ? shapes[index] : was.Shape;
        KwSailPattern pattern = KwPatternField.Read(values, was.Pattern);
        return new KwSailSpec(shape, 20f, values.Number("width"), values.Number("height"),
            KwClothField.Read(values, "cloth"), 0f, 0, pattern);
    }

    private static void Changed(KwFormValues values)
    {
        float mast = values.Number("mast");
        // The note from the last add or remove is dropped once the mast height changes.
        if (mast != draft.Mast) told = "";
        draft.Mast = mast;
        if (page == 0)
        {
            SailChanged(values);
            return;
        }
        KwSailTopsForm.Read(values, draft);
        Show();
    }

    // A new shape or a new kind of pattern changes the rows themselves.
    private static void SailChanged(KwFormValues values)
    {
        KwSailSpec was = draft.Pick;
        KwSailSpec asked = Asked(values, was);
        if (asked.Part() != was.Part()) told = "";
        draft.Sails[draft.Picked] = asked;
        // Other changes keep the rows and only refresh the note and preview; rebuilding would
        // reset the controls being used.
        if (asked.Shape != was.Shape || asked.Pattern.Kind != was.Pattern.Kind)
        {
            Rebuild();
            return;
        }
        Show();
    }

    private static void Show()
    {
        Mast = draft.Fitted;
        Saved = Mast.ToString();
        string pattern = page == 0 ? KwPatternField.Note(draft.Pick.Pattern) : "";
        string fit = (Mast.Note + " " + KwMastTopFit.Note(Mast)).Trim();
        string caller = edited != null ? edited(Mast) : "";
        // A note from the fit wins over the add or remove note, which shows only while the fit has
        // nothing to say.
        KwForm.Say(((fit.Length > 0 ? fit : told) + " " + pattern + " " + caller).Trim());
        KwSailTool.Preview();
    }

    private static void Rebuild()
    {
        draft.Settle();
        KwForm.Refill(title, Fields());
    }

    private static void PickPage(int index)
    {
        page = index == 1 ? 1 : 0;
        told = "";
        Rebuild();
    }

    private static void PickSail(int index)
    {
        // Clamped so a stale button index still picks a sail that exists.
        draft.Picked = Math.Max(0, Math.Min(index, draft.Sails.Count - 1));
        told = "";
        Rebuild();
    }

    private static void Edit(int button)
    {
        told = button == 0 ? draft.Add() : draft.Remove();
        Rebuild();
    }

    // Closed with values or cancelled (null); a fresh mast is remembered for
    // the next one.
    private static void Finish(KwFormValues values, Action<KwMastSpec> done, bool keep)
    {
        // The last values are applied before closing, so Mast holds what the form last showed.
        if (values != null) Changed(values);
        // Cleared so a later Open does not add the previous caller's note.
        edited = null;
        if (values != null && keep) last = draft.Copy();
        // Cancelling hands the caller null.
        done(values != null ? Mast : null);
    }
}
