using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// How an arm reads in its hints, tooltips and messages.
    /// </summary>
    public static class KwArmWords
    {
        private const string Use = "[<color=yellow><b>$KEY_Use</b></color>]";
        private const string Grey = "<color=#888888>{0}</color>";

        public const string BroadsideRow = "Fire the broadside you look toward (loads from your pack)";

        private const string ReadyColour = "#FFB65C";
        private const string WaitColour = "#B8B8B8";
        private const string EmptyColour = "#FF8A80";

        public const string Reach = "You cannot reach its rear from here.";
        public const string Dock = "Build cannons on the ship once it is launched";
        public const string Afloat = "Ship cannons are built on a launched ship's deck";
        public const string OffDeck = "Stand on its deck to haul it.";

        /// <summary>Its standing message while manned: how to aim and fire it, and how far it turns.</summary>
        public static string Hint(KwArmDef def)
        {
            bool two = def.Alternate != null;
            // The limit is printed with no decimals, so a YawLimit of 45.5 reads as 46 degrees.
            string turn = string.Format(" It is levered round {0:0} degrees each way on its trucks: let go and haul it round ({1}) to turn it further.", def.YawLimit, AltUse);
            string second = two ? ", [<color=yellow><b>$KEY_SecondaryAttack</b></color>] fires " + Fires(def.Alternate) : "";
            return "Aim with the mouse. [<color=yellow><b>$KEY_Attack</b></color>] fires " + Fires(def.Primary) + second +
                ". [<color=yellow><b>$KEY_Use</b></color>] or jump lets go." + turn;
        }

        /// <summary>Everything under the cross-hair, as the tooltip prints it: the name and state, what using it does, and what it fires.</summary>
        /// <param name="mine">Whether the hovering player mans it, so the only row is letting go.</param>
        /// <param name="takeable">Whether no one else mans it.</param>
        /// <param name="barred">Why manning it is refused, if it is; empty hides the row.</param>
        public static string Hover(KwArm arm, in MannedWeapons.WeaponState s, bool mine, bool takeable, string barred)
        {
            if (arm.Frame == null) return "";

            string rows = arm.Def.Label + " (" + State(in s) + ")";
            // The one manning it is offered only letting go; the haul, helm and ammunition rows
            // are left off for him.
            if (mine) return rows + "\n" + Use + " Let go";

            string haul = arm.Tow?.HaulLine() ?? "";
            // The helm row shows only when the gun is aboard a ship, since a broadside fires only
            // from a ship's helm.
            string helm = arm.Aboard ? "\n" + string.Format(Grey, "At the helm, [U] fires the loaded cannons on the side you look toward") : "";
            return rows + ManLine(arm, takeable, barred) + haul + helm +
                "\nFires " + Fires(arm.Def.Primary);
        }

        /// <summary>The key that hauls it, as the current controls spell it.</summary>
        public static string AltUse =>
            ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                ? "[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>]"
                : "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>]";

        /// <summary>The hauling row: letting go for the one hauling it, otherwise why it cannot be hauled, or how to.</summary>
        public static string HaulLine(bool mine, string barred)
        {
            if (mine) return "\n" + AltUse + " Let go";
            // A null reason means hauling is allowed; an empty one hides the row; a full one is
            // shown grey with its full stop removed.
            if (barred != null) return barred.Length != 0 ? "\n" + string.Format(Grey, barred.TrimEnd('.')) : "";
            return "\n" + AltUse + " Haul it (slowly)";
        }

        /// <summary>What a broadside order did, told to the captain.</summary>
        public static string Broadside(in KwVolley v)
        {
            string side = v.Port ? "Port" : "Starboard";
            // With no cannons on that side the message says so, not "0 of 0 fired".
            if (v.Aboard == 0) return side + " broadside: no cannons on the " + (v.Port ? "port" : "starboard") + " side.";

            string reloads = v.Reloads > 0 ? string.Format(", {0} reloading", v.Reloads) : "";
            // When nothing short is named it reads "short of a load".
            string shortOf = v.Short > 0 ? string.Format(", {0} short of {1}", v.Short, v.ShortOf != null ? Display(v.ShortOf) : "a load") : "";
            return string.Format("{0} broadside: {1} of {2} {3} fired{4}{5}{6}.",
                side, v.Fired, v.Aboard, v.Aboard == 1 ? "cannon" : "cannons", reloads, shortOf, Unfired(in v));
        }

        /// <summary>Why the rest of the side did not fire.</summary>
        private static string Unfired(in KwVolley v)
        {
            var reasons = new List<string>();
            if (v.Reloading > 0) reasons.Add(string.Format("{0} still reloading", v.Reloading));
            if (v.Empty > 0) reasons.Add(string.Format("{0} not loaded", v.Empty));
            return reasons.Count > 0 ? " (" + string.Join(", ", reasons) + ")" : "";
        }

        public static string ArcsRow(bool on)
        {
            return on ? "Shot arcs: on" : "Shot arcs: off";
        }

        public static string SideLabel(bool port)
        {
            return port ? "Port guns" : "Starboard guns";
        }

        public static string SideTip(bool port)
        {
            return "The cannons on the " + (port ? "port" : "starboard") + " side, manned ones too: how many are loaded of them all, the seconds until those reloading are all loaded, and how many are empty with nothing to reload them. At the helm, [U] fires the loaded cannons on the side you look toward.";
        }

        /// <summary>One side's count: ready of all, the wait for those reloading, and the empty ones.</summary>
        public static string Side(in KwSideCount c)
        {
            // A full side prints only its total, with no wait or empty count.
            if (c.Ready == c.All) return string.Format("<color={0}>{1}/{2} ready</color>", ReadyColour, c.All, c.All);

            string row = string.Format("{0}/{1}", c.Ready, c.All);
            // Tenths holds tenths of a second, so 35 prints as 3.5 s.
            if (c.Reloading > 0) row += string.Format(", <color={0}>{1:0.0} s</color>", WaitColour, c.Tenths / 10f);
            if (c.Empty <= 0) return row;
            return row + string.Format(", <color={0}>{1} empty</color>", EmptyColour, c.Empty);
        }

        /// <summary>Why a hauled cannon cannot be manned.</summary>
        public static string Hauled(KwArm arm, Player player)
        {
            return arm.Tower == player.GetZDOID() ? "Let go of it first." : "Someone is hauling it.";
        }

        /// <summary>Its standing message while it is being hauled.</summary>
        public static string Hitched =>
            "Hauling the cannon: walk to roll it on its trucks, slowly; walk off to a side to swing it round. " + AltUse + " lets go.";

        /// <summary>Who has it, and whether the hovering player may man it.</summary>
        private static string ManLine(KwArm arm, bool takeable, string barred)
        {
            if (!takeable) return "\n" + string.Format(Grey, "Someone mans it");
            // The local player's own haul adds no row, because his haul line already offers
            // letting go.
            if (!arm.Tower.IsNone())
                return arm.Tower == Player.m_localPlayer?.GetZDOID() ? "" : "\n" + string.Format(Grey, "Someone is hauling it");
            if (barred != null) return barred.Length != 0 ? "\n" + string.Format(Grey, barred.TrimEnd('.')) : "";
            return "\n" + Use + " Man the " + arm.Def.Label.ToLowerInvariant();
        }

        /// <summary>Which trigger fires what it is loaded with.</summary>
        public static string LoadedFor(KwArmDef def, int loaded)
        {
            // Load kind 1 is the alternate shot on the right button; any other value is the
            // primary.
            string key = loaded == 1 ? "$KEY_SecondaryAttack" : "$KEY_Attack";
            return "Loaded with " + Fires(KwArmTrigger.Of(def, loaded)) + ": [<color=yellow><b>" + key + "</b></color>] fires it.";
        }

        public static string OutOf(KwShot shot)
        {
            return string.Format("Out of ammunition: it takes {0} {1} a shot.", shot.AmmoPerShot, string.Join(" or ", shot.Ammo.Select(Display)));
        }

        public static string OutOfCharge(string prefab, KwShot shot)
        {
            // A prefab that is not among the shot's charges prints the default count of 0.
            return string.Format("Out of {0}: it takes {1} a shot.", Display(prefab), shot.Charge.FirstOrDefault(c => c.Item1 == prefab).Item2);
        }

        /// <summary>An item's untranslated name from the object database, or null if it has none.</summary>
        public static string SharedName(string prefab)
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        /// <summary>An item's name as the player reads it, falling back to the prefab name.</summary>
        public static string Display(string prefab)
        {
            string name = SharedName(prefab);
            // With no item database entry or no localization loaded, the raw prefab name is shown.
            if (name == null || Localization.instance == null) return prefab;
            return Localization.instance.Localize(name);
        }

        /// <summary>What a shot fires: its ammunition, named.</summary>
        private static string Fires(KwShot shot)
        {
            return string.Join(" or ", shot.Ammo.Select(Display));
        }

        private static string State(in MannedWeapons.WeaponState s)
        {
            if (s.Loaded) return "Loaded";
            return s.Busy ? "Reloading" : "Empty";
        }
    }
}
