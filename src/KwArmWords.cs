using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>
/// What the gunners read: the hover, the messages, and the broadside.
/// </summary>
public static class KwArmWords
{
    const string Use = "[<color=yellow><b>$KEY_Use</b></color>]";
    /// <summary>
    /// A format string with one slot, filled by string.Format.
    /// </summary>
    const string Grey = "<color=#888888>{0}</color>";

    /// <summary>Tooltip of the fire-broadside row.</summary>
    public const string BroadsideRow =
        "Fire the broadside you look toward (loads from the ship's piles, then your pack)";

    /// <summary>Colours of a side's count: ready, reloading and empty.</summary>
    const string ReadyColour = "#FFB65C";
    const string WaitColour = "#B8B8B8";
    const string EmptyColour = "#FF8A80";

    public const string Reach = "You cannot reach its rear from here.";

    public const string Dock = "Build cannons on the ship once it is launched";

    public const string Afloat = "Ship cannons are built on a launched ship's deck";

    /// <summary>Why a cannon cannot be hauled from off its deck.</summary>
    public const string OffDeck = "Stand on its deck to haul it.";

    /// <summary>The mounted gunner's hint: aiming, each trigger's shot, letting go and hauling.</summary>
    public static string Hint(KwArmDef def)
    {
        // Empty when the cannon has no alternate shot.
        string second = def.Alternate != null ? $", [<color=yellow><b>$KEY_SecondaryAttack</b></color>] fires {Fires(def.Alternate)}" : "";
        // The yaw limit is shown with no decimals.
        string haul = $" It is levered round {def.YawLimit:0} degrees each way on its trucks: let go and haul it round ({AltUse}) to turn it further.";
        // The $KEY_ tokens are left for Localization to replace with the bound keys.
        return $"Aim with the mouse. [<color=yellow><b>$KEY_Attack</b></color>] fires {Fires(def.Primary)}{second}. [<color=yellow><b>$KEY_Use</b></color>] or jump lets go.{haul}";
    }

    /// <summary>
    /// What the cannon says while it is being looked at: its state, then
    /// the lines for manning, hauling and the helm, and what it fires.
    /// </summary>
    public static string Hover(KwArm arm, in MannedWeapons.WeaponState s,
        bool mine, bool takeable, string barred)
    {
        // With no frame, the cannon shows no hover text.
        if (arm.Frame == null) return "";

        string head = $"{arm.Def.Label} ({State(in s)})";
        // The one manning it sees only the state and how to let go.
        if (mine) return head
            + $"\n[<color=yellow><b>$KEY_Use</b></color>] Let go";

        // With no tow, there is no haul line.
        string tow = arm.Tow?.HaulLine() ?? "";

        // The helm line is shown only when the cannon is aboard.
        string control = arm.Aboard
            ? "\n" + string.Format(Grey, "At the helm, [U] fires the loaded cannons on the side you look toward")
            : "";

        return head + ManLine(arm, takeable, barred)
            + tow
            + control
            + $"\nFires {Fires(arm.Def.Primary)}";
    }

    /// <summary>The key combination for the alternative use, by input device.</summary>
    public static string AltUse =>
        ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
            ? "[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>]"
            : "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>]";

    /// <summary>The hauling line: letting go, why it is barred, or how to haul.</summary>
    public static string HaulLine(bool mine, string barred)
    {
        if (mine) return $"\n{AltUse} Let go";

        // A refusal reads in grey; an empty one reads nothing.
        if (barred != null) return barred.Length == 0
            ? "" : "\n" + string.Format(Grey, barred.TrimEnd('.'));

        // Reached only when the player is not hauling and nothing bars it.
        return $"\n{AltUse} Haul it (slowly)";
    }

    /// <summary>
    /// The line a sailor gets pulling on a broadside: how many cannons
    /// fired of how many on that side, and what stopped the rest.
    /// </summary>
    public static string Broadside(in KwVolley v)
    {
        string side = v.Port ? "Port" : "Starboard";
        // No count is given for a side with no cannons.
        if (v.Aboard == 0)
            return $"{side} broadside: no cannons on the {(v.Port ? "port" : "starboard")} side.";

        // The reload and shortage parts are left out when their counts are zero.
        string reloads = v.Reloads > 0 ? $", {v.Reloads} reloading" : "";
        // With no prefab to name, the shortage reads "a load".
        string short_ = v.Short > 0
            ? $", {v.Short} short of {(v.ShortOf != null ? Display(v.ShortOf) : "a load")}"
            : "";

        // Fired 3, Aboard 5 and Reloads 1 give "Port broadside: 3 of 5 cannons fired, 1
        // reloading."; Aboard 1 reads "cannon".
        return $"{side} broadside: {v.Fired} of {v.Aboard} {(v.Aboard == 1 ? "cannon" : "cannons")} fired{reloads}{short_}{Unfired(in v)}.";
    }

    /// <summary>
    /// A parenthesised list of what did not fire, or nothing when both counts are zero.
    /// </summary>
    static string Unfired(in KwVolley v)
    {
        System.Collections.Generic.List<string> parts = new();

        if (v.Reloading > 0) parts.Add($"{v.Reloading} still reloading");
        if (v.Empty > 0) parts.Add($"{v.Empty} not loaded");

        return parts.Count > 0 ? $" ({string.Join(", ", parts)})" : "";
    }

    /// <summary>The toggle row for shot arcs, in its two states.</summary>
    public static string ArcsRow(bool on) => on ? "Shot arcs: on" : "Shot arcs: off";

    /// <summary>What the crew screen calls one side's loads.</summary>
    public static string SideLabel(bool port) => port ? "Port guns" : "Starboard guns";

    /// <summary>The crew screen's tooltip on a side's line.</summary>
    public static string SideTip(bool port) =>
        $"The cannons on the {(port ? "port" : "starboard")} side, manned ones too: how many are loaded of them all, the seconds until those reloading are all loaded, and how many are empty with nothing to reload them. At the helm, [U] fires the loaded cannons on the side you look toward.";

    /// <summary>The counted line itself; <see cref="KwSideCount"/> holds the arithmetic.</summary>
    public static string Side(in KwSideCount c)
    {
        // A side that is all ready reads as such.
        if (c.Ready == c.All)
            return $"<color={ReadyColour}>{c.All}/{c.All} ready</color>";

        // Not all ready: ready over all, then the reload wait and the empty count where they are
        // above zero.
        string count = $"{c.Ready}/{c.All}";
        if (c.Reloading > 0)
            count += $", <color={WaitColour}>{c.Tenths / 10f:0.0} s</color>";
        if (c.Empty > 0)
            count += $", <color={EmptyColour}>{c.Empty} empty</color>";

        return count;
    }

    /// <summary>Why a cannon being hauled cannot be taken: by this player, or by someone else.</summary>
    public static string Hauled(KwArm arm, Player player) =>
        arm.Tower == player.GetZDOID() ? "Let go of it first." : "Someone is hauling it.";

    /// <summary>The hint shown while hauling a cannon.</summary>
    public static string Hitched =>
        $"Hauling the cannon: walk to roll it on its trucks, slowly; walk off to a side to swing it round. {AltUse} lets go.";

    /// <summary>The manning line: someone mans it, someone hauls it, barred, or how to man it.</summary>
    static string ManLine(KwArm arm, bool takeable, string barred)
    {
        // A cannon that cannot be taken reads only this, whatever else holds.
        if (!takeable) return "\n" + string.Format(Grey, "Someone mans it");

        // While it is hauled, the local hauler gets no manning line and anyone else is told
        // someone hauls it.
        if (!arm.Tower.IsNone())
        {
            // With no local player this is None, which never equals the set Tower.
            ZDOID me = Player.m_localPlayer?.GetZDOID() ?? ZDOID.None;
            return arm.Tower == me ? "" : "\n" + string.Format(Grey, "Someone is hauling it");
        }

        // A refusal reads in grey; an empty one reads nothing.
        if (barred != null) return barred.Length == 0
            ? "" : "\n" + string.Format(Grey, barred.TrimEnd('.'));

        // Lowercased, as the label stands mid-sentence.
        return $"\n[<color=yellow><b>$KEY_Use</b></color>] Man the {arm.Def.Label.ToLowerInvariant()}";
    }

    /// <summary>What a trigger is told when the cannon is loaded for the other one.</summary>
    public static string LoadedFor(KwArmDef def, int loaded)
    {
        // Load 1 names the secondary key; any other value names the primary.
        string key = loaded == 1
            ? "$KEY_SecondaryAttack" : "$KEY_Attack";

        return $"Loaded with {Fires(KwArmTrigger.Of(def, loaded))}: [<color=yellow><b>{key}</b></color>] fires it.";
    }

    /// <summary>What a reload could not be paid for, as the gunner is told it.</summary>
    public static string OutOf(KwShot shot) =>
        $"Out of ammunition: it takes {shot.AmmoPerShot} {string.Join(" or ", shot.Ammo.Select(Display))} a shot.";

    /// <summary>
    /// The same, where <paramref name="prefab"/> is a charge rather than
    /// the shot's own ball.
    /// </summary>
    public static string OutOfCharge(string prefab, KwShot shot) =>
        $"Out of {Display(prefab)}: it takes {shot.Charge.FirstOrDefault(c => c.Item1 == prefab).Item2} a shot.";

    /// <summary>A prefab's own name, shared between variants of an item, or null if it has none.</summary>
    public static string SharedName(string prefab)
    {
        // Null without an ObjectDB instance, or for a prefab with no ItemDrop.
        GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : null;
    }

    /// <summary>What a prefab is called, translated, or the prefab where it has no name.</summary>
    public static string Display(string prefab)
    {
        string name = SharedName(prefab);
        // Without a name or a Localization instance, the raw prefab name is shown.
        return name != null && Localization.instance != null
            ? Localization.instance.Localize(name)
            : prefab;
    }

    static string Fires(KwShot shot) =>
        string.Join(" or ", shot.Ammo.Select(Display));

    /// <summary>
    /// Loaded wins over Busy; Empty is only neither loaded nor busy.
    /// </summary>
    static string State(in MannedWeapons.WeaponState s) =>
        !s.Loaded ? (!s.Busy ? "Empty" : "Reloading") : "Loaded";
}
