/*
 * Defines the ship blueprint table as a single buildable piece: All yields its one definition,
 * whose Setup hook adds the station component and writes the description, and whose Table hook
 * builds the mesh. IsShipPiece is the name filter that KwBpDock uses to tell hull parts from the
 * dock, this table, the tools and the blueprint entries. Icon reads the table's sprite back from
 * the registered prefabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside {
  /// <summary>The ship blueprint table: its build entry, its description and its model.</summary>
  public static class KwBlueprintStation {
    public const string Prefab = "KW_bpstation";
    public const string EntryPrefix = "KW_bp_";
    public const string ShipKey = "kw_ship";
    public const string Label = "Ship blueprint table";
    public const float Range = 12f;
    /// <summary>
    /// KwBpData.Keep drops any saved value under this hash, so the ship key never goes into the
    /// plans.
    /// </summary>
    public static readonly int ShipHash = ShipKey.GetStableHashCode();

    private static readonly HashSet<string> DockSet = new() { "KW_dockguide", "KW_keelcradle" };

    public static IEnumerable<KwDef> All() {
      yield return new KwDef(Prefab, Label, "station") {
        Model = KwTableModel.Wear, Shape = Table, Wood = true, Setup = Setup
      };
    }

    /// <summary>Every piece of ours counts as ship, except the dock itself, this table, the tools and the blueprint entries.</summary>
    public static bool IsShipPiece(string name) {
      // All five tests must pass: "KW_gen_sail" counts as ship, while "KW_keelcradle",
      // "KW_tool_..." and "KW_bp_..." do not, and neither does any name without the "KW_" prefix.
      return name.StartsWith("KW_", StringComparison.Ordinal)
          && !DockSet.Contains(name)
          && name != Prefab
          && !name.StartsWith("KW_tool_", StringComparison.Ordinal)
          && !name.StartsWith(EntryPrefix, StringComparison.Ordinal);
    }

    /// <summary>The table's own icon, dug out of the build menu so its name can never drift from the prefab.</summary>
    public static Sprite Icon() {
      var prefab = KwPrefabs.All.FirstOrDefault(p => p != null && p.name == Prefab);
      return prefab != null ? prefab.GetComponent<Piece>().m_icon : null;
    }

    private static void Setup(GameObject prefab) {
      prefab.AddComponent<KwBpStation>();
      prefab.GetComponent<Piece>().m_description =
          $"Ship plans: save the ship on the dry dock as a blueprint, build a saved one onto the dock, clear the dock, and share plans with everyone in the world. Stands within {Range:0} m of a dry dock: a keel block guide or a row of keel blocks. Every saved ship is in the hammer too, to build on the water.";
    }

    /// <summary>
    /// The tabletop slopes along x, from 0.95 at x = -0.55 to 1.13 at x = 0.55.
    /// </summary>
    private static float TopZ(float x) => 0.95f + 0.18f * (x + 0.55f) / 1.1f;

    private static void Table(MeshBuilder b) {
      Solid.Sloped(b, -0.55f, 0.55f, -0.8f, 0.8f, TopZ, bottom: -0.05f);
      foreach (float legX in new[] { -0.45f, 0.45f }) {
        foreach (float legY in new[] { -0.7f, 0.7f }) {
          // Each leg stops 0.05 below the slope at its own x. At x = 0.45 the top is about 1.114,
          // so that leg rises to about 1.064.
          Solid.Box(b, new Vector3(legX - 0.05f, legY - 0.05f, 0), new Vector3(legX + 0.05f, legY + 0.05f, TopZ(legX) - 0.05f));
        }
      }

      foreach (float rungY in new[] { -0.7f, 0.7f }) {
        Solid.Box(b, new Vector3(-0.45f, rungY - 0.03f, 0.2f), new Vector3(0.45f, rungY + 0.03f, 0.28f));
      }

      // The shelf's upper face is at 0.42, which is where the rolls in Plans rest.
      Solid.Box(b, new Vector3(-0.5f, -0.75f, 0.38f), new Vector3(0.5f, 0.75f, 0.42f));
      Plans(b);
    }

    private static void Plans(MeshBuilder b) {
      Solid.Sloped(b, -0.42f, 0.32f, -0.5f, 0.45f, TopZ, top: 0.012f);
      // This roll lies along y near the high edge of the sheet, 0.045 above the slope at x = 0.38.
      Solid.Log(b, new Vector3(0.38f, -0.52f, TopZ(0.38f) + 0.045f), new Vector3(0.38f, 0.47f, TopZ(0.38f) + 0.045f), 0.04f, 8);
      foreach (float x in new[] { -0.32f, -0.2f, -0.08f, 0.2f }) {
        // The shelf top is 0.42 and the radius is 0.05, so these rolls sit on the shelf with their
        // centres at 0.47.
        Solid.Log(b, new Vector3(x, -0.62f, 0.47f), new Vector3(x, 0.6f, 0.47f), 0.05f, 8);
      }

      // One more roll lies above the row on the shelf.
      Solid.Log(b, new Vector3(-0.26f, -0.55f, 0.56f), new Vector3(-0.26f, 0.5f, 0.56f), 0.05f, 8);
      Solid.Log(b, new Vector3(0.3f, -0.4f, 0.47f), new Vector3(0.38f, 0.5f, 0.47f), 0.045f, 8);
    }
  }
}
