using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The colliders a mast's tops stand on, built from its saved value as the mast piece arrives.
    /// </summary>
    public static class KwMastTopColliders
    {
        private const float Thin = 0.06f;

        public static void Add(Transform holder, KwBlueprint blueprint)
        {
            for (int i = 0; i < blueprint.Pieces.Count; i++)
                Add(holder, blueprint.Pieces[i], i);
        }

        public static void Add(Transform holder, KwBpPiece piece, int index)
        {
            if (piece.Prefab != "KW_gen_sail"
                || !KwMastSpec.TryParse(KwShipParts.Saved(piece), out var mast))
                return;
            // Children added from here on are this mast's, and are tagged with its index so Remove
            // can find them.
            var first = holder.childCount;
            if (mast.Tops.Nest)
                Nest(holder, piece, mast);
            if (mast.Tops.HasTop)
                Top(holder, piece, mast);
            for (int i = first; i < holder.childCount; i++)
                holder.GetChild(i).gameObject.AddComponent<KwMastTopOf>().Index = index;
        }

        /// <summary>Takes off the tops a mast had, for when it changes or is gone.</summary>
        public static void Remove(Transform holder, int index)
        {
            for (int i = holder.childCount - 1; i >= 0; i--)
            {
                var child = holder.GetChild(i);
                if (child.TryGetComponent<KwMastTopOf>(out var made) && made.Index == index)
                    Object.DestroyImmediate(child.gameObject);
            }
        }

        /// <summary>A nest: a floor of two square boxes an eighth turn apart, ringed by boards.</summary>
        private static void Nest(Transform holder, KwBpPiece piece, KwMastSpec mast)
        {
            var at = mast.Tops.NestAt;
            var reach = KwMastTops.NestRadius(mast.Mast);
            // Two squares turned 45° apart give an octagonal floor close to the nest's circle.
            foreach (var yaw in new[] { 0f, 45f })
                Box(holder, piece, new Vector3(0f, 0f, at - 0.05f),
                    new Vector3(1.9f * reach, 0.1f, 1.9f * reach), yaw);
            // The ring sits 4 cm inside the floor; repeating the first point closes it.
            var line = KwMastTopShapes.Circle(reach - 0.04f, 8);
            line.Add(line[0]);
            Boards(holder, piece, line, at, 1f);
        }

        /// <summary>
        /// A top of boards: a floor spanning its outline, and a low bulwark raised around its edge.
        /// </summary>
        private static void Top(Transform holder, KwBpPiece piece, KwMastSpec mast)
        {
            var at = mast.Tops.TopAt;
            var line = KwMastTopShapes.Outline(mast, mast.Tops);
            var low = line[0];
            var high = line[0];
            foreach (var p in line)
            {
                low = Vector2.Min(low, p);
                high = Vector2.Max(high, p);
            }
            var middle = (low + high) / 2f;
            var extent = high - low;
            Box(holder, piece, new Vector3(middle.x, middle.y, at - 0.05f),
                new Vector3(extent.y, 0.1f, extent.x), 0f);
            // Top shape 1 gets a 0.9 m rail, the others 0.65 m.
            Boards(holder, piece, line, at, mast.Tops.Top == 1 ? 0.9f : 0.65f);
        }

        /// <summary>A line of boards, a thin box for every stretch of it.</summary>
        private static void Boards(Transform holder, KwBpPiece piece, List<Vector2> line,
            float floor, float high)
        {
            for (int i = 0; i + 1 < line.Count; i++)
            {
                var from = line[i];
                var to = line[i + 1];
                var kit = to - from;
                // The y is negated because the yaw turns the box in the Unity frame, whose
                // handedness differs from the kit's.
                var angle = Mathf.Atan2(-kit.y, kit.x) * Mathf.Rad2Deg;
                var at = new Vector3((from.x + to.x) / 2f, (from.y + to.y) / 2f, floor + high / 2f);
                // a little longer, so the corners lap instead of gapping
                Box(holder, piece, at, new Vector3(Thin, high, kit.magnitude + 0.04f), angle);
            }
        }

        private static void Box(Transform holder, KwBpPiece piece, Vector3 kit, Vector3 size,
            float yaw)
        {
            var box = new GameObject("top") { layer = holder.gameObject.layer };
            box.transform.SetParent(holder, false);
            box.transform.SetLocalPositionAndRotation(
                piece.Position + piece.Rotation * KwMesh.ToUnity(kit),
                piece.Rotation * Quaternion.Euler(0f, yaw, 0f));
            box.AddComponent<BoxCollider>().size = size;
        }
    }

    /// <summary>A top's colliders, so a mast's can be taken off again.</summary>
    public sealed class KwMastTopOf : MonoBehaviour { public int Index = -1; }

    /// <summary>
    /// Where a mast's tops have to be if they are not to sit among its sails.
    /// </summary>
    public static class KwMastTopFit
    {
        private const float Over = 0.12f;

        /// <summary>
        /// The lowest height for a nest clear of every sail and of the top, short of the mast's head.
        /// </summary>
        public static float Nest(KwMastSpec mast)
        {
            var high = 0f;
            foreach (var sail in KwSailLayout.Of(mast))
                high = Mathf.Max(high, High(sail) + Over);
            if (mast.Tops.HasTop)
                high = Mathf.Max(high, mast.Tops.TopAt + 2f);
            // Held between 1.5 m and 15 cm under the head; on a short mast that can still leave it
            // among the sails.
            return Mathf.Clamp(Snap(high), 1.5f, mast.Mast - 0.15f);
        }

        /// <summary>Just clear of the first sail's spar, or six tenths up a mast with no square sail.</summary>
        public static float Top(KwMastSpec mast)
        {
            if (mast.Squares == 0)
                return Mathf.Clamp(Snap(0.6f * mast.Mast), 1.5f, mast.Mast - 0.6f);
            var sail = new KwSailLayout(mast.Sails[0]);
            // For example, a spar at 5.3 m with a 0.1 m spar gives 5.52, which snaps to 5.75.
            return Mathf.Clamp(Snap(sail.At + sail.Spar + Over), 1.5f, mast.Mast - 0.6f);
        }

        /// <summary>
        /// What a window may say once a top no longer clears the sails, or "" where it still does.
        /// </summary>
        public static string Note(KwMastSpec mast)
        {
            var tops = mast.Tops;
            var note = "";
            if (tops.Nest && Among(mast, tops.NestAt - 0.1f, tops.NestAt + 1f, false))
                note = string.Format("The crow's nest is among the sails: {0:0.##} m clears them.", Nest(mast));
            if (tops.HasTop && Among(mast, tops.TopAt - 0.15f, tops.TopAt + 0.9f, true))
                note += (note.Length > 0 ? " " : "") + string.Format(
                    "The fighting top is in the sail along the ship: {0:0.##} m clears it.", Top(mast));
            return note;
        }

        private static bool Among(KwMastSpec mast, float low, float high, bool alongOnly)
        {
            foreach (var sail in KwSailLayout.Of(mast))
                if ((!alongOnly || !sail.Square && !(KwMastTops.TopWay(mast) > 0f))
                        && high > Low(sail) && low < High(sail))
                    return true;
            return false;
        }

        /// <summary>The lowest a sail reaches: under its hoist for a square, under its spar otherwise.</summary>
        private static float Low(KwSailLayout sail) => sail.Square ? sail.At - sail.Spar - sail.Height
            : sail.At - sail.Spar;

        private static float High(KwSailLayout sail) => sail.Square ? sail.At + sail.Spar
            : sail.Spec.Top + 0.1f;

        /// <summary>Up to the next quarter metre.</summary>
        private static float Snap(float at) => Mathf.Ceil(at * 4f - 0.001f) / 4f;
    }
}
