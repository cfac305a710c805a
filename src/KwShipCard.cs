/*
 * Appends a grey block of hull details to the piloting panel's hover text, but only for ships that
 * carry KwShipPerks. The postfix goes through PatchGuard.Guard.Run, Cached decides whether to
 * rebuild, and Lines builds the text from the perks plus optional cargo, anchor, wind, hole and
 * flood components. The cache is static, so it is shared by every panel and holds one ship's card
 * at a time.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Adds a Broadside hull's tier, health, fire and Ashlands sea resistance,
/// cargo, anchor, sailing and damage to the piloting panel's hover text.
/// </summary>
[HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
public static class KwShipCard
{
    /// <summary>
    /// With card and made, a one-entry cache: the card built for this ship at time made. Looking at
    /// another ship rebuilds at once.
    /// </summary>
    private static Ship last;
    private const string Grey = "<color=#B8B8B8>";
    private const string Warning = "<color=#E8A050>";
    private const string End = "</color>";

    [HarmonyPostfix]
    private static void Postfix(ShipControlls __instance, ref string __result)
    {
        var ship = __instance.m_ship;
        if (ship != null && ship.TryGetComponent(out KwShipPerks perks))
            __result += PatchGuard.Guard.Run("Broadside ship card", Cached, perks);
    }

    private static string card = "";
    /// <summary>
    /// Starting at -99 keeps the first call from counting as fresh, even when Time.time is near
    /// zero.
    /// </summary>
    private static float made = -99f;

    /// <summary>
    /// The panel asks for this repeatedly while hovering: the lines are only
    /// redone when the ship changes or a second passes.
    /// </summary>
    private static string Cached(KwShipPerks perks)
    {
        var ship = perks.GetComponent<Ship>();
        if (ship == last && Time.time - made < 1f) return card;
        (last, made) = (ship, Time.time);
        return card = Lines(perks);
    }

    private static string Lines(KwShipPerks perks)
    {
        var text = new StringBuilder("\n" + Grey);
        text.Append(string.Format("{0} hull: {1:0} health, {2}",
            TierName(perks.Tier), perks.Health, Fire(perks.FireModifier)));
        // Shares within 0.001 of 0 or 1 get plain words; 0.4 reads "burns it 40% as much".
        text.Append("\nAshlands sea: " + (perks.Share <= 0.001f ? "does not burn it"
            : perks.Share >= 0.999f ? "burns it"
            : string.Format("burns it {0:0}% as much", perks.Share * 100f)));
        var cargo = perks.GetComponent<KwShipCargo>();
        // Overloaded needs more than 1 kg past Most, so a load of 501 of 500 kg is shown without
        // the flag.
        if (cargo != null)
            text.Append(string.Format("\nCargo {0:0} of {1:0} kg", cargo.Load, cargo.Most)
                + (cargo.Overloaded ? ": overloaded" : ""));
        var anchor = perks.GetComponent<KwShipAnchor>();
        if (anchor != null && anchor.Down) text.Append("\nAt anchor");
        var wind = perks.GetComponent<KwShipWind>();
        if (wind != null && wind.Mix.Best > 0f)
            text.Append("\n" + KwSailWords.Now(wind, perks.transform.forward));
        Damage(text, perks);
        return text.Append(End).ToString();
    }

    /// <summary>Holes in the hull and water in the hold.</summary>
    private static void Damage(StringBuilder text, KwShipPerks perks)
    {
        var holes = perks.TryGetComponent(out KwHullHoles record) ? record.Holes.Count : 0;
        var flood = perks.TryGetComponent(out KwShipFlood dip) ? dip.Share : 0f;
        // Each warning line closes its own colour, so the grey opened at the start applies again
        // after it.
        if (holes > 0)
            text.Append(string.Format("\n{0}Holed: {1} {2} in the hull{3}",
                Warning, holes, holes == 1 ? "hole" : "holes", End));
        if (flood >= 0.005f) text.Append(string.Format("\n{0}Hold {1:0}% flooded{2}", Warning, flood * 100f, End));
    }

    /// <summary>
    /// The tier is rounded, then clamped to the list: 2.6 picks index 3, and a negative tier picks
    /// index 0.
    /// </summary>
    private static string TierName(float tier) =>
        KwBiomeTiers.All[Mathf.Clamp(Mathf.RoundToInt(tier), 0, KwBiomeTiers.All.Count - 1)].Name;

    /// <summary>The hull's fire modifier in words.</summary>
    private static string Fire(HitData.DamageModifier fire) => fire switch
    {
        HitData.DamageModifier.SlightlyResistant => "slightly fire resistant",
        HitData.DamageModifier.Resistant => "fire resistant",
        HitData.DamageModifier.VeryResistant => "very fire resistant",
        HitData.DamageModifier.Immune => "fireproof",
        HitData.DamageModifier.Weak or HitData.DamageModifier.SlightlyWeak
            or HitData.DamageModifier.VeryWeak => "burns easily",
        _ => "burns as wood does",
    };
}
