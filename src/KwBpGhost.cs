/*
 * Builds blueprint previews one entry at a time. Queue adds an entry to waiting and starts the
 * Work coroutine through KwBpRunner unless one is already running; the callback passed with it
 * clears running and making. Work feeds each piece into a KwBpMeshSet, yielding whenever the pace
 * is spent. Assemble then hangs the combined meshes and loose parts under the entry's prefab,
 * dresses the sails, renders the icon once and refreshes the placement ghost. Want and Held only
 * queue entries that are not yet looked, not being made and not already waiting.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The selected blueprint's preview: its pieces' meshes combined into one per
    /// material under the entry's prefab, plus the loose parts as children. The
    /// combine runs across frames, one entry at a time, queued when it is wanted.
    public static class KwBpGhost
    {
        static readonly Queue<KwBpEntry> waiting = new Queue<KwBpEntry>();
        static KwBpEntry making;
        static bool running;

        public static void Queue(KwBpEntry entry)
        {
            if (!waiting.Contains(entry)) waiting.Enqueue(entry);
            if (running) return;
            running = true;
            // The running flag keeps a second coroutine from starting while one is draining the
            // queue.
            KwBpRunner.Run("Broadside blueprint ghost", Work(), () => { running = false; making = null; });
        }

        public static void Want(KwBpEntry entry)
        {
            // Unlike Queue, Want skips the entry being built, so Queue alone can queue a remake of
            // it.
            if (!entry.Looked && entry != making && !waiting.Contains(entry)) Queue(entry);
        }

        public static void Held(Player player)
        {
            KwBpEntry entry = KwBpEntries.Of(player.GetSelectedPiece());
            if (entry != null) Want(entry);
        }

        /// The ghost's combined pieces gone (the entry is about to be remade).
        public static void Clear(KwBpEntry entry)
        {
            // Resetting Looked lets Want queue the entry again.
            entry.Looked = false;
            foreach (Mesh m in entry.Meshes) Object.DestroyImmediate(m);
            entry.Meshes.Clear();
            Transform t = entry.Prefab.transform;
            // Children are destroyed from last to first because DestroyImmediate shrinks
            // childCount at once.
            for (int i = t.childCount - 1; i >= 0; i--) Object.DestroyImmediate(t.GetChild(i).gameObject);
        }

        static IEnumerator Work()
        {
            while (waiting.Count > 0)
            {
                // Setting making here keeps Want from queueing the same entry while it is built.
                KwBpEntry entry = making = waiting.Dequeue();
                // The blueprint is captured at the start, so Assemble can tell whether the entry
                // changed during the yields.
                KwBlueprint blueprint = entry.Blueprint;
                Vector3 anchor = entry.Anchor;
                KwBpMeshSet set = new KwBpMeshSet
                {
                    Decks = KwSole.Decks(blueprint),
                    Shut = true,
                    Keels = KwKeelLines.Of(blueprint)
                };
                KwBpPace pace = new KwBpPace(int.MaxValue);
                foreach (KwBpPiece piece in blueprint.Pieces)
                {
                    set.Add(piece, anchor);
                    // The pace is restarted after resuming, so each slice gets a fresh allowance.
                    if (pace.Spent()) { yield return null; pace.Restart(); }
                }
                Assemble(entry, set, blueprint);
                making = null;
            }
        }

        /// One child per combined material mesh and one per loose part; dropped if
        /// the entry went or changed meanwhile.
        static void Assemble(KwBpEntry entry, KwBpMeshSet set, KwBlueprint blueprint)
        {
            List<(Material, Mesh)> combined = set.Combine("KW_bp_" + blueprint.Name);
            // If the prefab was destroyed or the entry was given another blueprint meanwhile, the
            // new meshes are destroyed rather than attached.
            if (entry.Prefab == null || entry.Blueprint != blueprint)
            {
                combined.ForEach(part => Object.Destroy(part.Item2));
                return;
            }
            // Removes the meshes and children of any earlier look before the new ones are added.
            Clear(entry);
            for (int i = 0; i < combined.Count; i++)
            {
                entry.Meshes.Add(combined[i].Item2);
                // Children are named "model", then "model1", "model2" and so on.
                Child(entry.Prefab, i == 0 ? "model" : "model" + i, combined[i].Item2,
                    new[] { combined[i].Item1 }, Matrix4x4.identity);
            }
            foreach ((Mesh mesh, Material[] materials, Matrix4x4 at) in set.Loose)
                Child(entry.Prefab, "part", mesh, materials, at);
            KwSailGhost.Dress(entry.Prefab, entry.Blueprint, entry.Anchor, entry.Meshes);
            entry.Looked = true;
            // Iconed is set only when RenderAll reports at least one icon, so an icon that was not
            // made is tried again on the next assemble.
            if (!entry.Iconed) entry.Iconed = KwIcons.RenderAll(new[] { entry.Prefab }, entry.Source) > 0;
            Reghost(entry);
        }

        static void Child(GameObject parent, string name, Mesh mesh, Material[] materials, Matrix4x4 at)
        {
            GameObject part = new GameObject(name) { layer = parent.layer };
            part.transform.SetParent(parent.transform, false);
            // Column 3 of the matrix holds the translation.
            part.transform.localPosition = at.GetColumn(3);
            part.transform.localRotation = at.rotation;
            part.transform.localScale = at.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = materials;
        }

        /// Rebuilds the placement ghost if the player is holding this entry.
        static void Reghost(KwBpEntry entry)
        {
            Player player = Player.m_localPlayer;
            Piece held = player != null && player.InPlaceMode() ? player.GetSelectedPiece() : null;
            // Rebuilds the ghost only when the selected piece's object is this entry's prefab.
            if (held != null && held.gameObject == entry.Prefab) player.SetupPlacementGhost();
        }
    }
}
