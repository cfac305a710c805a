/*
 * Handles a player hauling a cannon by hand. KwTowHitch moves a grip from None to StepIn, walking
 * the player onto the handle with collisions against the gun turned off. When the step ends it
 * moves to Holding, and it stays there until Release. The hauler's ZDOID is published in the
 * link's ZDO under Tower, and KwTowHands reads that id each frame to blend the hauler's hands onto
 * the two grips. KwArmTow.Mine holds the one tow this client is hauling.
 */
using UnityEngine;

namespace Broadside {
/// <summary>
/// Puts the hauler's hands on the grips of a hauled cannon, easing them on and off.
/// </summary>
public sealed class KwTowHands {
    /// <summary>
    /// This is the blend rate per second, so the hands go fully on or off in about a sixth of a
    /// second.
    /// </summary>
    const float Ease = 6;
    Player puller;
    MannedWeapons.OperatorRig body;
    float weight;

    public void Hold(KwArm arm, Transform left, Transform right) {
        var player = Puller(arm);
        if (player != null && player != puller) {
            puller = player;
            body = MannedWeapons.OperatorRig.Of(player, MannedWeapons.ElbowHint.Square);
            // A new hauler starts from zero weight, so the hands ease in instead of snapping.
            weight = 0;
        }
        float to = player == null || left == null || right == null ? 0 : 1;
        weight = Mathf.MoveTowards(weight, to, Ease * Time.deltaTime);
        // The hauler is forgotten only once the hands have fully eased off; until then the last
        // rig keeps blending out.
        if (weight <= .001f && player == null) {
            puller = null;
            body = null;
            return;
        }
        if (puller == null || body == null || left == null || right == null) return;

        var o = puller.transform;
        // Whichever grip lies on the hauler's left takes the left hand, so the arms don't cross
        // whether the hauler faces toward the gun or away from it.
        bool left_hand = Vector3.Dot(left.position - o.position, o.right) < 0;
        var beside = left_hand ? left.position : right.position;
        var across = left_hand ? right.position : left.position;
        body.Left.Reach(beside, weight, o);
        body.Right.Reach(across, weight, o);
    }

    Player Puller(KwArm arm) {
        var id = arm.Tower;
        if (id.IsNone() || ZNetScene.instance == null) return null;
        // The cached player is reused while the published id still matches it, which avoids a
        // scene lookup each frame.
        if (puller != null && puller.GetZDOID() == id) return puller;
        var go = ZNetScene.instance.FindInstance(id);
        return go != null ? go.GetComponent<Player>() : null;
    }
}

/// <summary>
/// The grip. Standing in reach takes the handle, and then steps in all the way
/// to its own spot; only then is the gun being hauled. Once holding, the hauler
/// is kept to an arm's length of the handle.
/// </summary>
public sealed class KwTowHitch {
    /// <summary>
    /// Take is the reach for starting a grip. Keep, measured from Hips, is how far a holding hauler
    /// may stray from the handle.
    /// </summary>
    const float Take = 4.5f, Keep = 2.2f;
    static readonly Vector3 Hips = new Vector3(0, .7f, 0);

    readonly KwArmTow tow;
    readonly Collider[] parts;
    Player puller;
    Player clearing;
    bool walked;
    readonly MannedWeapons.QuickStep step = new MannedWeapons.QuickStep();

    public KwTowHitch(KwArmTow tow) {
        this.tow = tow;
        parts = tow.Arm.GetComponentsInChildren<Collider>(true);
    }

    public KwTowPhase Phase { get; private set; }
    public Player Puller => puller;
    /// <summary>
    /// During StepIn the hauler counts as attached anywhere. Once Holding, leaving the deck ends
    /// the grip, and the next Check releases it.
    /// </summary>
    public bool Attached => puller != null && (tow.OnDeck || Phase == KwTowPhase.StepIn);
    public bool Hauling => puller != null && tow.OnDeck && Phase == KwTowPhase.Holding;
    public Vector3 Spot => tow.Handle;

    public bool InReach(Player player) => Vector3.Distance(player.transform.position, Spot) <= Take;

    public bool Reachable(Player player) {
        var at = tow.Arm.transform;
        return MannedWeapons.OperatorReach.Why(player, Spot, at.position, at) == MannedWeapons.ReachBlock.None;
    }

    public bool CanHold(Player player) {
        if (player == null || player.IsDead() || player.InDodge() || player.IsTeleporting()
            || player.IsAttached() || player.IsSwimming()) return false;
        if (player.GetDoodadController() != null || !tow.Footed(player)) return false;
        // Before Holding only InReach applies; after that the tighter Keep distance, measured from
        // the hips, applies.
        if (Phase != KwTowPhase.Holding) return InReach(player);
        return Vector3.Distance(player.transform.position + Hips, tow.Handle) < Keep;
    }

    public void Attach(Player player) {
        // A client hauls one gun at a time, so any other hitch it holds is released first.
        KwArmTow.Mine?.Hitch.Release();
        if (tow.OnDeck) tow.Deck.Square();
        puller = player;
        if (clearing == player) clearing = null;
        walked = player.GetWalk();
        Phase = KwTowPhase.StepIn;
        var at = tow.Arm.transform;
        step.Begin(player, Spot, at.position, at);
        // Collisions with the gun's parts are turned off so they don't block the step onto the
        // handle.
        Collide(player, false);
        tow.Link.Zdo.Set(tow.Link.Tower, player.GetZDOID());
        KwArmTow.Mine = tow;
        player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(KwArmWords.Hitched));
    }

    public void Release() {
        // Only a grip that got past StepIn settles the gun; releasing mid-step leaves the gun as
        // it was.
        bool held = puller != null && Phase != KwTowPhase.StepIn;
        step.Stop();
        if (puller != null) Unhitch(puller);
        puller = null;
        Phase = KwTowPhase.None;
        if (KwArmTow.Mine == tow) KwArmTow.Mine = null;
        Settled(held);
    }

    void Unhitch(Player player) {
        player.SetWalk(walked);
        // Collisions stay off until Check finds the player no longer overlapping the gun's parts.
        clearing = player;
    }

    void Settled(bool held) {
        // Only the link's owner settles the gun or clears the published hauler.
        if (!tow.Link.Valid || !tow.Link.View.IsOwner()) return;
        if (held) tow.Settle();
        if (!tow.Link.Zdo.GetZDOID(tow.Link.Tower).IsNone())
            tow.Link.Zdo.Set(tow.Link.Tower, ZDOID.None);
    }

    public void Check() {
        if (clearing != null && Clear(clearing)) {
            Collide(clearing, true);
            clearing = null;
        }
        bool held = puller != null;
        if (held && (!Attached || !tow.Link.View.IsOwner() || !CanHold(puller))) {
            Release();
            return;
        }
        // Nobody holds the gun here, but the owned ZDO still names a hauler, so that stale id is
        // cleared and the gun is settled.
        if (!held && tow.Link.View.IsOwner() && !tow.Link.Zdo.GetZDOID(tow.Link.Tower).IsNone())
            Settled(true);
    }

    public void Steer(Player player) {
        if (player != puller) return;
        if (Phase == KwTowPhase.StepIn) {
            StepIn(player);
            return;
        }
        if (tow.OnDeck) player.m_moveDir = tow.Deck.Leash(player, player.m_moveDir);
    }

    void StepIn(Player player) {
        player.m_moveDir = Vector3.zero;
        // Move input is zeroed and the step advances by the fixed timestep. When Step returns
        // false the hauler has arrived and holding begins.
        if (step.Step(player, Spot, Time.fixedDeltaTime)) return;
        Phase = KwTowPhase.Holding;
        if (tow.OnDeck) tow.Deck.Begin();
    }

    void Collide(Player player, bool collide) {
        if (player.m_collider == null) return;
        foreach (var part in parts)
            if (part != null) Physics.IgnoreCollision(player.m_collider, part, !collide);
    }

    /// <summary>
    /// A dead or colliderless player counts as clear; otherwise any overlap with an enabled part
    /// keeps collisions off.
    /// </summary>
    bool Clear(Player player) {
        var mine = player.m_collider;
        if (mine == null || player.IsDead()) return true;
        var at = mine.transform;
        foreach (var part in parts)
            if (part != null && part.enabled && Physics.ComputePenetration(mine, at.position, at.rotation,
                    part, part.transform.position, part.transform.rotation, out _, out _))
                return false;
        return true;
    }
}
}
