/*
 * Tracks which player holds a gun carriage's handle and moves him through the hitch phases. Attach
 * starts a StepIn that Steer drives each physics step until it hands over to Holding. Check, run
 * each frame, releases the puller when he can no longer hold and restores collision once a
 * released puller no longer overlaps the weapon. The holder's id is written to the link's Tower
 * field, and the view's owner clears it on release. KwArmTow.Mine ties the local player to one
 * hitch at a time.
 */
using UnityEngine;

namespace Broadside;

/// <summary>Hitching onto the carriage's handle: who may hold it, stepping in to the
/// handle, and letting go again.</summary>
public sealed class KwTowHitch
{
    private readonly KwArmTow tow;
    /// <summary>
    /// Gathered once, inactive ones included, so the puller can be set to ignore all of them while
    /// hitched.
    /// </summary>
    private readonly Collider[] parts;
    private Player puller;
    /// <summary>
    /// A released puller whose collision is still off, kept until Clear finds no overlap.
    /// </summary>
    private Player clearing;
    private bool walked;
    private readonly MannedWeapons.QuickStep step = new MannedWeapons.QuickStep();

    /// <summary>
    /// Take is the grab radius measured from the feet; Keep is the tighter holding radius from the
    /// hips. A puller whose hips are 2.3 m from the handle drops it while holding, though he could
    /// grab it again from there.
    /// </summary>
    private const float Take = 4.5f;
    private const float Keep = 2.2f;

    // The holding distance is measured from about hip height rather than the feet.
    private static readonly Vector3 Hips = new Vector3(0f, 0.7f, 0f);

    public KwTowHitch(KwArmTow tow)
    {
        this.tow = tow;
        parts = tow.Arm.GetComponentsInChildren<Collider>(true);
    }

    public KwTowPhase Phase { get; private set; }
    public Player Puller { get { return puller; } }
    /// <summary>
    /// During StepIn the hitch counts even off deck; after that only while the carriage is on deck.
    /// </summary>
    public bool Attached { get { return puller != null && (tow.OnDeck || Phase == KwTowPhase.StepIn); } }
    public bool Hauling { get { return puller != null && tow.OnDeck && Phase == KwTowPhase.Holding; } }
    public Vector3 Spot { get { return tow.Handle; } }

    public bool InReach(Player player)
    {
        return Vector3.Distance(player.transform.position, Spot) <= Take;
    }

    /// <summary>Whether nothing blocks the body's way onto the spot.</summary>
    public bool Reachable(Player player)
    {
        return MannedWeapons.OperatorReach.Why(player, Spot, tow.Arm.transform.position, tow.Arm.transform) == MannedWeapons.ReachBlock.None;
    }

    public bool CanHold(Player player)
    {
        if (player == null || player.IsDead() || player.InDodge() || player.IsTeleporting()
            || player.IsAttached() || player.IsSwimming()) return false;
        if (player.GetDoodadController() != null) return false;

        if (!tow.Footed(player)) return false;

        // Before Holding, the looser Take radius applies.
        if (Phase != KwTowPhase.Holding) return InReach(player);
        return Vector3.Distance(player.transform.position + Hips, tow.Handle) < Keep;
    }

    public void Attach(Player player)
    {
        // One loop, one player: whatever hitch he grabbed first lets go.
        KwArmTow.Mine?.Hitch.Release();
        puller = player;
        // A quick re-grab cancels the pending collision restore, since Collide below switches it
        // off again.
        if (clearing == player) clearing = null;
        walked = player.GetWalk();
        Phase = KwTowPhase.StepIn;
        step.Begin(player, Spot, tow.Arm.transform.position, tow.Arm.transform);
        Collide(player, false);
        tow.Link.Zdo.Set(tow.Link.Tower, player.GetZDOID());
        KwArmTow.Mine = tow;
        player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(KwArmWords.Hitched));
    }

    public void Release()
    {
        // Only a finished step-in counts as held, so an interrupted one does not settle the
        // carriage.
        bool held = puller != null && Phase != KwTowPhase.StepIn;
        step.Stop();
        if (puller != null) Unhitch(puller);
        puller = null;
        Phase = KwTowPhase.None;
        if (KwArmTow.Mine == tow) KwArmTow.Mine = null;
        Settled(held);
    }

    private void Unhitch(Player player)
    {
        player.SetWalk(walked);
        clearing = player;
    }

    private void Settled(bool held)
    {
        // Only the owner of a valid view writes; the Tower field is cleared only when set, which
        // avoids redundant writes.
        if (!tow.Link.Valid || !tow.Link.View.IsOwner()) return;
        if (held) tow.Settle();
        if (!tow.Link.Zdo.GetZDOID(tow.Link.Tower).IsNone())
            tow.Link.Zdo.Set(tow.Link.Tower, ZDOID.None);
    }

    /// <summary>The frame: collision comes back once a released puller is clear of the
    /// carriage, and the puller lets go when he can no longer hold.</summary>
    public void Check()
    {
        if (clearing != null && Clear(clearing)) {
            Collide(clearing, true);
            clearing = null;
        }

        bool was = puller != null;
        if (was && (!Attached || !tow.Link.View.IsOwner() || !CanHold(puller))) Release();
        // The owner sees a Tower id but has no local puller, so it settles the carriage and clears
        // the id.
        if (!was && tow.Link.View.IsOwner() && !tow.Link.Zdo.GetZDOID(tow.Link.Tower).IsNone())
            Settled(true);
    }

    public void Steer(Player player)
    {
        if (player != puller) return;
        if (Phase == KwTowPhase.StepIn) { StepIn(player); return; }
        if (tow.OnDeck) player.m_moveDir = tow.Deck.Leash(player, player.m_moveDir);
    }

    private void StepIn(Player player)
    {
        player.m_moveDir = Vector3.zero;
        // Step returns true while still stepping; once it returns false the phase becomes Holding
        // and deck hauling begins.
        if (step.Step(player, Spot, Time.fixedDeltaTime)) return;
        Phase = KwTowPhase.Holding;
        if (tow.OnDeck) tow.Deck.Begin();
    }

    // While hitched, the puller passes through the weapon's own colliders.
    private void Collide(Player player, bool collide)
    {
        if (player.m_collider == null) return;
        foreach (var part in parts)
            if (part != null) Physics.IgnoreCollision(player.m_collider, part, !collide);
    }

    private bool Clear(Player player)
    {
        var body = player.m_collider;
        // A dead or colliderless player counts as clear, so the restore never waits on him.
        if (body == null || player.IsDead()) return true;
        var t = body.transform;
        foreach (var part in parts) {
            if (part == null || !part.enabled) continue;
            if (Physics.ComputePenetration(body, t.position, t.rotation, part, part.transform.position, part.transform.rotation,
                out _, out _)) return false;
        }
        return true;
    }
}
