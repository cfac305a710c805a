using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// Loads the empty barrels of the ship the helm is steering, at most one per
// pass: a barrel we own starts its load here, one owned by another client is
// asked for over BS_Arm_Load.
public static class KwBroadsideLoad
{
    public const float Every = 0.2f;
    public const float Again = 2f;

    static float next;

    public static void Tick(Player captain, List<KwArm> aboard)
    {
        // Leaving the helm clears the throttles, so on return the first pass can ask and retry at
        // once.
        if (captain == null || aboard == null || aboard.Count == 0) { Forget(); return; }
        // No new loads start while any queued post-volley reload is still waiting, so those keep
        // first claim on the ammo.
        if (Time.time < next || KwBroadsideReload.Pending) return;
        next = Time.time + Every;

        // At most one load begins per pass.
        foreach (var arm in aboard)
        {
            if (!Wants(arm)) continue;
            // Try returns false after only asking a remote owner, so one pass can send several
            // asks but starts at most one local load.
            if (Try(arm, captain)) return;
        }
    }

    // Whether a barrel is empty, idle and not yet queued for a load.
    public static bool Wants(KwArm arm)
    {
        if (arm == null || arm.Frame == null || !arm.Link.Valid
            || arm.Manned || !arm.Tower.IsNone()) return false;

        var s = arm.State;
        return !s.Loaded && !s.Busy && s.Step == 0 && !KwBroadsideReload.Queued(arm);
    }

    static bool Try(KwArm arm, Player captain)
    {
        // A barrel we don't own is asked of its owner.
        if (!arm.Net.IsOwner())
        {
            // One ask per barrel every Again seconds, however often the pass runs.
            if (Due(asked, arm)) arm.Net.InvokeRPC("BS_Arm_Load", captain.GetPlayerID());
            return false;
        }

        // A barrel that came up short is not tried again for Again seconds.
        if (shortAt.TryGetValue(arm, out var when) && Time.time < when + Again) return false;

        var reload = KwBroadsideReload.Begin(arm, captain, arm.Link.Zdo.GetInt(arm.Link.LoadKind));
        // A load that begins or is asked clears the barrel's short mark, so it is tried on the
        // next pass.
        if (reload == KwReload.Short) shortAt[arm] = Time.time; else shortAt.Remove(arm);
        return reload == KwReload.Begun || reload == KwReload.Asked;
    }

    // The same order, to the same owner: at most once per Again.
    static bool Due(Dictionary<KwArm, float> last, KwArm arm)
    {
        if (last.TryGetValue(arm, out var at) && Time.time < at + Again) return false;
        last[arm] = Time.time;
        return true;
    }

    // The owner hands an idle, empty barrel over to whoever asked to load it.
    public static void Asked(KwArm arm, long sender)
    {
        if (!arm.Net.IsValid() || !arm.Net.IsOwner() || arm.Frame == null
            || arm.Manned || !arm.Tower.IsNone()) return;

        var s = arm.State;
        var zdo = arm.Net.GetZDO();
        if (s.Loaded || s.Busy || s.Step != 0 || zdo.GetOwner() == sender) return;

        ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
        zdo.SetOwner(sender);
    }

    // Off the helm: the lists are cleared.
    static void Forget()
    {
        if (asked.Count > 0) asked.Clear();
        if (shortAt.Count > 0) shortAt.Clear();
    }

    static readonly Dictionary<KwArm, float> asked = new();
    static readonly Dictionary<KwArm, float> shortAt = new();
}
