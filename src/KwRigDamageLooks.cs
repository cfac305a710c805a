using System;
using System.Collections.Generic;

using UnityEngine;

namespace Broadside;

public sealed class KwRigDamageLooks : MonoBehaviour
{

    // Give the frame's visual a keeper of the rig's looks and make one for each piece of the rig, each as its
    // own step, so one piece that fails does not stop the others.
    public static KwRigDamageLooks Add(KwRigDamage damage)
    {
        Transform visual = damage.Frame.Find("visual");
        Transform fittings = damage.Frame.Find("fittings");
        // Without a visual there is nothing to hang the looks on, so no keeper is made; a missing
        // "fittings" is passed on as null.
        if (visual == null) return null;

        KwRigDamageLooks made = visual.gameObject.AddComponent<KwRigDamageLooks>();
        made.parts = damage.Parts;
        foreach (KwRigPiece std in damage.Parts.Pieces)
            KwShipBody.Step("Broadside rig look", () => made.Make(visual, fittings, std));
        return made;
    }

    // Where the build left it: one look per spar piece by its index, the cloths of the masts and the rudders.
    readonly Dictionary<int, KwRigLook> looks = new Dictionary<int, KwRigLook>();
    readonly List<KwSailDamageCloth> sails = new List<KwSailDamageCloth>();
    readonly List<KwRigDamageRudder> rudders = new List<KwRigDamageRudder>();

    // What is still to be shown: a look, a cloth or a rudder, each with whether its mast fell just now, so it
    // is shown one item at a time rather than the whole rig at once.
    readonly List<(Component item, bool fell)> waiting = new List<(Component, bool)>();
    KwRigParts parts;
    KwRigCondition condition;
    bool jibs;

    // Put one piece's look in. A rudder gets its blade, a mast a look and the cloth of its sail, a yard or a
    // bowsprit a look with its fitting, a cap a look without one.
    void Make(Transform visual, Transform fittings, KwRigPiece piece)
    {
        if (piece.Kind == "rudder")
        {
            // The rudder's damage is drawn on the blade of its fitting.
            KwRigDamageRudder made = KwRigDamageRudder.Add(KwRigHitFind.Fitting(fittings, "rudder", piece)?.Find("blade"), piece);
            if (made != null) rudders.Add(made);
            return;
        }

        KwRigLook look = KwRigLook.Make(visual, piece);
        if (look == null) return;
        looks[piece.Index] = look;
        look.Fitting = piece.Kind == "cap" ? null : KwRigHitFind.Fitting(fittings, piece.IsMast ? "sail" : "bowsprit", piece);
        if (piece.IsMast && look.Fitting != null) sails.Add(KwSailDamageCloth.Add(look.Fitting, piece));
    }

    // Follow the frame as it is rebuilt. A piece the refit did not remake keeps its look and its cloth and is
    // pointed at its current piece; a piece it remade is taken away and made again, the way it was first made.
    public void Refit(KwRigDamage damage, ICollection<int> remade)
    {
        parts = damage.Parts;
        Transform fittings = damage.Frame.Find("fittings");
        // The keys are copied first because Again removes entries from `looks`, and a dictionary
        // changed while it is being enumerated throws.
        foreach (int index in new List<int>(looks.Keys)) Again(looks[index], remade.Contains(index), fittings);
        // A destroyed cloth compares equal to null in Unity, so it is dropped here along with the
        // cloths of remade masts.
        sails.RemoveAll(cloth => cloth == null || remade.Contains(cloth.Index));
        // Waiting entries for looks or cloths that were just taken away are dropped, so they are
        // never shown after being destroyed. Rudder entries stay.
        waiting.RemoveAll(w => w.item is KwRigLook seen ? !looks.ContainsValue(seen) : w.item is KwSailDamageCloth gone && !sails.Contains(gone));
        foreach (KwRigPiece piece in parts.Pieces)
        {
            // Only remade pieces are made again, and rudders are never made again here.
            if (!remade.Contains(piece.Index) || piece.Kind == "rudder") continue;
            // The keeper sits on the visual, so its own transform is the visual that Add used.
            KwShipBody.Step("Broadside rig look", () => Make(transform, fittings, piece));
        }
    }

    // A look whose piece was remade or is gone is taken away; one the refit left alone is pointed at its
    // current piece, with its fitting found again.
    void Again(KwRigLook look, bool remade, Transform fittings)
    {
        int index = look.Piece.Index;
        KwRigPiece current = parts.Get(index);
        if (remade || current == null)
        {
            looks.Remove(index);
            // Destroy only takes effect at the end of the frame, so the look is renamed and hidden
            // at once.
            look.gameObject.name += "_gone";
            look.gameObject.SetActive(false);
            Destroy(look.gameObject);
            return;
        }
        look.Piece = current;
        // A cap keeps its null fitting.
        if (current.Kind != "cap") look.Fitting = KwRigHitFind.Fitting(fittings, current.IsMast ? "sail" : "bowsprit", current);
    }

    // Ready to be shown, noting which pieces went down just now. Every item waits and is shown as the frame's
    // budget allows, so the rig comes up bit by bit instead of all at once; then the jibs are set.
    public void Show(KwRigCondition condition, List<int> fell)
    {
        this.condition = condition;
        foreach (KwRigLook look in looks.Values) Wait(look, fell.Contains(look.Piece.Index));
        foreach (KwSailDamageCloth c in sails) Wait(c, false);
        foreach (KwRigDamageRudder r in rudders) Wait(r, false);
        // The jibs are set once, after every waiting item has been shown.
        jibs = true;
    }

    void Wait(Component item, bool fell)
    {
        // An item already waiting is not added twice, and a fall noted for it stays noted, so a
        // second Show before its turn cannot lose the fall.
        for (int i = 0; i < waiting.Count; i++) if (waiting[i].item == item) { waiting[i] = (item, waiting[i].fell || fell); return; }
        waiting.Add((item, fell));
    }

    // Put a look, a cloth or a rudder in its place, but no more than the frame's shared looks budget allows a
    // frame (so the load is shared out, not taken at once); the rest wait and come round next frame. Then the
    // bowsprit's jib is tied up when the foremast is down, once all are shown.
    void Update()
    {
        // Nothing runs before the first Show has given a condition.
        if (condition == null || (waiting.Count == 0 && !jibs)) return;
        // The budget is checked before each item. `i--` keeps the index right after a removal, and
        // an item whose step returns false stays to be tried again next frame.
        for (int i = 0; i < waiting.Count && KwFrameShare.Looks.Open(); i++)
            if (Next(waiting[i], condition)) waiting.RemoveAt(i--);
        if (waiting.Count == 0 && jibs) { jibs = false; Jibs(condition); }
    }

    // One item's turn for this frame, charged for the time it took. One whose part is gone says it is done.
    static bool Next((Component item, bool fell) waits, KwRigCondition now)
    {
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        // A destroyed item counts as done.
        bool more = waits.item == null || Showing(waits.item, waits.fell, now);
        // Showing catches every failure, so the time is always charged, even for a step that
        // failed.
        KwFrameShare.Looks.Spend(System.Diagnostics.Stopwatch.GetTimestamp() - start);
        return more;
    }

    // One item at a time, and a step that fails cannot end the updating it is tied to: a look that fails
    // does not stop the others from showing, or the mod from running on.
    static bool Showing(Component item, bool fell, KwRigCondition now)
    {
        try
        {
            return PatchGuard.Guard.Run("Broadside rig damage shown", (w, c) => Step(w.item, w.fell, c), (item, fell), now);
        }
        catch (Exception) { return true; }
    }

    static bool Step(Component item, bool fell, KwRigCondition now)
    {
        if (item is KwRigLook look) { Shown(look, now, fell); return true; }
        // A cloth may need several turns; false keeps it waiting.
        if (item is KwSailDamageCloth cloth) return cloth.Step(now);
        if (item is KwRigDamageRudder rudder) { rudder.Show(now); return true; }
        return true;
    }

    // Apply a look's state once its turn comes. A look whose mast fell just now starts falling. Otherwise, if
    // its state changed, any fall is stopped and it is laid as the condition says; one that comes back standing
    // while its upper part was hidden rises into place.
    static void Shown(KwRigLook look, KwRigCondition condition, bool fellNow)
    {
        bool changed = look.Show(condition);
        KwRigMark? mast = condition.FallOf(look.Piece.Index);
        // A fall starts only when the piece fell just now and the condition holds a fall mark for
        // it, even if its state did not change.
        if (fellNow && mast != null) { KwMastFall.Begin(look, mast.Value); return; }
        if (!changed) return;

        // This is read before the fall is stopped and laid, so it reflects how the look stood
        // until now.
        bool first = mast == null && !look.High.gameObject.activeSelf;
        KwMastFall.Stop(look);
        KwMastFall.Gone(look, mast);
        if (first) KwRigRise.Begin(look);
    }

    // The bowsprit's jib is tied up (its fitting hidden) when the foremast is down, and out again when it is up.
    void Jibs(KwRigCondition condition)
    {
        foreach (KwRigLook look in looks.Values)
        {
            KwRigPiece piece = look.Piece;
            // A fallen bowsprit and one still falling keep their fittings as they are.
            if (piece.Kind != "bowsprit" || look.Fitting == null || condition.Fallen(piece.Index)) continue;
            if (look.GetComponent<KwMastFall>() != null) continue;
            // A bowsprit with a negative `Foremast` always shows its jib.
            look.Fitting.gameObject.SetActive(piece.Foremast < 0 || !condition.Fallen(piece.Foremast));
        }
    }
}
