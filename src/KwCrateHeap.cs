/*
 * Places one to four extra copies of a dropped item's visible meshes next to it, and the number of
 * copies grows with the stack size. Update polls once per Look second. Check reloads the item only
 * when its network data revision changes, and it calls Build only when the copy count changes.
 * Build destroys the old copies and reads the mesh parts once through KwCrateHeapParts. It then
 * lays each copy out with Offset and a yaw seeded from the network id, so a rebuild repeats the
 * same yaws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside
{
    // Кучка: копии видимых частей предмета, сложенные рядом с ним; их число
    // растёт с размером стопки.
    public sealed class KwCrateHeap : MonoBehaviour
    {
        /// <summary>
        /// Upper limit on the number of copies, whatever the stack.
        /// </summary>
        private const int Most = 4;
        /// <summary>
        /// Seconds between checks of the network data.
        /// </summary>
        private const float Look = 1f;
        /// <summary>
        /// Fraction of the item's height by which the third and fourth copies are raised.
        /// </summary>
        private const float Rise = 0.8f;
        /// <summary>
        /// Largest random yaw of a copy, in degrees either way.
        /// </summary>
        private const float Jitter = 12f;

        private readonly List<GameObject> copies = new List<GameObject>();
        private List<(Mesh, Material[], Matrix4x4, int, ShadowCastingMode)> parts;
        private ItemDrop drop;
        private ZNetView view;
        /// <summary>
        /// With this start value the first Check goes ahead for any revision other than
        /// uint.MaxValue.
        /// </summary>
        private uint seen = uint.MaxValue;
        /// <summary>
        /// Extra never returns -1, so the first Check always calls Build, even for a count of 0.
        /// </summary>
        private int shown = -1;
        private float next;
        public static readonly int HeapHash = "kwc_heap".GetStableHashCode();

        public static void Add(ItemDrop drop)
        {
            // The component check keeps repeated calls from stacking several heaps on one item.
            if (KwCargoModel.Screens && drop.GetComponent<KwCrateHeap>() == null)
                drop.gameObject.AddComponent<KwCrateHeap>();
        }

        public static int Extra(int stack)
        {
            // Example: stack 1 gives 0, stack 5 gives floor(2.32) = 2, stack 20 gives 4, and stack
            // 100 gives 6, which is capped to 4.
            return stack > 1 ? Math.Min(Most, (int)Math.Floor(Math.Log(stack, 2))) : 0;
        }

        private void Start()
        {
            drop = GetComponent<ItemDrop>();
            view = GetComponent<ZNetView>();
            // A disabled component gets no further Update calls, so the heap stays inert.
            if (drop == null || view == null || !KwCargoModel.Screens) { enabled = false; }
        }

        private void Update()
        {
            if (Time.time < next) { return; }
            next = Time.time + Look;
            PatchGuard.Guard.Run("Broadside crate heap", h => h.Check(), this);
        }

        private void Check()
        {
            ZDO zdo = view.GetZDO();
            // An unchanged revision skips the reload, so drop.Load runs only after the network
            // data changes.
            if (zdo is null || zdo.DataRevision == seen) { return; }
            seen = zdo.DataRevision;
            drop.Load();
            int count = Extra(drop.m_itemData.m_stack);
            if (count != shown) { Build(count); }
        }

        private void Build(int count)
        {
            foreach (GameObject copy in copies) { Destroy(copy); }
            copies.Clear();
            shown = count;
            // The parts are cached from the first Build and reused on every rebuild.
            parts = parts ?? KwCrateHeapParts.Read(drop);
            if (count == 0 || parts.Count == 0) { return; }
            (Vector3 across, float wide, float high) = KwCrateHeapParts.Measure(gameObject);
            // Seeding with the item's id gives the same yaws on every rebuild of this item.
            var random = new System.Random((int)view.GetZDO().m_uid.ID);
            for (int k = 0; k < count; k++)
                Place(Offset(k, across, wide, high), (float)(random.NextDouble() * 2 - 1) * Jitter);
        }

        private static Vector3 Offset(int k, Vector3 across, float wide, float high)
        {
            // k=0 and k=1 sit a full width to either side. k=2 and k=3 sit half a width out and
            // are raised. For example, with wide 0.4 and high 0.3, k=2 lands 0.2 across and 0.24
            // up.
            float side = k % 2 == 0 ? 1 : -1;
            return k < 2
                ? across * (side * wide)
                : across * (side * wide * 0.5f) + Vector3.up * (high * Rise);
        }

        private void Place(Vector3 offset, float yaw)
        {
            Transform world = transform;
            // Копия сдвигается на offset и поворачивается вокруг позиции предмета,
            // а не вокруг начала координат.
            Matrix4x4 path = Matrix4x4.TRS(offset, Quaternion.identity, Vector3.one)
                * Matrix4x4.Translate(world.position) * Matrix4x4.Rotate(Quaternion.Euler(0f, yaw, 0f))
                * Matrix4x4.Translate(-world.position) * world.localToWorldMatrix;
            foreach ((Mesh mesh, Material[] mats, Matrix4x4 at, int layer, ShadowCastingMode cast) in parts)
            {
                // The "kwc_heap" name lets Read and Measure leave copies out of their scans.
                var copy = new GameObject("kwc_heap") { layer = layer };
                // at holds the part relative to the item root, so path * at gives its world pose
                // for this copy.
                Matrix4x4 runs = path * at;
                copy.transform.SetPositionAndRotation(runs.GetColumn(3), runs.rotation);
                copy.transform.localScale = runs.lossyScale;
                // Parenting after the world pose is set keeps that pose, and the copy then moves
                // with the item.
                copy.transform.SetParent(world, worldPositionStays: true);
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = mats;
                copy.GetComponent<MeshRenderer>().shadowCastingMode = cast;
                copies.Add(copy);
            }
        }
    }
}
