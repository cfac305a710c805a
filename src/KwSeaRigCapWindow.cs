namespace Broadside;

using System;
using System.Collections.Generic;
using UnityEngine;

// A post cap's own window on a built ship. Its values are read from the cap's text, with the
// width and depth of the post beneath it where there is one; a standard cap is read from its
// prefab against the post's keel.
internal sealed class KwSeaRigCapWindow
{
    private readonly KwSeaRigSession s;
    private readonly KwPartValues values;
    private readonly string saved;
    private readonly KwBiomeTier tier;
    private readonly KwCapEdit kind = new();

    private KwSeaRigCapWindow(KwSeaRigSession s, KwPartValues values, string saved, KwBiomeTier tier)
    {
        this.s = s;
        this.values = values;
        this.saved = saved;
        this.tier = tier;
    }

    // The tier is the piece's own when it carries one or has no post, else the post's.
    public static bool Open(KwSeaRigSession s, KwBpPiece old)
    {
        KwSeaPost post = KwSeaRigSites.Under(s.Ship.Blueprint, old.Position);
        // A tier carried on the piece wins over the post's tier, and a cap with no post always
        // uses its own.
        KwBiomeTier tier = KwSeaPiece.Tiered(old) || post == null ? KwBiomeTiers.Of(old.Data) : post.Tier;
        KwPartValues values = Values(old, post, tier);
        if (values == null)
        {
            s.Player.Message(MessageHud.MessageType.Center, KwSeaRigWords.Unread("post cap", "its text does not read"));
            // Returns true even on failure, as a message has already been shown.
            return true;
        }

        KwSeaRigCapWindow window = new(s, values, KwSeaPiece.Text(old), tier);
        List<KwField> rows = window.kind.Fields(values, window.saved);
        rows.Add(KwSeaWindow.RemoveRow(window.Remove));
        KwSeaRigWindows.Begin(s);
        KwForm.Open(KwSeaRigWords.Title("post cap"), rows, window.Changed, window.Done, true, form =>
        {
            // The form may accept only when the current values plan a valid piece.
            return window.Plan(form, out _) != null;
        });
        return true;
    }

    // A cap's numbers from its text, or for a standard cap from its prefab against the post.
    private static KwPartValues Values(KwBpPiece old, KwSeaPost post, KwBiomeTier tier)
    {
        if (KwCapSpec.TryParse(KwSeaPiece.Text(old), out KwCapSpec text))
        {
            // The post's width and depth override those saved in the text; the text's values apply
            // only with no post.
            return KwCapEdit.Of(text, post?.Width ?? text.Width, post?.Depth ?? text.Depth, tier, false);
        }

        if (!KwCapSpec.Old(old.Prefab, out string end))
        {
            return null;
        }

        // A standard cap with no post is sized against the standard keel, scale 1.
        KwCapSpec standard = KwCapSpec.On(end, post?.Body ?? KwKeel.Standard, 1f);
        return KwCapEdit.Of(standard, standard.Width, standard.Depth, tier, true);
    }

    private void Changed(KwFormValues form)
    {
        KwBpPiece built = Plan(form, out string why);
        KwForm.Say(built == null ? why : kind.Note(KwPartValues.Changed(values, kind.Values(form, values)), 1));
        // While the values are invalid, the ghost falls back to the unchanged old piece.
        KwSeaRigGhost.Cap(s.Ship, built ?? s.Old, true);
    }

    private void Done(KwFormValues form)
    {
        // A null form means cancel, which ends the session with no piece.
        KwBpPiece built = form != null ? Plan(form, out _) : null;
        if (built != null && KwCapSpec.TryParse(KwSeaPiece.Text(built), out KwCapSpec parts))
        {
            KwCapTool.Keep(parts);
        }

        KwSeaRigWindows.End(s, built);
    }

    private KwBpPiece Plan(KwFormValues form, out string why)
    {
        string text = kind.Write(kind.Values(form, values), saved, out why);
        return text == null ? null : s.Piece(text, tier);
    }

    private void Remove()
    {
        // Checked again because the blueprint may have changed while the window was open.
        if (s.Index < 0 || s.Index >= s.Ship.Blueprint.Pieces.Count || !KwSeaRig.Is(s.Ship.Blueprint.Pieces[s.Index].Prefab))
        {
            return;
        }

        KwSeaAsk.Send(s.Player, s.Ship, KwSeaRigPick.Removal(s.Ship, s.Index), s.At);
    }
}
