namespace Broadside
{
    /// <summary>
    /// An arm's triggers: which shot each fires, and what pulling one does.
    /// </summary>
    public static class KwArmTrigger
    {
        /// <summary>The shot a trigger fires: LMB → primary, RMB → alternate if defined, else primary.</summary>
        public static KwShot Of(KwArmDef def, int trigger)
        {
            // Trigger 1 is the right button; any other value, and a right button on a gun with no
            // alternate, fires the primary shot.
            return trigger == 1 && def.Alternate != null ? def.Alternate : def.Primary;
        }

        /// <summary>The gunner's buttons this frame: a press pulls, a hold pulls again only for a shot that repeats.</summary>
        public static void Buttons(KwArm arm, Player gunner, bool attack, bool attackHold, bool secondary, bool secondaryHold)
        {
            // Both triggers are checked on the same frame, so pressing both buttons can pull each
            // of them once.
            if (attack || attackHold) Pull(arm, gunner, 0, attack);
            if (secondary || secondaryHold) Pull(arm, gunner, 1, secondary);
        }

        /// <summary>Launches the shot of the trigger last pulled, with the ammunition it was loaded with.</summary>
        public static bool Shoot(KwArm arm, Player gunner)
        {
            KwShot shot = Of(arm.Def, arm.Pulled);
            if (KwShots.Prefab(shot) == null) return false;

            // The trigger is written to the zdo before launch so every peer sees which kind of
            // shot went out.
            arm.Link.Zdo.Set(arm.Link.Kind, arm.Pulled);
            // The ammunition is read back from what was stored at loading, not from the gunner's
            // pack, so the shot matches its load.
            arm.Launch.Hold(shot, gunner, KwArmReload.Item(arm.Link.Zdo.GetString(arm.Link.Ammo, "")));
            return true;
        }

        private static void Pull(KwArm arm, Player gunner, int trigger, bool pressed)
        {
            if (trigger == 1 && arm.Def.Alternate == null) return;

            KwShot shot = Of(arm.Def, trigger);
            // A held button is ignored unless the shot repeats, so a single shot fires only once
            // per press.
            if (!pressed && !shot.Repeats) return;

            // Want is set even when the pull is refused, so the trigger the gunner last asked for
            // is kept.
            arm.Want = trigger;
            MannedWeapons.WeaponState s = arm.State;
            // A hold on an unloaded gun is dropped without a message, so holding through a reload
            // does not spam refusals.
            if (!pressed && !s.Loaded) return;

            string refused = Refused(arm, gunner, trigger, shot, in s);
            if (refused == null)
            {
                arm.Pulled = trigger;
                arm.Fire(gunner);
                return;
            }

            // Only a fresh press is told why nothing happened, so a held button does not repeat the message.
            if (pressed) gunner.Message(MessageHud.MessageType.Center, Localization.instance.Localize(refused));
        }

        /// <summary>Why the trigger does not fire, or null when it does.</summary>
        private static string Refused(KwArm arm, Player gunner, int trigger, KwShot shot, in MannedWeapons.WeaponState s)
        {
            if (KwShots.Prefab(shot) == null) return arm.Def.Label + " cannot fire: its shot was not made (see the log).";
            if (s.Busy) return string.Format("Reloading: {0:0.0} s", KwArmReload.Left(arm, in s));
            // An unloaded, idle gun names the ammunition the gunner lacks; with nothing lacking it
            // just reads as reloading.
            if (!s.Loaded) return KwArmReload.Lacks(gunner, shot, out _) ?? "Reloading";

            int loaded = arm.Link.Zdo.GetInt(arm.Link.LoadKind, 0);
            // A gun loaded for one trigger refuses the other and names the button that fires what
            // it holds.
            if (!KwArmReload.Fits(arm.Def, loaded, trigger)) return KwArmWords.LoadedFor(arm.Def, loaded);
            return null;
        }
    }
}
