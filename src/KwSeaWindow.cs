using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// the panel that edits one part of a launched ship: its rows preview the part as a ghost, and closing it sends the
// edit to the ship's owner
public sealed class KwSeaWindow
{
    private static KwSeaWindow open;
    /// <summary>
    /// Either state counts only while the form is actually open, so a form closed without Done
    /// doesn't keep the tools suppressed.
    /// </summary>
    public static bool IsOpen => (open != null || held) && KwForm.IsOpen;
    private static bool held;   // a tool has a panel up and a ship to ask about

    // holding the ghost withdraws the previews underneath; letting go clears it
    public static void Hold(bool on)
    {
        KwSeaGhost.Held = held = on;
        if (on) KwSeaTools.Unhover();
        else KwSeaGhost.Clear();
    }

    private readonly Player player;
    private readonly KwSeaShip ship;
    private readonly int index;
    private readonly KwEditKind kind;
    private readonly KwPartValues values;
    private readonly string sea, done;
    private readonly Vector3 point;
    private KwPartValues shown;
    private readonly string saved;   // the part as the ship has it

    private KwSeaWindow(Player player, KwSeaShip ship, int index, KwEditKind kind, KwPartValues values,
                        string sea, string done, Vector3 point)
    {
        this.player = player; this.ship = ship; this.index = index; this.kind = kind;
        this.values = values; this.sea = sea; this.done = done; this.point = point;
        // Taken once at opening; later changes to the ship do not move what the rows compare
        // against.
        this.saved = KwSeaPiece.Text(ship.Blueprint.Pieces[index]);
    }

    public static void Open(Player player, KwSeaShip ship, int index, KwEditKind kind, KwPartValues values, string title,
        IEnumerable<Renderer> hide, System.Action remove, string sea, string done, Vector3 point)
    {
        KwSeaWindow w = new(player, ship, index, kind, values, sea, done, point);

        List<KwField> fields = kind.Fields(values, w.saved);
        if (remove != null) fields.Add(RemoveRow(remove));

        KwSeaTools.Unhover();
        // Hidden before the form opens so the first ghost preview doesn't overlap the real part.
        KwSeaHide.Hide(hide);   // the part's renderers are hidden while the panel is up
        open = w;
        KwSeaGhost.Held = true;
        KwForm.Open(title, fields, w.Changed, w.Done, true, w.Accepts);
    }

    // the panel's own removal, which closes it and hands off to whatever removes the part
    public static KwField RemoveRow(System.Action remove) => KwField.Buttons(
        "kw_sea_remove", "", new[] { "Remove" }, -1, _ => { KwForm.Close(); KwShipBody.Step("Broadside sea remove", remove); });

    // the rows' part as a ghost, or the saved part with the reason the rows do nothing
    private void Changed(KwFormValues form)
    {
        // A piece list that shrank past the part leaves nothing to preview.
        if (index >= ship.Blueprint.Pieces.Count) return;
        KwBpPiece preview = Plan(form, out string why);
        KwForm.Say(preview == null ? why : "");
        // Invalid rows still show a ghost, the saved part, so the preview never vanishes while
        // typing.
        preview ??= ship.Blueprint.Pieces[index];

        // The key includes the piece text and tier, so the ghost is rebuilt only when the preview
        // actually changes.
        KwSeaGhost.Show(ship, "edit|" + index + "|" + KwSeaPiece.Text(preview) + "|" + KwBiomeTiers.Of(preview.Data).Id,
            new[] { preview }, true);
    }

    // the form accepts only rows that make a part
    private bool Accepts(KwFormValues form) => Plan(form, out _) != null;

    // the panel closed: an unchanged part says so and shows what was hidden, a changed one is sent to the owner
    private void Done(KwFormValues form)
    {
        // Cleared first so IsOpen already reads false while the hide is restored or the edit is
        // sent.
        open = null;
        KwSeaGhost.Held = false;
        KwSeaGhost.Clear();
        KwBpPiece part = form == null ? null : Plan(form, out _);
        // An index now past the end, the piece list having shrunk, counts as unchanged and nothing
        // is sent.
        bool same = part == null || index >= ship.Blueprint.Pieces.Count ||
            KwSeaPiece.Same(part, ship.Blueprint.Pieces[index]);
        // The message is shown only for a valid, unchanged part; a cancelled form, null here, says
        // nothing.
        if (form != null && part != null && same) player.Message(MessageHud.MessageType.Center, KwSeaWords.Unchanged);
        // unchanged, or the edit could not be sent: show what the panel hid
        if (same || !KwSeaAsk.Send(player, ship, new KwSeaEdit(sea, ship.Revision, done, new List<KwSeaPart> { KwSeaPart.Change(index, part) }), point)) KwSeaHide.Show();
        else KwSeaHide.Until(ship);   // kept hidden until the ship redraws
    }

    // the part the rows make, or null with why they do nothing; the tier goes along only when the part is tiered
    // already or the rows changed it
    private KwBpPiece Plan(KwFormValues form, out string why)
    {
        KwPartValues values = kind.Values(form, shown ?? this.values);
        // The first values read become the baseline for deciding whether the rows changed the
        // tier.
        shown ??= values;

        if (kind.Write(values, saved, out why) is not string arg) return null;
        if (index >= ship.Blueprint.Pieces.Count) return null;

        KwBpPiece part = ship.Blueprint.Pieces[index];
        KwBiomeTier tier = kind.Tier(values);
        // An untiered part gains a tier only when the rows move it away from the tier first shown.
        bool tinted = tier != null && (KwSeaPiece.Tiered(part) || kind.Tier(shown) != tier);

        return KwSeaPiece.With(part, arg, tinted ? tier : null);
    }
}
