/*
 * Turns each existing build piece in a decorating area into space that new decor must avoid, plus
 * points the layout treats as approaches or yards. Add puts a piece into one rule family in a
 * fixed order: decorations, then pieces with a Ship or Vagon component, then passages, then
 * stations, and last the smaller used pieces; the first family that claims the piece ends the
 * search. Clearance boxes go into the area's Kept list, approach points into Ways, yard centres
 * into Yards, and known decorations into Existing with their spacing. BoundsOf and the box helpers
 * take sizes from colliders or from the piece's own axes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public static class KwDecorClearRules
    {
        /// <summary>
        /// Compared with CraftingStation.m_name; only a station with this name also marks a yard.
        /// </summary>
        const string Workbench = "$piece_workbench";

        public static void Add(KwDecorArea area, Piece piece)
        {
            // Decorations only record their own footprint and add no clearance, so they skip every
            // other rule even when Standing finds no def.
            if (KwDecorSurface.Decoration(piece))
            {
                Standing(area, piece);
                return;
            }

            // Short-circuit order matters: a piece that is both a passage and a station gets only
            // the passage boxes.
            if (Moving(area, piece) || Passage(area, piece) || Station(area, piece))
            {
                return;
            }

            // Only pieces that none of the three rules claimed reach the small per-use boxes.
            KwDecorClearRules.Used(piece, area.Kept);
        }

        /// <summary>
        /// A ship keeps its collider bounds grown by 1.5 and also counts as a yard; a Vagon gets a
        /// fixed 1.6 square about its pivot. Returning false lets Add try the next rule.
        /// </summary>
        static bool Moving(KwDecorArea area, Piece piece)
        {
            if (piece.GetComponent<Ship>() != null)
            {
                area.Kept.Add(KwDecorBox.Around(BoundsOf(piece), 1.5f));
                area.Yards.Add(piece.transform.position);

                return true;
            }

            if (piece.GetComponent<Vagon>() == null)
            {
                return false;
            }

            area.Kept.Add(KwDecorClearRules.Square(piece.transform, 1.6f));

            return true;
        }

        /// <summary>
        /// Door and portal boxes lie along the piece's right axis, and each also adds approach
        /// points 1.5 in front and 1.5 behind; stairs and ladders instead keep their padded bounds
        /// and one approach point at the pivot.
        /// </summary>
        static bool Passage(KwDecorArea area, Piece piece)
        {
            Transform t = piece.transform;

            if (piece.GetComponent<Door>() != null)
            {
                // The width is the bounds' reach along the door's right axis plus 0.3, never below
                // 0.9: a reach of 0.8 gives max(0.9, 1.1) = 1.1.
                area.Kept.Add(new KwDecorBox(
                    t.position,
                    t.right,
                    Mathf.Max(0.9f, KwDecorClearRules.Across(BoundsOf(piece), t.right) + 0.3f),
                    2f));
            }
            else if (piece.GetComponent<TeleportWorld>() != null)
            {
                area.Kept.Add(new KwDecorBox(t.position, t.right, 1.8f, 3f));
            }
            else if (Climbs(piece))
            {
                area.Kept.Add(KwDecorBox.Around(BoundsOf(piece), 1.5f));

                area.Ways.Add(t.position);

                return true;
            }
            else
            {
                return false;
            }

            // Reached only by doors and portals; every other branch has already returned.
            area.Ways.Add(t.position + t.forward * 1.5f);
            area.Ways.Add(t.position - t.forward * 1.5f);

            return true;
        }

        /// <summary>
        /// Matches by name first, ignoring case, so "Stair" and "woodladder" both count, then falls
        /// back to any Ladder component in the children.
        /// </summary>
        static bool Climbs(Piece piece)
        {
            return piece.name.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0
                || piece.name.IndexOf("ladder", StringComparison.OrdinalIgnoreCase) >= 0
                || piece.GetComponentInChildren<Ladder>() != null;
        }

        /// <summary>
        /// A crafting station keeps a square of 2 about its pivot and a box 2 ahead with an
        /// approach point there; the one named Workbench also marks a yard. Fires, cooking
        /// stations, smelters, fermenters and beehives get a 1.6 square, station extensions a 1
        /// square.
        /// </summary>
        static bool Station(KwDecorArea area, Piece piece)
        {
            Transform t = piece.transform;

            CraftingStation bench = piece.GetComponent<CraftingStation>();

            if (bench != null)
            {
                area.Kept.Add(Square(t, 2f));
                area.Kept.Add(Front(t, 2f, 1.2f, 1.5f));

                area.Ways.Add(t.position + t.forward * 2f);

                if (bench.m_name == Workbench)
                {
                    area.Yards.Add(t.position);
                }

                return true;
            }

            bool near =
                piece.GetComponent<Fireplace>() != null
                || piece.GetComponent<CookingStation>() != null
                || piece.GetComponent<Smelter>() != null
                || piece.GetComponent<Fermenter>() != null
                || piece.GetComponent<Beehive>() != null;

            if (near || piece.GetComponent<StationExtension>() != null)
            {
                area.Kept.Add(Square(t, near ? 1.6f : 1f));
            }

            // The extension check is repeated so the result agrees with whether a box was added.
            return near || piece.GetComponent<StationExtension>() != null;
        }

        /// <summary>
        /// Checks run in order and stop at the first match, so a piece with several of these
        /// components gets only the first rule's boxes; any other piece adds nothing.
        /// </summary>
        static void Used(Piece piece, List<KwDecorBox> boxes)
        {
            Transform t = piece.transform;

            if (piece.GetComponent<Container>() != null)
            {
                boxes.Add(Square(t, 0.5f));
                // A second box sits 0.9 ahead of the pivot along the piece's forward axis, in
                // front of the container.
                boxes.Add(Front(t, 0.9f, 0.8f, 0.7f));

                return;
            }

            if (piece.GetComponent<Bed>() != null)
            {
                boxes.Add(KwDecorBox.Around(BoundsOf(piece), 1f));

                return;
            }

            if (piece.GetComponent<Sign>() != null)
            {
                boxes.Add(Front(t, 0.7f, 0.7f, 0.7f));

                return;
            }

            if (piece.GetComponent<ItemStand>() != null)
            {
                boxes.Add(Square(t, 0.6f));
            }
        }

        /// <summary>
        /// Looks the prefab name up in KwDockside.Defs; with no entry, or an entry without Decor,
        /// nothing is added, otherwise the footprint at the current position and rotation is stored
        /// with the def's spacing.
        /// </summary>
        static void Standing(KwDecorArea area, Piece piece)
        {
            string prefab = Utils.GetPrefabName(piece.gameObject);

            KwDockDef def = Array.Find(KwDockside.Defs, d => d.Prefab == prefab);

            if (def == null || def.Decor == null)
            {
                return;
            }

            Transform t = piece.transform;

            area.Existing.Add((KwDecorFoot.Box(def.Decor, t.position, t.rotation), def.Decor.Spacing));
        }

        static KwDecorBox Square(Transform at, float half)
        {
            return new KwDecorBox(at.position, at.right, half, half);
        }

        static KwDecorBox Front(Transform at, float ahead, float halfX, float halfZ)
        {
            return new KwDecorBox(at.position + at.forward * ahead, at.right, halfX, halfZ);
        }

        // How far the footprint strays to either side.
        static float Across(Bounds bounds, Vector3 way)
        {
            // Projects the axis-aligned extents onto a horizontal direction: extents x 0.8 and z
            // 0.1 with way (0.6, 0, 0.8) give 0.48 + 0.08 = 0.56.
            return Mathf.Abs(way.x) * bounds.extents.x + Mathf.Abs(way.z) * bounds.extents.z;
        }

        // Colliders, not renderers, which would take in the halo and the flame.
        public static Bounds BoundsOf(Piece piece)
        {
            Bounds? all = null;

            foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
            {
                all = Join(all, collider.bounds);
            }

            // Pieces with no colliders fall back to renderers, and with neither to a unit cube at
            // the pivot.
            if (all == null)
            {
                foreach (Renderer renderer in piece.GetComponentsInChildren<Renderer>())
                {
                    all = Join(all, renderer.bounds);
                }
            }

            return all ?? new Bounds(piece.transform.position, Vector3.one);
        }

        static Bounds Join(Bounds? all, Bounds more)
        {
            // Null means nothing collected yet, so the first bounds are taken as they are instead
            // of being grown from a default box at the origin.
            if (all == null)
            {
                return more;
            }

            Bounds grown = all.Value;
            grown.Encapsulate(more);

            return grown;
        }
    }
}
