/*
 * Runs a weapon's load-and-fire cycle by reading a WeaponState snapshot and writing stage, step,
 * shot count and timestamps back to the weapon's ZDO, acting only where this client owns it. Each
 * Tick either waits out a running step, commits a finished step into the stage, or takes one ammo
 * item to start the next step. Trigger, Called and Ordered shoot only when loaded and idle, and
 * Fired then resets the load to empty.
 */
using UnityEngine;
namespace MannedWeapons;
internal static class WeaponReload
{
  public static void Tick(MannedWeapon weapon, Player player)
  {
    if (weapon.Frame == null || !weapon.Net.IsOwner()) return;
    Step(weapon, player, weapon.State);
  }
  private static void Step(MannedWeapon weapon, Player player, in WeaponState s)
  {
    if (s.Busy) return;
    // Reached only once the step timer has run out or the step is out of range, so Settled is
    // either the finished step or the old stage.
    if (s.Step != 0) { Set(weapon, s.Settled, 0); return; }
    // No new step starts while fully loaded or until Design.Reload.Rest has passed since the last
    // shot.
    ItemDrop.ItemData ammo = s.Stage == s.Steps || s.ShotAge < weapon.Design.Reload.Rest
      ? null : weapon.FindAmmo(player);
    if (ammo == null) return;
    weapon.TakeAmmo(player, ammo, s.Stage + 1);
    Set(weapon, s.Stage, s.Stage + 1);
    weapon.Net.GetZDO().Set(weapon.Design.Keys.StepAt, WeaponClock.Now());
  }
  public static void Trigger(MannedWeapon weapon, Player player)
  {
    if (weapon.Frame == null || !weapon.Net.IsValid() || !weapon.Net.IsOwner()) return;
    WeaponState s = weapon.State;
    if (s.Loaded && !s.Busy)
    {
      weapon.Aim.Mark = WeaponSight.Crosshair(weapon, player);
      if (weapon.Shoot(player)) Fired(weapon);
    }
    else if (!s.Busy && weapon.FindAmmo(player) == null)
      player.Message(MessageHud.MessageType.Center, weapon.Design.Words.NoAmmo, 0, null, false);
  }
  public static bool Called(MannedWeapon weapon, Player caller)
  {
    if (weapon.Frame == null || !weapon.Net.IsValid() || !weapon.Net.IsOwner()) return false;
    WeaponState s = weapon.State;
    if (!s.Loaded || s.Busy || !weapon.ShootCalled(caller)) return false;
    Fired(weapon);
    return true;
  }
  public static void Ordered(MannedWeapon weapon, Player holder)
  {
    if (weapon.Frame == null || !weapon.Net.IsValid() || !weapon.Net.IsOwner()) return;
    WeaponState s = weapon.State;
    if (!s.Loaded || s.Busy) return;
    weapon.Aim.Mark = WeaponSight.Crosshair(weapon, holder);
    if (weapon.ShootOrdered(holder)) Fired(weapon);
  }
  public static void LetGo(MannedWeapon weapon)
  {
    WeaponState s = weapon.State;
    // Completes the current step at once, without waiting for its time.
    if (s.Step != 0 && weapon.Design.Reload.FinishOnLetGo) Set(weapon, s.Step, 0);
    weapon.Net.GetZDO().Set(weapon.Design.Keys.User, 0L);
  }
  private static void Fired(MannedWeapon weapon)
  {
    ZDO zdo = weapon.Net.GetZDO();
    WeaponKeys k = weapon.Design.Keys;
    zdo.Set(k.Stage, 0);
    zdo.Set(k.Step, 0);
    zdo.Set(k.Shots, zdo.GetInt(k.Shots, 0) + 1);
    zdo.Set(k.ShotAt, WeaponClock.Now());
  }
  private static void Set(MannedWeapon weapon, int stage, int step)
  {
    ZDO zdo = weapon.Net.GetZDO();
    zdo.Set(weapon.Design.Keys.Stage, stage);
    zdo.Set(weapon.Design.Keys.Step, step);
  }
}
