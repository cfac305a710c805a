using UnityEngine;

namespace Broadside;

// The pile's readout: how full it is, shown as one of the ten fill steps its model
// carries (KwPileModel.Fills), updated whenever its inventory changes.
public sealed class KwPileFill : MonoBehaviour
{
    public const int Steps = 10;

    private Inventory inventory;

    // The step for a given full fraction: none when empty, otherwise at least one.
    public static int Shown(float full, bool any)
    {
        if (!any) return 0;
        // The small epsilon keeps float error from losing a step. Any item at all shows at least
        // one step, 35% shows 3, and full shows 10.
        return Mathf.Clamp(Mathf.FloorToInt(full * Steps + 0.0001f), 1, Steps);
    }

    // How full the inventory is as a fraction of its slots' capacity: every slot with a
    // whole stack is all of it, every slot with half a stack is half.
    public static float Full(Inventory inventory)
    {
        var held = 0f;
        foreach (var item in inventory.GetAllItems())
            held += (float)item.m_stack / Mathf.Max(1, item.m_shared.m_maxStackSize);
        // Four full stacks in 8 slots give 0.5, which shows step 5.
        return Mathf.Clamp01(held / Mathf.Max(1, inventory.GetWidth() * inventory.GetHeight()));
    }

    private void Start()
    {
        var box = GetComponent<Container>();
        var net = GetComponent<ZNetView>();
        inventory = box != null && net != null && net.GetZDO() != null ? box.GetInventory() : null;
        var look = transform.Find(KwPileModel.LookName);
        // Disabled without subscribing, so the fill steps stay as the model left them.
        if (inventory == null || look == null || !KwIcons.CanRender)
        {
            enabled = false;
            return;
        }

        fills = KwPileModel.Fills(look);
        inventory.m_onChanged += Changed;
        Changed();
    }

    private void OnDestroy()
    {
        if (inventory != null) inventory.m_onChanged -= Changed;
    }

    private void Changed()
    {
        try { Show(); }
        catch (System.Exception exception) { PatchGuard.Guard.Report(exception, "Broadside pile fill"); }
    }

    private void Show()
    {
        // Unity's == is true for a destroyed component, so a late inventory change does nothing.
        if (this == null || inventory == null) return;
        var shown = Shown(Full(inventory), inventory.NrOfItems() > 0);
        // The fill starts at -1, so the first call always applies.
        if (shown == this.shown) return;
        this.shown = shown;
        for (var i = 0; i < fills.Length; i++)
        {
            var step = fills[i];
            // Step i is on when i is below the shown count. Missing steps are skipped, and
            // SetActive runs only on a real change.
            if (step != null && step.activeSelf != i < shown) step.SetActive(i < shown);
        }
    }

    private GameObject[] fills = new GameObject[Steps];
    private int shown = -1;
}
