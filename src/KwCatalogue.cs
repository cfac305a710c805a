/*
 * Gathers the KwDef definitions from docks, tool pieces and the feature lists into one dictionary
 * keyed by Name. Build fills it once and returns early while it has any entries; a later
 * definition with the same Name replaces an earlier one.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    public static class KwCatalogue
    {
        public static readonly Dictionary<string, KwDef> Defs =
            new Dictionary<string, KwDef>();

        public static void Build()
        {
            if (Defs.Count > 0)
                return;
            foreach (KwDef d in KwDock.All.Concat(KwToolPieces.All())
                .Concat(KwFeatures.All()))
                Defs[d.Name] = d;
        }
    }

    public static class KwFeatures
    {
        public static IEnumerable<KwDef> All()
        {
            return KwCaps.All().Concat(KwNameBoard.All())
                .Concat(KwRudder.All()).Concat(KwHatch.All())
                .Concat(KwAnchor.All()).Concat(KwWheel.All())
                .Concat(KwBlueprintStation.All());
        }
    }
}
