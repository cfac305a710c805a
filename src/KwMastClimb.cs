/*
 * Lets a player climb a mast between the deck and its tops. Add clears old climb boxes, then, if
 * the mast has tops and KwShipBody.Drawn holds, parents collider boxes to the mast: one around it
 * on a ship, otherwise two thin posts beside it. Box fills three index-aligned arrays on each:
 * level heights, where to stand on each level, and their names. Using a box moves a nearby player
 * one level up, or down with alt, and the hover text offers both moves.
 */
using System.Linq;
using UnityEngine;

namespace Broadside
{
    // One take on a mast, level by level.
    public sealed class KwMastClimb : MonoBehaviour, Interactable, Hoverable
    {
        public const string Name = "climb";
        /// <summary>
        /// Horizontal reach from the mast's axis, and headroom above the highest level, within
        /// which a player can climb.
        /// </summary>
        private const float Reach = 2.5f;
        private const float Out = 0.22f;

        private float[] levels = new float[0];
        private Vector3[] stands = new Vector3[0];
        private string[] names = new string[0];

        public static void Add(Transform mast, KwMastSpec spec, bool ship)
        {
            for (int i = mast.childCount - 1; i >= 0; i--)
            {
                var child = mast.GetChild(i);
                if (child.name != Name)
                    continue;
                // Renamed before the deferred Destroy, so a lookup by name later in the same frame
                // no longer finds it.
                child.name = "climb_gone";
                Object.Destroy(child.gameObject);
            }
            if (!spec.Tops.Any || !KwShipBody.Drawn)
                return;
            var rise = KwSailLayout.RadiusOf(spec.Mast);
            // The box spans from the deck to 1.6 past the highest level and is centred at half
            // that height.
            var high = spec.Tops.Highest + 1.6f;
            if (ship)
                Box(mast, spec, new Vector3(0f, 0f, high / 2f),
                    new Vector3(2f * (rise + Out), high, 2f * rise + 0.3f));
            else foreach (var side in new[] { -1f, 1f })
                Box(mast, spec, new Vector3(0f, side * (rise + 0.11f), high / 2f),
                    new Vector3(0.26f, high, 0.26f));
        }

        /// <summary>A climbing box on the mast, with the levels its tops give.</summary>
        private static void Box(Transform mast, KwMastSpec spec, Vector3 kit, Vector3 size)
        {
            // piece_nonsolid keeps its colliders on build and placement raycasts and off ship and
            // character physics, so a man boards where he stood and walks across a deck.
            var box = new GameObject(Name)
            {
                layer = LayerMask.NameToLayer("piece_nonsolid")
            };
            box.transform.SetParent(mast, false);
            box.transform.localPosition = KwMesh.ToUnity(kit);
            box.AddComponent<BoxCollider>().size = size;
            var take = box.AddComponent<KwMastClimb>();
            // levels, names and stands share indices; Names treats index 0 as the deck.
            take.levels = spec.Tops.Levels().ToArray();
            take.names = Names(spec.Tops, take.levels);
            take.stands = System.Array.ConvertAll(take.levels, level => Stand(spec, level));
        }

        /// <summary>Where a man stands on a level, against its mast.</summary>
        private static Vector3 Stand(KwMastSpec spec, float level)
        {
            var rise = KwMastTops.RadiusAt(spec.Mast, level);
            var tops = spec.Tops;
            // Deck: beside the mast, 0.6 out from its radius.
            if (level <= 0f)
                return new Vector3(0f, KwSailLayout.RadiusOf(spec.Mast) + 0.6f, 0.05f);
            if (tops.Nest && Mathf.Approximately(level, tops.NestAt))
                return new Vector3(0f, (rise + KwMastTops.NestRadius(spec.Mast) - 0.04f) / 2f,
                    level + 0.05f);
            var half = KwMastTops.TopHalf(spec.Mast);
            // Fighting top: offset along TopWay and sideways by fractions of the top's half size,
            // 5 cm above the floor.
            return new Vector3(KwMastTops.TopWay(spec) * 0.6f * half, 0.5f * half, level + 0.05f);
        }

        private static string[] Names(KwMastTops tops, float[] levels)
        {
            var names = new string[levels.Length];
            for (int i = 0; i < levels.Length; i++)
                names[i] = i == 0 ? "the deck"
                    : tops.Nest && Mathf.Approximately(levels[i], tops.NestAt) ? "the crow's nest"
                    : "the fighting top";
            return names;
        }

        public bool Interact(Humanoid user, bool hold, bool alt) => PatchGuard.Guard.Run(
            "Broadside mast climb", () => Climb(user, hold, alt));

        private bool Climb(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player me) || me.IsAttached() || !Near(me))
                return false;
            var said = Level(me);
            // With alt, one level down; otherwise one level up. A target past either end does
            // nothing.
            var level = alt ? said - 1 : said + 1;
            if (level < 0 || level >= levels.Length)
                return false;

            var ship = transform.parent;
            var stand = stands[level];
            // stand on the side of the mast the man is on
            stand.y *= Kit(me.transform.position).y < 0f ? -1f : 1f;
            var forward = new Vector3(ship.forward.x, 0f, ship.forward.z).normalized;
            me.transform.rotation = Quaternion.LookRotation(forward);
            me.SetLookDir(forward, 0f);
            KwClimbRoom.Place(me, ship.TransformPoint(KwMesh.ToUnity(stand)));
            // Returns false whether or not the player was moved.
            return false;
        }

        private int Level(Player player)
        {
            // Picks the highest level at or below the player's height plus 0.5: with levels 0, 6
            // and 9, standing at 5.6 gives level 1.
            var height = Kit(player.transform.position).z;
            var said = 0;
            for (int i = 1; i < levels.Length; i++)
                if (levels[i] <= height + 0.5f)
                    said = i;
            return said;
        }

        private bool Near(Player player)
        {
            var p = Kit(player.transform.position);
            // Within 2.5 of the axis across, and from 1 below the deck to 2.5 above the highest
            // level.
            return new Vector2(p.x, p.y).magnitude < Reach
                && p.z > -1f && p.z < levels[levels.Length - 1] + Reach;
        }

        /// <summary>
        /// Into the mast's local frame, then kit axes, where z runs up the mast.
        /// </summary>
        private Vector3 Kit(Vector3 world) => KwMesh.ToKit(transform.parent.InverseTransformPoint(world));

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public string GetHoverText()
        {
            var player = Player.m_localPlayer;
            // No hover text without a local player, or with fewer than two levels to move between.
            if (player == null || levels.Length < 2)
                return "";
            if (!Near(player))
                return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
            var level = Level(player);
            var lines = new System.Collections.Generic.List<string> { "Mast" };
            if (level + 1 < levels.Length)
                lines.Add("[<color=yellow><b>$KEY_Use</b></color>] Climb up to " + names[level + 1]);
            if (level > 0)
                lines.Add("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Climb down to "
                    + names[level - 1]);
            return Localization.instance.Localize(string.Join("\n", lines));
        }

        public string GetHoverName() => "Mast";
        public float GetHoverOffset() => 0f;
    }
}
