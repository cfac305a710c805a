/*
 * Holds the keys a cannon uses to share state over the network: hashed ints for shot kind, load
 * kind, ammo and untied, a ZDOID key pair for the tower it is tied to, RPC names, and the
 * WeaponKeys for the shared weapon state. Stable hashing gives every peer the same ints.
 */
using System.Collections.Generic;
using MannedWeapons;
using UnityEngine;

namespace Broadside;

public sealed class KwArmLink
{
    public const string Load = "BS_Arm_Load";

    public static readonly WeaponKeys Keys = new WeaponKeys("bs_arm", "loaded", "step", "load_at");

    public KwArmLink(ZNetView view)
    {
        View = view;
        Tower = ZDO.GetHashZDOID("bs_arm_tower");
        var kind = "bs_arm_kind".GetStableHashCode();
        var load = "bs_arm_load_kind".GetStableHashCode();
        var ammo = "bs_arm_ammo".GetStableHashCode();
        Kind = kind;
        LoadKind = load;
        Ammo = ammo;
        Untied = "bs_arm_untied".GetStableHashCode();
    }

    public ZNetView View { get; }
    public int Kind { get; }
    public int LoadKind { get; }
    public int Ammo { get; }
    public int Untied { get; }
    public KeyValuePair<int, int> Tower { get; }

    public string Tow => "BS_Arm_Tow";
    public string TowDenied => "BS_Arm_TowDenied";
    /// <summary>
    /// Zdo dereferences View, so callers such as KwArm.Flight and Tower check Valid first.
    /// </summary>
    public bool Valid => View != null && View.IsValid();
    public ZDO Zdo => View.GetZDO();
}
