using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// A hatch cover on a hull: the two leaves of plank turn up to stand upright on its long sides
// when open, settled back to lie flat over the opening when shut.
//
// The setting lives on the ship's zdo, one key per hatch.
public sealed class KwShipHatch : MonoBehaviour, Interactable, Hoverable
{
    // Half a second from shut to upright.
    private const float SwingPerSecond = 2f;
    private const float OpenAngle = 110f;

    // Every hatch cover alive, for the nearest one that answers a shout.
    private static readonly List<KwShipHatch> all = new();

    private ZNetView? ship;
    private int key;
    private string call = "";
    private Transform? leaf0, leaf1;
    private bool doors;
    private float stage;

    public bool IsOpen => ship != null && ship.IsValid() && ship.GetZDO().GetBool(key);

    public static void Make(Transform made, string prefab, ZNetView ship, int index)
    {
        KwShipHatch hatch = made.gameObject.AddComponent<KwShipHatch>();
        KwHatchCover? part = ZNetScene.instance.GetPrefab(prefab)?.GetComponent<KwHatchCover>();
        hatch.ship = ship;
        hatch.doors = part != null && part.Doors;
        // Keys and RPC names carry the index, so several hatches on one ship each keep their own
        // setting.
        hatch.key = ("kw_hatch" + index + "_open").GetStableHashCode();
        hatch.call = "KW_Hatch" + index + "_Toggle";
        hatch.leaf0 = made.Find("leaf0");
        hatch.leaf1 = made.Find("leaf1");
        ship.Register(hatch.call, _ => PatchGuard.Guard.Run("Broadside ship hatch", hatch.Flip));
        // The pose starts at the stored setting, so a hatch loaded open does not swing up on
        // spawn.
        hatch.stage = hatch.IsOpen ? 1f : 0f;
        hatch.Pose();
        all.Add(hatch);
    }

    // The cover nearest a point within reach.
    public static KwShipHatch? Nearest(Vector3 point, float range)
    {
        KwShipHatch? found = null;
        float best = range * range;
        foreach (KwShipHatch? hatch in all)
        {
            // Destroyed entries sort as infinitely far and so are never picked.
            float d = hatch != null ? (hatch.transform.position - point).sqrMagnitude : float.MaxValue;
            if (d < best)
            {
                best = d;
                found = hatch;
            }
        }
        return found;
    }

    private void OnDestroy()
    {
        all.Remove(this);
        // Unregistering on destroy keeps a rebuilt hatch with the same index from finding a stale
        // handler.
        if (ship != null && call.Length > 0) ship.Unregister(call);
    }

    // Swings toward the stored setting.
    private void Update()
    {
        float want = IsOpen ? 1f : 0f;
        // Once at rest nothing is posed, so idle hatches cost no transform writes.
        if (Mathf.Approximately(stage, want)) return;
        stage = Mathf.MoveTowards(stage, want, SwingPerSecond * Time.deltaTime);
        Pose();
    }

    private void Pose()
    {
        // SmoothStep eases each end of the swing; at stage 1 the leaves stand at 110 degrees, past
        // upright.
        float angle = Mathf.SmoothStep(0f, OpenAngle, stage);
        // Door-style leaves turn about z like leaf1; plain covers tip leaf0 about x the other way.
        if (leaf0 != null) leaf0.localRotation = doors ? Quaternion.Euler(0f, 0f, angle) : Quaternion.Euler(-angle, 0f, 0f);
        if (leaf1 != null) leaf1.localRotation = Quaternion.Euler(0f, 0f, -angle);
    }

    // Only the owner's zdo holds the setting: everyone shouts, and the owner writes it back.
    private void Flip()
    {
        if (ship != null && ship.IsValid() && ship.IsOwner()) ship.GetZDO().Set(key, !IsOpen);
    }

    // Stands the cover open if it is shut.
    public void OpenUp()
    {
        // Only sends when shut, since the RPC toggles and would close an open hatch.
        if (!IsOpen && ship != null && ship.IsValid()) ship.InvokeRPC(call);
    }

    // The call runs on the cover's owner, and only that owner's zdo is ever written.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || ship == null || !ship.IsValid()) return false;
        ship.InvokeRPC(call);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize("Hatch\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsOpen ? "Shut" : "Open"));

    public string GetHoverName() => "Hatch";

    public float GetHoverOffset() => 0f;
}
