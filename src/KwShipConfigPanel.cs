using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace Broadside {

  /// ShipConfig owns Valheim's built-in left health panel. Keep only that
  /// panel out of the way so Broadside still owns the right-side ship panel.
  internal sealed class KwShipConfigPanel {

    public const string Name = "ShipConfig_ShipPanel";
    const string Guid = "com.ShipConfig";

    /// <summary>
    /// Static, so the plugin list is read once, whichever instance asks first.
    /// </summary>
    static bool? installed;
    Transform hudRoot;
    int searchedChildren = -1;
    Canvas canvas;
    GraphicRaycaster raycaster;
    bool hidden;

    public void Hide(Transform root) {
      if (!Installed()) return;
      if (canvas == null) Find(root);
      if (canvas == null) return;
      // Disable rendering and input, not GameObject.SetActive, so ShipConfig's
      // own feed updates do not wake a panel Broadside intends to stay hidden.
      if (canvas.enabled) canvas.enabled = false;
      if (raycaster != null && raycaster.enabled) raycaster.enabled = false;
      hidden = true;
    }

    public void Restore() {
      // Only undo what Hide did, so a panel Broadside never touched is left as it was.
      if (!hidden) return;
      hidden = false;
      if (canvas != null) canvas.enabled = true;
      if (raycaster != null) raycaster.enabled = true;
    }

    void Find(Transform root) {
      // Search again only when the root or its child count changes, so a panel added later is
      // found without a lookup every frame.
      if (root == hudRoot && root.childCount == searchedChildren) return;
      hudRoot = root;
      searchedChildren = root.childCount;
      var panel = root.Find(Name);
      canvas = panel != null ? panel.GetComponent<Canvas>() : null;
      raycaster = panel != null ? panel.GetComponent<GraphicRaycaster>() : null;
    }

    static bool Installed() {
      if (installed is { } yes) return yes;
      yes = Chainloader.PluginInfos.ContainsKey(Guid);
      installed = yes;
      return yes;
    }
  }
}
