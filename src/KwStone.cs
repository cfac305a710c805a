using UnityEngine;

namespace Broadside
{
    /// <summary>A few small parts read as stone on some sea guns. The
    /// material is the game’s own, looked up on the Stone item once per
    /// scene; without it the parts stay iron.</summary>
    public static class KwStone
    {
        /// <summary>The look the stone parts are cast in.</summary>
        public const KwLook Stand = KwLook.Iron;

        /// <summary>The game item whose material is worn on the parts.</summary>
        private const string Prefab = "Stone";

        /// <summary>That item’s stone material.</summary>
        private const string Name = "stone";
        /// <summary>
        /// Cached for the scene; a null result is looked up again on the next call.
        /// </summary>
        private static Material found;
        /// <summary>
        /// Keeps the warning to one per session, even though a miss is looked up again.
        /// </summary>
        private static bool warned;

        /// <summary>The Stone item’s material, or null; a scene without it
        /// is warned of once.</summary>
        private static Material Of()
        {
            if (found != null)
            {
                return found;
            }
            // With no scene yet there is no warning, so an early call does not log a false miss.
            GameObject item = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Prefab) : null;
            found = item != null ? Named(item) : null;
            if (found == null && ZNetScene.instance != null && !warned)
            {
                warned = true;
                Log.Warn("Broadside cannons: the game's Stone has no stone; stone parts stay iron.");
            }
            return found;
        }

        /// <summary>The stone material on an item’s renderers, or null.</summary>
        private static Material Named(GameObject item)
        {
            foreach (Renderer shown in item.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped, so an effect material is never taken for the
                // stone.
                if (shown is ParticleSystemRenderer)
                {
                    continue;
                }
                foreach (Material material in shown.sharedMaterials)
                {
                    if (material != null && material.name == Name)
                    {
                        return material;
                    }
                }
            }
            return null;
        }

        /// <summary>Wears the stone material on the renderer a node cast in
        /// iron (its <see cref="KwLook"/> suffix) under <paramref name="root"/>;
        /// a scene without the material leaves it iron.</summary>
        public static void Wear(Transform root, string node)
        {
            Material stone = Of();
            if (stone == null)
            {
                return;
            }
            // Nodes are named by their look, for example "x_iron", so only the iron-cast node of
            // that name takes the stone.
            string target = node + "_" + KwLook.Iron.ToString().ToLowerInvariant();
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r.name == target)
                {
                    r.sharedMaterial = stone;
                }
            }
        }
    }
}
