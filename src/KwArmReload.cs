using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>
/// What a cannon needs to be loaded, and the reload of the one it has.
/// </summary>
public static class KwArmReload
{
    /// <summary>The load the gunner's pack can pay for, if there is one.</summary>
    public static ItemDrop.ItemData Find(KwArm arm, Player gunner)
    {
        string ammo;
        // The shot may be the other trigger's when the wanted one cannot be paid for.
        int kind = Choose(arm.Def, KwAmmoStore.Pack(gunner), arm.Want, out ammo);
        return kind < 0 ? null : Item(ammo);
    }

    /// <summary>Pays the load out of the pack.</summary>
    public static void Take(KwArm arm, Player gunner) =>
        Load(arm, KwAmmoStore.Pack(gunner), arm.Want);

    /// <summary>Pays a load out of <paramref name="store"/>.</summary>
    public static bool Load(KwArm arm, KwAmmoStore store, int want)
    {
        string ammo;
        // Nothing is taken and the ZDO is left untouched when neither shot can be paid for.
        int kind = Pay(arm.Def, store, want, out ammo);
        if (kind < 0) return false;

        ZDO zdo = arm.Link.Zdo;
        // The kind and the ammunition prefab are written only after the store has been paid.
        zdo.Set(arm.Link.LoadKind, kind);
        zdo.Set(arm.Link.Ammo, ammo);
        return true;
    }

    /// <summary>
    /// Which load would be paid for, paid for from
    /// <paramref name="store"/> if it is anywhere.
    /// </summary>
    public static int Pay(KwArmDef def, KwAmmoStore store, int want, out string ammo)
    {
        // Choose checks every ball and charge before Take removes any, so a store is never partly
        // paid.
        int kind = Choose(def, store, want, out ammo);
        if (kind >= 0)
        {
            KwShot shot = KwArmTrigger.Of(def, kind);
            Take(store, shot, ammo);
        }
        return kind;
    }

    /// <summary>
    /// Why a reload could not start, read before anything is taken:
    /// null where it can be paid for out of <paramref name="store"/>.
    /// </summary>
    public static string Short(KwArmDef def, KwAmmoStore store, int want)
    {
        string ammo;
        // The reason names the wanted trigger's shot, even though the other was tried too.
        return Choose(def, store, want, out ammo) >= 0
            ? null
            : Missing(store, KwArmTrigger.Of(def, want));
    }

    /// <summary>Progress across the current step, 0..1.</summary>
    public static float Progress(KwArm arm, in MannedWeapons.WeaponState s) =>
        !s.Busy ? 0f : Mathf.Clamp01(s.StepTime / arm.Design.Reload.Steps[s.Step - 1]);

    /// <summary>Seconds left on the step currently being done.</summary>
    public static float Left(KwArm arm, in MannedWeapons.WeaponState s) =>
        !s.Busy ? 0f : Mathf.Max(0f, arm.Design.Reload.Steps[s.Step - 1] - s.StepTime);

    /// <summary>
    /// Why the player's pack cannot be paid for a shot of this, or null.
    /// <paramref name="ammo"/> is the prefab to load, else empty.
    /// </summary>
    public static string Lacks(Player gunner, KwShot shot, out string ammo) =>
        Lacks(KwAmmoStore.Pack(gunner), shot, out ammo);

    /// <summary>Why <paramref name="store"/> cannot be paid for a shot of this, or null.</summary>
    public static string Lacks(KwAmmoStore store, KwShot shot, out string ammo)
    {
        // The ball is checked before the charge; ammo is empty whenever no ball is carried.
        string carried = Carried(store, shot);
        ammo = carried ?? "";
        if (carried == null)
            return KwArmWords.OutOf(shot);

        string spent = Uncharged(store, shot);
        return spent != null ? KwArmWords.OutOfCharge(spent, shot) : null;
    }

    /// <summary>
    /// Whether a cannon loaded as it is may be fired on this pull: by its
    /// own trigger, or by one whose shot draws the same ammunition and
    /// charge.
    /// </summary>
    public static bool Fits(KwArmDef def, int loaded, int trigger)
    {
        // A cannon always fits its own trigger.
        if (loaded == trigger) return true;

        KwShot from = KwArmTrigger.Of(def, loaded);
        KwShot to = KwArmTrigger.Of(def, trigger);
        // SequenceEqual is order-sensitive: the same prefabs listed in another order do not fit.
        return from.AmmoPerShot == to.AmmoPerShot
            && from.Ammo.SequenceEqual(to.Ammo)
            && from.Charge.SequenceEqual(to.Charge);
    }

    /// <summary>The item a load names, or null.</summary>
    public static ItemDrop.ItemData Item(string prefab)
    {
        // An empty prefab means no load is recorded; without an ObjectDB instance nothing can be
        // looked up.
        if (prefab.Length == 0 || ObjectDB.instance == null) return null;

        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData : null;
    }

    /// <summary>
    /// The shot to load: the one asked for if the pack can pay for it,
    /// the other otherwise, or -1 if neither.
    /// </summary>
    static int Choose(KwArmDef def, KwAmmoStore store, int want, out string ammo)
    {
        // Only with an Alternate are there two shots to try.
        int count = def.Alternate != null ? 2 : 1;
        for (int tried = 0; tried < count; tried++)
        {
            // The wanted kind is tried first, then the other: want 1 tries 1, then 0. With one
            // shot, any want gives 0.
            int kind = (want + tried) % count;
            if (Lacks(store, KwArmTrigger.Of(def, kind), out ammo) == null)
                return kind;
        }
        // Lacks leaves ammo empty after the last failure; it is set again so every failing path
        // returns it empty.
        ammo = "";
        return -1;
    }

    /// <summary>
    /// The prefab to blame when nothing can be drawn: the missing charge
    /// where the ammunition is carried, else what the shot wants first.
    /// </summary>
    static string Missing(KwAmmoStore store, KwShot shot) =>
        Carried(store, shot) != null ? Uncharged(store, shot) : shot.Ammo.FirstOrDefault();

    /// <summary>
    /// The first charge's prefab the store does not hold in the numbers a
    /// shot needs, or null.
    /// </summary>
    static string Uncharged(KwAmmoStore store, KwShot shot)
    {
        foreach ((string prefab, int each) in shot.Charge)
        {
            string name = KwArmWords.SharedName(prefab);
            // A charge prefab with no item behind it counts as missing.
            if (name == null || store.Count(name) < each)
                return prefab;
        }
        return null;
    }

    /// <summary>The first load the pack can pay for whole, or null.</summary>
    static string Carried(KwAmmoStore store, KwShot shot) =>
        shot.Ammo.FirstOrDefault(prefab =>
            KwArmWords.SharedName(prefab) is { } name && store.Count(name) >= shot.AmmoPerShot);

    /// <summary>
    /// A charge without a shared name is removed by its prefab name; a ball without one is not
    /// removed at all.
    /// </summary>
    static void Take(KwAmmoStore store, KwShot shot, string prefab)
    {
        // The charge is drawn with the load, by its shared item name.
        foreach ((string charge, int each) in shot.Charge)
            store.Remove(KwArmWords.SharedName(charge) ?? charge, each);

        if (KwArmWords.SharedName(prefab) is { } ball)
            store.Remove(ball, shot.AmmoPerShot);
    }
}
