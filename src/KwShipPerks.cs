using UnityEngine;

namespace Broadside;

/// <summary>A ship's tier, health, Ashlands burn share and fire modifier,
/// read by the hooks through the static accessors instead of recomputing
/// the tally.</summary>
public sealed class KwShipPerks : MonoBehaviour {
  // Burn share per whole tier, linear between.
  static readonly float[] Burns = { 1f, 1f, .9f, .8f, .6f, .35f, 0 };

  // Fire modifier per whole tier; none for the lowest two.
  static readonly HitData.DamageModifier?[] Fires = {
    null, null, HitData.DamageModifier.SlightlyResistant, HitData.DamageModifier.SlightlyResistant,
    HitData.DamageModifier.Resistant, HitData.DamageModifier.Resistant,
    HitData.DamageModifier.VeryResistant };

  public float Tier { get; private set; }
  public float Health { get; private set; }
  public float Share { get; private set; } = 1;
  public HitData.DamageModifier FireModifier { get; private set; }

  /// <summary>Burn share at a tier, linear between the table's whole
  /// tiers.</summary>
  static public float Burn(float tier) {
    float at = Mathf.Clamp(tier, 0, Burns.Length - 1);
    // Capping low at length minus 2 keeps low+1 inside the table at the top tier. Tier 6 lerps
    // from .35 to 0 at t = 1, giving 0.
    int low = Mathf.Min((int)at, Burns.Length - 2);
    // Tier 3.5 gives Lerp(.8, .6, .5) = .7.
    return Mathf.Lerp(Burns[low], Burns[low + 1], at - low);
  }

  /// <summary>The fire modifier a tier sets, or null to keep the piece's own.</summary>
  static public HitData.DamageModifier? Fire(float tier) =>
    Fires[Mathf.Clamp(Mathf.RoundToInt(tier), 0, Fires.Length - 1)];

  /// <summary>Stamp the hull's applied performance on its wear and ship data.</summary>
  static public void Apply(Ship ship, WearNTear wear, KwShipStats stats) {
    if (!ship.TryGetComponent<KwShipPerks>(out var perks))
      perks = ship.gameObject.AddComponent<KwShipPerks>();
    perks.Share = stats.AshlandsBurn;
    perks.Tier = stats.Materials;
    perks.Health = stats.Health;
    // A boat that takes no Ashlands burn counts as ready.
    ship.m_ashlandsReady = perks.Share <= .001f;
    if (wear != null) {
      var burn = stats.Fire;
      // A null stat leaves the wear's own fire modifier unchanged.
      if (burn is not null) wear.m_damages.m_fire = (HitData.DamageModifier)burn;
    }
    // Records the modifier actually in effect, whether stamped here or kept.
    perks.FireModifier = wear != null ? wear.m_damages.m_fire : default;
  }

  /// <summary>Burn share of a boat, 1 for anything without perks.</summary>
  static public float ShareOf(Ship ship) =>
    ship.TryGetComponent<KwShipPerks>(out var perks) ? perks.Share : 1;
}
