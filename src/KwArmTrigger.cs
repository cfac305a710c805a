using UnityEngine;

namespace Broadside;

/// <summary>
/// Trigger 0 is the primary shot and 1 the alternate; 1 on a cannon with no alternate falls back to
/// the primary.
/// </summary>
public static class KwArmTrigger
{
    /// <summary>The shot a trigger fires.</summary>
    public static KwShot Of(KwArmDef def, int trigger) =>
        trigger == 1 && def.Alternate != null ? def.Alternate : def.Primary;

    /// <summary>
    /// Reads the two triggers for a frame: a press or a hold on either
    /// pulls it.
    /// </summary>
    public static void Buttons(KwArm arm, Player gunner, bool attack, bool attackHold,
        bool secondary, bool secondaryHold)
    {
        // Both triggers may be pulled in one frame; the primary is handled first.
        if (attack || attackHold) Pull(arm, gunner, 0, attack);
        if (secondary || secondaryHold) Pull(arm, gunner, 1, secondary);
    }

    /// <summary>
    /// Records the pulled trigger's shot and hands it to the launcher;
    /// false where the shot has no prefab.
    /// </summary>
    public static bool Shoot(KwArm arm, Player gunner)
    {
        // Pulled is set by Pull just before Fire.
        KwShot shot = Of(arm.Def, arm.Pulled);
        if (KwShots.Prefab(shot) == null) return false;

        // Kind records the trigger that fired, apart from LoadKind, the trigger that was loaded.
        arm.Link.Zdo.Set(arm.Link.Kind, arm.Pulled);
        arm.Launch.Hold(shot, gunner, KwArmReload.Item(
            arm.Link.Zdo.GetString(arm.Link.Ammo)));
        return true;
    }

    /// <summary>
    /// A trigger pulled: fire if the cannon may, else tell the gunner why
    /// on a press. A held trigger only fires a repeating shot that is loaded.
    /// </summary>
    static void Pull(KwArm arm, Player gunner, int trigger, bool pressed)
    {
        // A cannon without a second shot ignores its secondary trigger.
        if (trigger == 1 && arm.Def.Alternate == null) return;

        KwShot shot = Of(arm.Def, trigger);
        // Holding a trigger whose shot does not repeat does nothing; it needs a press.
        if (!pressed && !shot.Repeats) return;

        // Want is set even on a quiet hold, so the next reload prefers the trigger last pulled.
        arm.Want = trigger;
        MannedWeapons.WeaponState state = arm.State;
        if (!pressed && !state.Loaded) return;

        string refused = Refused(arm, gunner, trigger, shot, in state);
        if (refused is null)
        {
            arm.Pulled = trigger;
            arm.Fire(gunner);
            return;
        }

        // Only a press says why; a hold stays quiet.
        if (pressed)
            gunner.Message(MessageHud.MessageType.Center, Localization.instance.Localize(refused));
    }

    /// <summary>
    /// Checked in order: a missing prefab, a reload under way, no load, then a load meant for the
    /// other trigger.
    /// </summary>
    static string Refused(KwArm arm, Player gunner, int trigger, KwShot shot,
        in MannedWeapons.WeaponState s)
    {
        // A shot whose prefab was not made cannot fire.
        if (KwShots.Prefab(shot) == null)
            return arm.Def.Label + " cannot fire: its shot was not made (see the log).";

        // For example, 2.34 seconds left reads "Reloading: 2.3 s".
        if (s.Busy) return $"Reloading: {KwArmReload.Left(arm, in s):0.0} s";

        if (!s.Loaded)
            return KwArmReload.Lacks(gunner, shot, out _) ?? "Reloading";

        int loaded = arm.Link.Zdo.GetInt(arm.Link.LoadKind);
        if (!KwArmReload.Fits(arm.Def, loaded, trigger))
            return KwArmWords.LoadedFor(arm.Def, loaded);

        return null;
    }
}
