using UnityEngine;

namespace MannedWeapons
{
    /// <summary>
    /// Turns the synced yaw and pitch into the frame's pose.<br/>
    /// While someone operates, the aim follows the crosshair, or holds the saved mark while the weapon is steady.
    /// Otherwise the drawn angles ease toward the synced ones.
    /// </summary>
    public sealed class WeaponAim
    {
        float shownYaw;
        float shownPitch;

        /// <summary>The yaw the operator's aim has reached, written to the ZDO by the owner.</summary>
        public float Yaw { get; private set; }

        /// <summary>The pitch the operator's aim has reached.</summary>
        public float Pitch { get; private set; }

        /// <summary>A saved aim the barrel holds while the weapon is steady.</summary>
        public Sight? Mark { get; internal set; }

        internal void Begin(in WeaponState s)
        {
            Yaw = s.Yaw;
            Pitch = s.Pitch;
            Mark = null;
        }

        internal void Step(MannedWeapon weapon, in Sight sight, float dt)
        {
            if (weapon.Frame == null || !weapon.Net.IsValid()) return;

            WeaponArcs arcs = weapon.Design.Aim;
            (float yaw, float pitch) = WeaponLay.Solve(weapon, in sight, Yaw, Pitch);
            (yaw, pitch) = WeaponLay.Hold(weapon, arcs, yaw, pitch);
            // Both axes are rate-limited, so a sudden crosshair jump is followed over several
            // frames.
            Pitch = Mathf.MoveTowards(Pitch, pitch, arcs.TiltRate * dt);
            Yaw = arcs.Turn(Yaw, yaw, arcs.TurnRate * dt);

            // Only the owner writes; other clients draw the synced values through the catch-up in
            // Turn.
            if (weapon.Net.IsOwner())
            {
                // Skip writes smaller than the arcs' write step.
                Write(weapon.Net.GetZDO(), weapon.Design.Keys.Yaw, Yaw, arcs.WriteStep);
                Write(weapon.Net.GetZDO(), weapon.Design.Keys.Pitch, Pitch, arcs.WriteStep);
            }
        }

        internal void Turn(MannedWeapon weapon, WeaponFrame frame, in WeaponState s, Player operating)
        {
            if (operating != null)
            {
                Lay(weapon, operating, in s);
                // The drawn angles track the local aim while operating, so catch-up starts from
                // what was drawn last.
                shownYaw = Yaw;
                shownPitch = Pitch;
            }
            else
            {
                // Kinematic catch-up toward the synced target.
                float t = 1f - Mathf.Exp(-weapon.Design.Aim.Follow * Time.deltaTime);
                shownYaw = Mathf.LerpAngle(shownYaw, s.Yaw, t);
                shownPitch = Mathf.LerpAngle(shownPitch, s.Pitch, t);
            }

            float kick = weapon.Kick(in s);
            frame.Yaw.localRotation = Quaternion.Euler(0f, shownYaw, 0f);
            // Pitch is negated so positive values raise the barrel; the kick adds to the raise.
            frame.Pitch.localRotation = Quaternion.Euler(-(shownPitch + kick), 0f, 0f);
        }

        void Lay(MannedWeapon weapon, Player operating, in WeaponState s)
        {
            // While steady with no mark, the aim is not stepped and the barrel holds where it is.
            if (!weapon.Steady(in s))
            {
                Sight sight = WeaponSight.Crosshair(weapon, operating);
                Step(weapon, in sight, Time.deltaTime);
                return;
            }

            if (Mark is Sight saved)
                Step(weapon, in saved, Time.deltaTime);
        }

        static void Write(ZDO zdo, int key, float value, float step)
        {
            // Compared against the stored value, so small moves add up until they pass the step;
            // with a step of 0.1 and 10 stored, 10.05 is skipped and 10.15 is written. An unset
            // key reads as 0.
            if (Mathf.Abs(zdo.GetFloat(key, 0f) - value) > step) zdo.Set(key, value);
        }
    }
}
