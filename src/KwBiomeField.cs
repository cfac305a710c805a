using System.Collections.Generic;
using System.Linq;

namespace Broadside;

/// <summary>
/// The material choice on a part's form, remembering the last tier picked for each part.
/// </summary>
public static class KwBiomeField {
    public const string Key = "tier";

    public static KwField Field(KwPart part) => Field(part, Last(part));

    /// <summary>The offered tiers, plus <paramref name="tier"/> when it is not among them, with it selected.</summary>
    public static KwField Field(KwPart part, KwBiomeTier tier) {
        var offered = new List<KwBiomeTier>(KwBiomeTiers.Offered);
        // A tier that is no longer offered is still listed, so a part built in it shows it
        // selected.
        if (!offered.Contains(tier)) offered.Add(tier);
        return KwField.Choice(Key, "Material", offered.Select(t => t.Name).ToArray(), offered.IndexOf(tier));
    }

    /// <summary>The tier on the form, remembered as the last one for <paramref name="part"/>.</summary>
    public static KwBiomeTier Picked(KwFormValues values, KwPart part) {
        KwBiomeTier tier = Shown(values);
        last[part] = tier;
        return tier;
    }

    /// <summary>The tier on the form; the meadows when none matches.</summary>
    public static KwBiomeTier Shown(KwFormValues values) {
        string name = values.Choice(Key);
        foreach (KwBiomeTier tier in KwBiomeTiers.All) {
            if (tier.Name == name) return tier;
        }
        return KwBiomeTiers.Meadows;
    }

    /// <summary>The last tier picked for <paramref name="part"/>, while it is still offered; else the meadows.</summary>
    public static KwBiomeTier Last(KwPart part) =>
        last.TryGetValue(part, out KwBiomeTier tier) && KwBiomeTiers.Offers(tier) ? tier : KwBiomeTiers.Meadows;

    static readonly Dictionary<KwPart, KwBiomeTier> last = new Dictionary<KwPart, KwBiomeTier>();
}
