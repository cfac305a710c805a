using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>The hung shield's look: the item's own attach object,
    /// set at the vanilla item stand's own attach point, scaled to
    /// the item's level and with the item's horizontal stand offset
    /// applied. Its colliders are destroyed, so the shown shield
    /// neither collides nor takes hovers.</summary>
    public static class KwShieldShow
    {
        /// <summary>Hangs the shield under a hook. Returns null when
        /// the item has nothing to show.</summary>
        public static GameObject Hang(Transform slot, ItemDrop.ItemData item)
        {
            // Only items the vanilla item stand can show get a look.
            GameObject prefab = item.m_dropPrefab != null
                ? ItemStand.GetAttachPrefab(item.m_dropPrefab) : null;
            if (prefab == null) return null;
            // The mount: the vanilla stand's attach point, measured
            // off its own pivot.
            var (at, turn, scale) = Hook();
            // An empty parent carries the stand's mount pose, so the attach keeps its own
            // prefab-local pose under it.
            Transform mounted = new GameObject("shield") {
                layer = slot.gameObject.layer
            }.transform;
            mounted.SetParent(slot, false);
            mounted.SetLocalPositionAndRotation(at, turn);
            mounted.localScale = scale;
            var attach = UnityEngine.Object.Instantiate(
                ItemStand.GetAttachGameObject(prefab), mounted, false);
            attach.transform.SetLocalPositionAndRotation(
                prefab.transform.localPosition, prefab.transform.localRotation);
            // The mesh's own scale, then the item's level.
            attach.transform.localScale = Vector3.Scale(
                prefab.transform.localScale, item.GetScale(item.m_quality));
            // The offset goes after the level scale, so its scale multiplies on top.
            Offset(attach.transform, item);
            // Destroy takes effect at frame end; the shown shield then neither collides nor blocks
            // the hook's box.
            foreach (Collider guide in attach.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(guide);
            // Equipment visuals take the item's variant.
            attach.GetComponentInChildren<IEquipmentVisual>()?.Setup(item.m_variant);
            return mounted.gameObject;
        }

        /// <summary>Applies the item's first horizontal stand offset -
        /// move, rotation and scale - to the shown attach.</summary>
        private static void Offset(Transform attached, ItemDrop.ItemData item)
        {
            foreach (ItemStand.OrientationSettings orientation
                in item.m_shared.m_itemStandOffsets)
            {
                // Only horizontal settings apply; the first one that matches wins.
                if ((orientation.m_orientations
                     & ItemStand.Orientation.m_attachHorizontal) == 0) continue;
                attached.localPosition += orientation.m_position;
                attached.localRotation *= Quaternion.Euler(orientation.m_rotation);
                attached.localScale = Vector3.Scale(
                    attached.localScale, orientation.m_scale);
                break;
            }
        }

        /// <summary>The point a shield is mounted from:
        /// <see cref="ItemStand.m_attachOther"/>'s own position,
        /// rotation and scale relative to the vanilla stand's pivot,
        /// read the first time the stand prefab is there and kept.
        /// Until then a fixed fallback is used.</summary>
        private static (Vector3 At, Quaternion Turn, Vector3 Scale) Hook()
        {
            // The mount is measured once and cached; the fallback is not cached, so it is retried
            // until the stand prefab exists.
            if (hook != null) return hook.Value;
            ItemStand stand = ZNetScene.instance != null
                && ZNetScene.instance.GetPrefab("itemstand") != null
                ? ZNetScene.instance.GetPrefab("itemstand")
                    .GetComponent<ItemStand>() : null;
            if (stand == null || stand.m_attachOther == null)
                return (new Vector3(0f, 0f, 0.05f), Quaternion.identity, Vector3.one);
            // Position, rotation and scale all go through the stand's
            // own frame.
            Transform frame = stand.transform;
            Transform attached = stand.m_attachOther;
            // Per-axis division by the stand's world scale; a zero axis there would give infinity.
            Vector3 scale = Vector3.Scale(attached.lossyScale, new Vector3(
                1f/frame.lossyScale.x, 1f/frame.lossyScale.y,
                1f/frame.lossyScale.z));
            hook = ValueTuple.Create(frame.InverseTransformPoint(
                    attached.position),
                Quaternion.Inverse(frame.rotation)*attached.rotation,
                scale);
            return hook.Value;
        }
        private static (Vector3 At, Quaternion Turn, Vector3 Scale)? hook;
    }
}
