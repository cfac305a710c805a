using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>Picking and taking the ammunition and charge a gun's reload needs.</summary>
public static class KwArmReload
{
    /// <summary>The ammunition a reload would take from the gunner's pack, or null when none is carried.</summary>
    public static ItemDrop.ItemData Find(KwArm arm, Player gunner)
    {
        // Find uses Choose without taking anything, so it returns the same pick that Take would
        // remove.
        return Choose(arm.Def, KwAmmoStore.Pack(gunner), arm.Want, out string found) >= 0 ? Item(found) : null;
    }

    /// <summary>Removes the units for <see cref="Find"/>'s pick.</summary>
    public static void Take(KwArm arm, Player gunner)
    {
        Load(arm, KwAmmoStore.Pack(gunner), arm.Want);
    }

    /// <summary>Takes the ammunition from <paramref name="store"/> through <see cref="Pay"/> and records the
    /// trigger and ammunition loaded in the gun.</summary>
    /// <returns><c>false</c> when nothing wanted is carried.</returns>
    public static bool Load(KwArm arm, KwAmmoStore store, int want)
    {
        int trigger = Pay(arm.Def, store, want, out string ammo);
        if (trigger < 0)
        {
            return false;
        }
        // The trigger and ammunition are written to the gun's shared state, so what is loaded is
        // stored with the gun.
        arm.Link.Zdo.Set(arm.Link.LoadKind, trigger);
        arm.Link.Zdo.Set(arm.Link.Ammo, ammo);
        return true;
    }

    /// <summary>Settles what a load takes: the first of the wanted trigger and the other that the store
    /// carries for, its ammunition and charge removed.</summary>
    /// <returns>The trigger to shoot, or <c>-1</c> with <paramref name="ammo"/> empty when none is carried.</returns>
    public static int Pay(KwArmDef def, KwAmmoStore store, int want, out string ammo)
    {
        int trigger = Choose(def, store, want, out ammo);
        if (trigger >= 0)
        {
            Take(store, KwArmTrigger.Of(def, trigger), ammo);
        }
        return trigger;
    }

    /// <summary>What a reload for the wanted trigger lacks, read without taking, or <c>null</c> when a load
    /// would settle.</summary>
    public static string Short(KwArmDef def, KwAmmoStore store, int want)
    {
        // Missing reports on the wanted trigger only, even when the other trigger is also short.
        return Choose(def, store, want, out string picked) >= 0 ? null : Missing(store, KwArmTrigger.Of(def, want));
    }

    /// <summary>The share of the current reload step done, beside <see cref="Left"/>.</summary>
    public static float Progress(KwArm arm, in MannedWeapons.WeaponState s)
    {
        // Step is counted from 1 while Busy, so Steps[Step - 1] is the current step's length;
        // Clamp01 holds progress to the range 0 to 1 once a step overruns.
        return s.Busy ? Mathf.Clamp01(s.StepTime / arm.Design.Reload.Steps[s.Step - 1]) : 0f;
    }

    /// <summary>How long the current reload step has left to go.</summary>
    public static float Left(KwArm arm, in MannedWeapons.WeaponState s)
    {
        return s.Busy ? Mathf.Max(0f, arm.Design.Reload.Steps[s.Step - 1] - s.StepTime) : 0f;
    }

    /// <summary>Why a shot may not be loaded from the gunner's pack, or <c>null</c>.</summary>
    public static string Lacks(Player gunner, KwShot shot, out string ammo)
    {
        return Lacks(KwAmmoStore.Pack(gunner), shot, out ammo);
    }

    /// <summary><see cref="Lacks(Player,KwShot,out string)"/> over any store.</summary>
    public static string Lacks(KwAmmoStore store, KwShot shot, out string ammo)
    {
        string carried = Carried(store, shot);
        ammo = carried ?? "";
        if (carried == null)
        {
            return KwArmWords.OutOf(shot);
        }
        string uncharged = Uncharged(store, shot);
        return uncharged != null ? KwArmWords.OutOfCharge(uncharged, shot) : null;
    }

    /// <summary>Whether a gun loaded for one trigger may fire the other: both take the same ammunition and charge.</summary>
    public static bool Fits(KwArmDef def, int loaded, int trigger)
    {
        if (loaded == trigger)
        {
            return true;
        }
        KwShot set = KwArmTrigger.Of(def, loaded);
        KwShot swing = KwArmTrigger.Of(def, trigger);
        // Triggers fit only when they take the same ammunition, in the same order, and the same
        // charge, so a loaded round can be fired by either.
        return set.AmmoPerShot == swing.AmmoPerShot && set.Ammo.SequenceEqual(swing.Ammo)
            && set.Charge.SequenceEqual(swing.Charge);
    }

    /// <summary>The ammunition item for a stored prefab name, or null when it is unknown.</summary>
    public static ItemDrop.ItemData Item(string prefab)
    {
        GameObject go = prefab.Length > 0 && ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData : null;
    }

    /// <summary>First of the wanted trigger and the other one the gun may shoot that the store carries
    /// ammunition for, or <c>-1</c> with <paramref name="ammo"/> empty when neither.</summary>
    private static int Choose(KwArmDef def, KwAmmoStore store, int want, out string ammo)
    {
        // A gun with no alternate has only trigger 0, so any wanted value is wrapped by the modulo
        // back to 0.
        int triggers = def.Alternate != null ? 2 : 1;
        for (int pick = 0; pick < triggers; pick++)
        {
            // Tries the wanted trigger first and then the other; with want 1 and two triggers the
            // order is 1, then 0.
            int trigger = (want + pick) % triggers;
            if (Lacks(store, KwArmTrigger.Of(def, trigger), out ammo) == null)
            {
                return trigger;
            }
        }
        ammo = "";
        return -1;
    }

    /// <summary>The ammunition to name when nothing wanted is carried: the first ammunition the trigger wants,
    /// or (when it has enough ammunition after all) the charge it can not pay for.</summary>
    private static string Missing(KwAmmoStore store, KwShot shot)
    {
        return Carried(store, shot) != null
            ? Uncharged(store, shot)
            : shot.Ammo.FirstOrDefault();
    }

    /// <summary>The charge the store is still short of, or <c>null</c> when it is covered.</summary>
    private static string Uncharged(KwAmmoStore store, KwShot shot)
    {
        foreach ((string prefab, int need) in shot.Charge)
        {
            string shared = KwArmWords.SharedName(prefab);
            // A charge with no shared name can never be paid, so it is reported as short.
            if (shared == null || store.Count(shared) < need)
            {
                return prefab;
            }
        }
        return null;
    }

    /// <summary>The ammunition the store holds enough of for <paramref name="shot"/>, or <c>null</c> when it carries none.</summary>
    private static string Carried(KwAmmoStore store, KwShot shot)
    {
        foreach (string prefab in shot.Ammo)
        {
            string shared = KwArmWords.SharedName(prefab);
            // The first ammunition in the shot's list that is held in enough units wins, so list
            // order sets the preference.
            if (shared != null && store.Count(shared) >= shot.AmmoPerShot)
            {
                return prefab;
            }
        }
        return null;
    }

    /// <summary>Removes what one load of <paramref name="shot"/> takes from the store: its charges and the
    /// ammunition <paramref name="prefab"/>.</summary>
    private static void Take(KwAmmoStore store, KwShot shot, string prefab)
    {
        foreach ((string charge, int need) in shot.Charge)
        {
            // A charge with no shared name is removed by its own prefab name.
            store.Remove(KwArmWords.SharedName(charge) ?? charge, need);
        }
        string ammo = KwArmWords.SharedName(prefab);
        if (ammo != null)
        {
            store.Remove(ammo, shot.AmmoPerShot);
        }
    }
}
