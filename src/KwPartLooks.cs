using UnityEngine;

namespace Broadside;

/// <summary>Whatever a placed part is given once it has a shape: a hull plank's painted bands and openings, a rail's shield hooks.</summary>
public static class KwPartLooks
{
    public static void Built(GameObject part, string tool, string saved, KwDef? def, KwBiomeTier tier)
    {
        // Only planking and rails get extras; every other tool is left as built.
        if (tool == "planking")
        {
            KwShipBody.Step("Broadside painted bands", () => KwBandsShown.Dress(part.transform, saved, def, tier));
            KwShipBody.Step("Broadside openings", () => KwOpeningPart.Fit(part, tool, saved, tier));
        }
        else if (tool == "rail")
        {
            KwShipBody.Step("Broadside shield hooks", () => KwRailShields.Fit(part, saved));
        }
    }
}
