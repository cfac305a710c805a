/*
 * Collects every KwDef from the dock, the tool pieces and the feature groups into one table keyed
 * by name.
 */
using System.Collections.Generic;
using System.Linq;
namespace Broadside {
    public static class KwCatalogue {
        public static readonly Dictionary<string, KwDef> Defs = new Dictionary<string, KwDef>();
        public static void Build() {
            // Builds only once; any entries already present stop later calls.
            if (Defs.Count > 0) return;
            // A later def with the same name replaces an earlier one, so feature defs win over
            // dock and tool defs.
            foreach (KwDef def in KwDock.All.Concat(KwToolPieces.All()).Concat(KwFeatures.All()))
                Defs[def.Name] = def;
        }
    }
    public static class KwFeatures {
        public static IEnumerable<KwDef> All() => KwCaps.All().Concat(KwNameBoard.All())
            .Concat(KwRudder.All()).Concat(KwHatch.All()).Concat(KwAnchor.All())
            .Concat(KwWheel.All()).Concat(KwBlueprintStation.All());
    }
}
