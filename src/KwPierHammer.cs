using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Adds the dock tool to the build tool's piece list.
    /// </summary>
    public static class KwPierHammer
    {
        public static void Add(List<GameObject> pieces)
        {
            var tool = KwPierPrefabs.ToolPrefab;
            // Does nothing before the tool prefab exists, and never adds the tool twice.
            if (tool != null && !pieces.Contains(tool)) pieces.Add(tool);
        }
    }
}
