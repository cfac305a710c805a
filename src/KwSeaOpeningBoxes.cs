/*
 * Stores, per part index, the box objects a hull part's cuts produce, on a component added to the
 * ship's collider holder on first use. Redraw builds the new boxes for a piece, records them under
 * the index, hands the old and new colliders to KwHoleBoxes.Rebox, then disables and destroys the
 * old boxes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public sealed class KwSeaOpeningBoxes : MonoBehaviour
    {
        // The boxes a part's cuts leave, by part index.
        private readonly Dictionary<int, List<GameObject>> kept = new Dictionary<int, List<GameObject>>();

        public static void Keep(Transform holder, int index, List<GameObject> made)
        {
            // A negative index is dropped and nothing is recorded.
            if (index < 0) return;
            Of(holder).kept[index] = made;
        }

        private static KwSeaOpeningBoxes Of(Transform holder)
        {
            KwSeaOpeningBoxes boxes = holder.GetComponent<KwSeaOpeningBoxes>();
            return boxes != null ? boxes : holder.gameObject.AddComponent<KwSeaOpeningBoxes>();
        }

        public static (int, int) Redraw(KwSeaShip ship, int index, KwBpPiece piece)
        {
            Transform holder = ship.Colliders;
            KwSeaOpeningBoxes boxes = Of(holder);
            List<GameObject> before;
            // An index with nothing recorded yields an empty old list, so nothing is destroyed.
            List<GameObject> old = boxes.kept.TryGetValue(index, out before) ? before : new List<GameObject>();
            // A null piece gives an empty list, so the part loses all its boxes.
            List<GameObject> made = piece != null ? Made(ship, holder, piece) : new List<GameObject>();
            boxes.kept[index] = made;
            // Old colliders are handed over while their objects still exist; they are disabled and
            // destroyed only afterwards.
            KwHoleBoxes.Rebox(
                ((Component)ship).transform, Colliders(old), Colliders(made));
            // And the boxes the cuts left on this hull, where it carries any.
            foreach (GameObject box in old)
            {
                // Destroy takes effect at frame end, so SetActive(false) takes the box out of play
                // at once; null entries are boxes already destroyed.
                if (box != null) { box.SetActive(false); Destroy(box); }
            }
            return (old.Count, made.Count);
        }

        // The boxes a part's own cuts stand: a planking run seated on the
        // keels, or a cabin's opened walls.
        private static List<GameObject> Made(KwSeaShip ship, Transform holder, KwBpPiece piece)
        {
            string text = KwShipParts.Saved(piece);
            KwSpan span;
            // Planking needs both the prefab match and a parsed span; otherwise a cabin spec is
            // tried, then nothing.
            if (piece.Prefab == "KW_gen_planking" && KwSpan.TryParse(text, out span))
            {
                var seat = new KwSeatAt(ship.Keels, piece.Position, piece.Rotation * Vector3.forward).Seated(span);
                return KwShipColliders.Sides(holder, piece, seat);
            }
            KwCabinSpec cabin;
            if (KwHouses.IsPart(piece.Prefab) && KwCabinSpec.TryParse(text, out cabin))
                return KwShipHouses.Opened(holder, piece, cabin);
            return new List<GameObject>();
        }

        private static List<BoxCollider> Colliders(List<GameObject> boxes)
        {
            List<BoxCollider> made = new List<BoxCollider>();
            foreach (GameObject box in boxes)
            {
                BoxCollider collider;
                if (box != null && box.TryGetComponent(out collider)) made.Add(collider);
            }
            return made;
        }
    }
}
