/*
 * Breaks up every piece riding a ship, in two ways. Gather claims each rider, breaks it and turns
 * the item drops it spawned into cloned item data, destroying the drops, so the caller receives
 * the resources as a list; Wreck removes or breaks the riders and leaves their drops. Both loop
 * over a copy of the rider set, since a step can forget a rider from the ship, and run each step
 * through KwShipBody.Step.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Breaks up the pieces riding on a ship, gathering what they drop.
    public static class KwShipRiderBreak
    {
        /// <summary>
        /// Reused buffer for the drops of one Collect call; cleared before and after.
        /// </summary>
        private static readonly List<ItemDrop> made = new List<ItemDrop>();

        public static List<ItemDrop.ItemData> Gather(KwShipBody body)
        {
            var items = new List<ItemDrop.ItemData>();
            KwShipRiders ship = body.GetComponent<KwShipRiders>();
            if (ship == null) { return items; }
            foreach (KwShipRider rider in new List<KwShipRider>(ship.Riders))
            {
                KwShipBody.Step("Broadside ship rider broken up", () => Take(ship, rider, items));
            }
            return items;
        }

        private static void Take(KwShipRiders ship, KwShipRider rider, List<ItemDrop.ItemData> items)
        {
            ZNetView view = rider != null ? rider.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) { return; }
            ship.Forget(rider);
            view.ClaimOwnership();
            // Drops at or past this index in ItemDrop.s_instances are taken as spawned by this
            // break.
            int from = ItemDrop.s_instances.Count;
            Break(rider.gameObject);
            Collect(from, items);
        }

        private static void Break(GameObject piece)
        {
            WearNTear wear;
            if (piece.TryGetComponent(out wear))
            {
                // WearNTear pieces break through their own destroy; others drop resources through
                // Piece, when present, and are destroyed through the scene.
                wear.Destroy(null, false);
                return;
            }
            piece.GetComponent<Piece>()?.DropResources(null);
            ZNetScene.instance.Destroy(piece);
        }

        private static void Collect(int from, List<ItemDrop.ItemData> items)
        {
            made.Clear();
            for (int i = from; i < ItemDrop.s_instances.Count; i++) { made.Add(ItemDrop.s_instances[i]); }
            foreach (ItemDrop item in made)
            {
                // Only valid drops owned by this client are taken; the rest stay in the world.
                if (item == null || item.m_nview == null || !item.m_nview.IsValid() || !item.m_nview.IsOwner())
                {
                    continue;
                }
                ItemDrop.ItemData data = item.m_itemData.Clone();
                // A clone without a drop prefab gets one looked up by the drop object's prefab
                // name.
                if (data.m_dropPrefab == null)
                {
                    data.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(item.gameObject));
                }
                items.Add(data);
                ZNetScene.instance.Destroy(item.gameObject);
            }
            made.Clear();
        }

        public static void Wreck(KwShipRiders ship)
        {
            foreach (KwShipRider rider in new List<KwShipRider>(ship.Riders))
            {
                KwShipBody.Step("Broadside ship rider wrecked", () => Sink(ship, rider));
            }
        }

        private static void Sink(KwShipRiders ship, KwShipRider rider)
        {
            ZNetView view = rider != null ? rider.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) { return; }
            WearNTear wear;
            if (rider.TryGetComponent(out wear))
            {
                // A WearNTear piece is removed whoever owns it, but only the owner forgets it from
                // the ship here.
                if (view.IsOwner()) { ship.Forget(rider); }
                wear.Remove(false);
                return;
            }
            // Pieces without WearNTear are claimed and broken as in Gather, but their drops are
            // not collected.
            ship.Forget(rider);
            view.ClaimOwnership();
            Break(rider.gameObject);
        }
    }
}
