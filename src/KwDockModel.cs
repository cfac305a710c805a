using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A dock piece's look: where the art comes from, and how it is hung on a piece of its
    /// own.
    /// </summary>
    public static class KwDockModel
    {
        /// <summary>The child each prefab's look is given.</summary>
        public const string LookName = "dock";

        /// <summary>
        /// Coloured light in the model: parts under a node of this name keep their own material,
        /// with emission turned on.
        /// </summary>
        private const string GlowPrefix = "glow_";

        /// <summary>
        /// Glass: lamp panes and coloured cups. Named by placeholder, like its emitters, because a
        /// material cannot be told from its colour. Glass takes none of the solid's dressing and
        /// casts no shadow.
        /// </summary>
        private const string GlassPrefix = "glass";

        /// <summary>What a non-solid collider's layer is called.</summary>
        private const string NonSolid = "piece_nonsolid";

        /// <summary>
        /// The one gloss the whole set shares, so every timber part glints at one gloss rather
        /// than each painted part keeping whatever its colour told it.
        /// </summary>
        private const float Gloss = 0.10f;

        /// <summary>
        /// A bundle's prefab and its icon, or <c>null</c> when the bundle or its prefab cannot be
        /// read, since building continues in every case.
        /// </summary>
        public static (GameObject Prefab, Sprite Icon)? Load(string bundle)
        {
            var assets = Open(bundle);
            var prefab = assets != null ? assets.LoadAsset<GameObject>(bundle) : null;
            // Open has already logged why, so nothing more is said here.
            if (assets == null)
            {
                return null;
            }

            if (prefab == null)
            {
                Log.Warn("Broadside: the " + bundle + " bundle has no " + bundle + " prefab; that decoration is left out.");
                return null;
            }

            // A missing icon is not fatal; the piece keeps its base's icon.
            var icon = assets.LoadAsset<Sprite>(bundle + "_icon");
            if (icon == null)
            {
                Log.Warn("Broadside: the " + bundle + " bundle has no " + bundle + "_icon; that decoration keeps its base's icon.");
            }

            return (prefab, icon);
        }

        /// <summary>
        /// Wears a copy of the prefab over the piece: strips what the base prefab gave it, and
        /// hands the base's wear states the new look. <paramref name="icon"/>, when there is one,
        /// takes the build menu's tile as well. Returns the copy.
        /// </summary>
        public static GameObject Wear(GameObject piece, GameObject model, Sprite icon, KwDockDef def, Material wood)
        {
            // Instantiated with worldPositionStays false, so the model keeps its own local
            // placement relative to the piece.
            var look = UnityEngine.Object.Instantiate(model, piece.transform, false);
            look.name = LookName;

            // Every part joins the piece's own layer, which the game's placement and physics
            // checks address.
            foreach (var part in look.GetComponentsInChildren<Transform>(true))
            {
                part.gameObject.layer = piece.layer;
            }

            if (wood != null)
            {
                // With no wood material, every part keeps the materials the bundle brought, glass
                // and glow included.
                Dress(look.transform, wood, def.MetalGloss, KwDockTiers.Albedo(def));
            }

            // Seated and sized before the placeholder is stripped.
            def.Fit?.Invoke(piece, look);

            // This runs after Fit, so what Fit measured from the placeholder still existed when it
            // looked.
            Strip(piece, look);
            KwPrefabs.Anchor(look);
            // This runs after Fit. The layer loop above ran before Fit, so hit boxes that Fit adds
            // keep the non-solid layer, and Underfoot does not count them as solid. Moving the
            // loop after Fit would put them on the piece's layer and change this outcome.
            Underfoot(look);
            if (def.Decor != null && def.Decor.Hangs)
            {
                // Only a piece whose decor hangs is moved flush; every other piece keeps its place
                // box where the model put it.
                Flush(look);
            }

            Worn(piece, look);

            if (icon != null)
            {
                piece.GetComponent<Piece>().m_icon = icon;
            }

            return look;
        }

        /// <summary>
        /// The one flat hit box for a model whose silhouette would lie about flatness:
        /// a centred plank floor just under the wood's surface line.
        /// </summary>
        public static void FlatBox(GameObject piece, GameObject look)
        {
            // The box spans 0 to 0.02 in height, and −0.96 to 0.90 in depth.
            HitBox(look.transform, "hit_floor", new Vector3(0f, 0.01f, -0.03f), new Vector3(1.9f, 0.02f, 1.86f));
        }

        /// <summary>One non-solid box of the model's own, for a model whose silhouette lies about where it is hit.</summary>
        public static void HitBox(Transform parent, string name, Vector3 centre, Vector3 size)
        {
            var box = new GameObject(name) { layer = LayerMask.NameToLayer(NonSolid) };
            box.transform.SetParent(parent, false);
            var collider = box.AddComponent<BoxCollider>();
            collider.center = centre;
            collider.size = size;
        }

        /// <summary>
        /// Puts the model's place box on the non-solid layer, unless the model brings a solid
        /// collider of its own besides it.
        /// </summary>
        private static void Underfoot(GameObject look)
        {
            var socket = look.transform.Find("kw_place");
            var ignore = LayerMask.NameToLayer(NonSolid);

            // Any other solid collider of the model's own means the place box is left as it came.
            foreach (var collider in look.GetComponentsInChildren<Collider>(true))
            {
                // Every part was moved to the piece's layer in Wear. So any non-trigger collider
                // that is not the socket and not on the non-solid layer counts as the model's own
                // solid, and the place box keeps its layer. Inactive parts count too.
                if (collider.transform != socket && !collider.isTrigger && collider.gameObject.layer != ignore)
                {
                    return;
                }
            }

            if (socket != null)
            {
                socket.gameObject.layer = ignore;
            }
        }

        /// <summary>
        /// For a hung piece: moves its place box back by half its own depth, so the piece sits
        /// flush rather than over the line.
        /// </summary>
        private static void Flush(GameObject look)
        {
            var box = look.transform.Find("kw_place")?.GetComponent<BoxCollider>();
            if (box == null)
            {
                return;
            }

            // The box moves +z by half its depth; a depth of 0.4 moves it 0.2. This changes the
            // copy's collider, not the bundle's prefab.
            box.center += new Vector3(0f, 0f, box.size.z / 2f);
        }

        /// <summary>One bundle per folder: bundles arrive as bytes embedded in the DLL.</summary>
        private static AssetBundle Open(string bundle)
        {
            // A bundle that was not embedded is checked for here, and its decoration is left
            // out like the other missing assets are.
            if (Array.Exists(typeof(KwDockModel).Assembly.GetManifestResourceNames(),
                manifest => manifest.StartsWith("Broadside.assets." + bundle + ".", StringComparison.Ordinal)))
            {
                try
                {
                    return BundlePrefabs.EmbeddedBundle.Load(typeof(KwDockModel).Assembly, bundle);
                }
                catch (Exception error)
                {
                    Log.Warn("Broadside: the " + bundle + " bundle did not load; that decoration is left out: " + error.Message);
                    return null;
                }
            }

            Log.Warn("Broadside: no " + bundle + " bundle embedded; that decoration is left out.");
            return null;
        }

        /// <summary>
        /// Removes everything of the base prefab's but the copy: any look already there, and the
        /// whole rendering and collision of the placeholder, which the copy brings its own of.
        /// </summary>
        private static void Strip(GameObject piece, GameObject look)
        {
            // The loop counts down because each DestroyImmediate removes a child at once and
            // shifts the later indices. Counting up would skip every other child.
            for (var child = piece.transform.childCount - 1; child >= 0; child--)
            {
                var item = piece.transform.GetChild(child).gameObject;
                if (item != look)
                {
                    // This is immediate rather than Destroy, so the children are gone before
                    // Underfoot and Worn look, rather than at the end of the frame.
                    UnityEngine.Object.DestroyImmediate(item);
                }
            }

            // Everything the placeholder draws with, and every solid collider it hits with.
            foreach (var type in new[] { typeof(LODGroup), typeof(Renderer), typeof(MeshFilter) })
            {
                foreach (var unwanted in piece.GetComponents(type))
                {
                    UnityEngine.Object.DestroyImmediate(unwanted);
                }
            }

            // Triggers survive; only solid colliders of the piece's own are removed.
            foreach (var unwanted in piece.GetComponents<Collider>())
            {
                if (!unwanted.isTrigger)
                {
                    UnityEngine.Object.DestroyImmediate(unwanted);
                }
            }
        }

        /// <summary>
        /// Hands the base's wear states the new look: new, worn and broken all show the one look,
        /// and there is no wet look or fragments.
        /// </summary>
        private static void Worn(GameObject piece, GameObject look)
        {
            var worn = piece.GetComponent<WearNTear>();
            // All three wear states show the same object, so damage never swaps the look.
            worn.m_new = worn.m_worn = worn.m_broken = look;
            worn.m_wet = null;
            worn.m_fragmentRoots = null;
        }

        /// <summary>
        /// Dresses every renderer of the look: solid parts take the wood, so the deck reads as one
        /// material; emitters get their own glowing material, glass keeps its own and casts no shadow.
        /// </summary>
        private static void Dress(Transform look, Material wood, float metalGloss, Texture2D albedo)
        {
            foreach (var renderer in look.GetComponentsInChildren<Renderer>(true))
            {
                var glow = Under(renderer.transform, look, GlowPrefix);
                var glass = Under(renderer.transform, look, GlassPrefix);
                // An empty slot takes the wood. Glass is tested before glow, so a part under both
                // prefixes keeps its own material rather than glowing.
                renderer.sharedMaterials = Array.ConvertAll(renderer.sharedMaterials, material =>
                    material == null ? wood : glass ? material
                    : glow ? Glow(material)
                    : Dressed(wood, material, metalGloss, albedo));
                if (glass)
                {
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
        }

        /// <summary>True when the part is named with the prefix, or sits under one that is.</summary>
        private static bool Under(Transform part, Transform look, string prefix)
        {
            // The walk stops below look, so the look root's own name and anything above it never
            // count.
            for (var node = part; node != null && node != look; node = node.parent)
            {
                if (node.name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Dressed materials, by placeholder and which albedo they were dressed with.</summary>
        private static readonly Dictionary<(Material, string), Material> dressed = new Dictionary<(Material, string), Material>();

        /// <summary>
        /// The wood's material for a placeholder's slot, with the theme's albedo when there is one,
        /// and metal added when the piece asks for it.
        /// </summary>
        private static Material Dressed(Material wood, Material placeholder, float metalGloss, Texture2D albedo)
        {
            // Albedos are told apart by name, and no albedo is keyed as "". Two textures that
            // share a name share one dressed material.
            var key = (placeholder, albedo != null ? albedo.name : "");
            // A cached material that Unity has destroyed compares equal to null, so it is built
            // again rather than handed out.
            if (dressed.TryGetValue(key, out var have) && have != null)
            {
                return have;
            }

            var dress = BundlePrefabs.GameMaterials.Plain(BundlePrefabs.GameMaterials.Dress(wood, placeholder), Gloss);
            if (albedo != null)
            {
                dress.mainTexture = albedo;
                dress.name = albedo.name;
            }
            return dressed[key] = metalGloss > 0f ? BundlePrefabs.GameMaterials.Metal(dress, placeholder, metalGloss) : dress;
        }

        /// <summary>A lit piece's own glow material, with emission on; the placeholder's is shared and never mutated.</summary>
        private static Material Glow(Material placeholder)
        {
            if (dressed.TryGetValue((placeholder, GlowPrefix), out var have) && have != null)
            {
                return have;
            }

            // This is a copy, so switching emission on leaves the placeholder's shared material
            // unchanged for every other renderer.
            var glowing = new Material(placeholder) { name = placeholder.name };
            glowing.EnableKeyword("_EMISSION");
            return dressed[(placeholder, GlowPrefix)] = glowing;
        }

    }

    /// <summary>
    /// Mooring posts and lantern poles standing at a dock's pilings, and the pull of their
    /// placement ghosts onto them.
    /// </summary>
    public sealed class KwDockMooring : MonoBehaviour
    {
        /// <summary>How close to a deck's edge a point may be to be claimed.</summary>
        public const float Zone = 0.8f;

        /// <summary>How far from a deck's top a point may be and still be on it.</summary>
        private const float Level = 0.35f;

        /// <summary>How far along the board a pile might be for the ghost to catch it.</summary>
        private const float Reach = 1.6f;

        /// <summary>How close two posts may stand.</summary>
        private const float Apart = 0.3f;

        /// <summary>How far a running joint's reach covers either side of a pile.</summary>
        private const float Joined = 0.35f;

        /// <summary>How far back of a deck's edge a post sits at the least.</summary>
        private const float Back = 0.19f;

        /// <summary>How close a point must be to count as at a deck or a pile.</summary>
        private const float Seat = 0.05f;

        /// <summary>The lantern pole, which stands at the same pilings.</summary>
        private const string Lantern = "BS_dock_lanternpole";

        private static readonly List<KwDockMooring> loaded = new List<KwDockMooring>();

        /// <summary>The posts and lantern poles that are loaded.</summary>
        public static IReadOnlyList<KwDockMooring> Loaded => loaded;

        /// <summary>Marks the piece as one of these.</summary>
        public static void Fit(GameObject piece, GameObject look)
        {
            piece.AddComponent<KwDockMooring>();
        }

        public static bool Is(string prefab) => prefab.StartsWith("BS_dock_mooringpost", StringComparison.Ordinal);

        /// <summary>
        /// Whether a piece may be aimed at a pile: a mooring post or the lantern pole.
        /// </summary>
        public static bool OnPiling(string prefab) => Is(prefab) || prefab == Lantern;

        /// <summary>Which way the piece points, out over the water and square to its deck.</summary>
        public Vector3 Outward
        {
            get
            {
                // The lantern's outward side is its local +X, the post's its local -Z.
                var from = Utils.GetPrefabName(gameObject) == Lantern ? transform.right : -transform.forward;
                // The height is dropped before normalizing, so a tilted piece still gives a level
                // direction.
                return new Vector3(from.x, 0, from.z).normalized;
            }
        }

        private bool listed;

        private void Start()
        {
            var view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }
            // Only a piece whose ZNetView is valid at Start is listed. The listed flag keeps
            // OnDestroy from touching the list or ladders for any other.
            loaded.Add(this);
            listed = true;
            KwPierGaps.TouchLadder(transform.position);
        }

        private void OnDestroy()
        {
            if (!listed)
            {
                return;
            }
            loaded.Remove(this);
            // This runs under the guard, so a failure while being destroyed is logged rather than
            // thrown out of OnDestroy.
            PatchGuard.Guard.Run("Broadside mooring post", KwPierGaps.TouchLadder, transform.position);
        }

        /// <summary>
        /// Pulls a ghost onto the nearest free pile of a deck it is over. Beyond the reach there
        /// is nothing to snap to and it stays put.
        /// </summary>
        public static void Hover(GameObject ghost, string prefab)
        {
            var at = Snap(ghost.transform.position, prefab);
            if (at != null)
            {
                ghost.transform.SetPositionAndRotation(at.Value.position, at.Value.rotation);
            }

            if (prefab == Lantern)
            {
                KwDockTrim.Set(ghost, at != null);
            }
        }

        /// <summary>
        /// The spot on the first nearby deck at the point's level that has a free pile in reach,
        /// or nothing.
        /// </summary>
        public static (Vector3 position, Quaternion rotation)? Snap(Vector3 point, string prefab)
        {
            foreach (var deck in KwPierDeck.Near(point, Seat))
            {
                // A deck counts only when the point is within 0.35 of its top. The first deck that
                // yields a spot wins, in the order Near gives them.
                var level = Mathf.Abs(point.y - deck.Top) <= Level;
                var over = level ? Over(deck, point, null, prefab) : null;
                if (over != null)
                {
                    return over;
                }
            }
            return null;
        }

        /// <summary>
        /// Where the cursor points onto a given deck, with the spots already taken not
        /// counting: the spot the ghost is drawn at, and its turn. Nothing when no piling is close.
        /// </summary>
        public static (Vector3 position, Quaternion rotation)? Over(KwPierDeck deck, Vector3 point,
            List<Vector3> taken, string prefab)
        {
            var local = point - deck.Start;
            var along = Vector3.Dot(local, deck.Forward);
            var across = Vector3.Dot(local, deck.Right);
            // Points before the deck's start or past its end are not claimed.
            if (along < 0f || along > deck.Length)
            {
                return null;
            }

            // Claim is the distance from the deck's edge inward. For width 4, across 1.5 gives 0.5
            // and is kept, while across 1.0 gives 1.0 and is refused. A point beyond the edge
            // gives a negative claim and still passes.
            var claim = deck.Width * 0.5f - Mathf.Abs(across);
            if (claim > Zone)
            {
                return null;
            }

            // Across 0 counts as the right side.
            var right = across >= 0f;
            var side = right ? 1f : -1f;
            var lantern = prefab == Lantern;

            // Posts sit back of the edge by at least Back; the lantern only by the pilings' own inset.
            var inboard = Mathf.Max(deck.PilingIn, lantern ? 0f : Back);

            var x = side * (deck.Width * 0.5f - inboard);
            var z = Free(deck, right, along, x, taken);
            if (z == null)
            {
                return null;
            }

            // Square to the deck's side, the lantern turned a quarter further.
            var at = deck.At(x, z.Value);
            // The post faces inward, so its −Z is outward. The extra 90° yaw turns the lantern's
            // local +X outward instead, which is what Outward reads back for it.
            var rotation = Quaternion.LookRotation(-deck.Right * side) * (lantern ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity);
            return (at, rotation);
        }

        /// <summary>Whether a point stands at a pile of a deck at its level.</summary>
        public static bool Seated(Vector3 at)
        {
            foreach (var deck in KwPierDeck.Near(at, Seat))
            {
                if (Mathf.Abs(at.y - deck.Top) > Seat)
                {
                    continue;
                }

                foreach (var right in new[] { false, true })
                {
                    var x = (right ? 1f : -1f) * (deck.Width * 0.5f - deck.PilingIn);
                    // Seating is judged at the pilings' own inset, within 0.05 both across the
                    // water and in height.
                    if (deck.Pilings(right).Any(z => Flat(deck.At(x, z) - at) < Seat))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>The nearest pile of one edge to the spot's own, that nothing occupies and no running joint already passes.</summary>
        private static float? Free(KwPierDeck deck, bool right, float along, float x, List<Vector3> taken)
        {
            float? best = null;
            var stanchions = deck.Edges[right ? 1 : 0].Joins;
            foreach (var z in deck.Pilings(right))
            {
                // Only piles within Reach of the cursor count. On a tie the first pile listed
                // wins, because the test is strictly less.
                if ((best == null || Mathf.Abs(z - along) < Mathf.Abs(best.Value - along)) &&
                    Mathf.Abs(z - along) <= Reach && !Joins(stanchions, z) && !Stands(deck.At(x, z), taken))
                {
                    best = z;
                }
            }
            return best;
        }

        /// <summary>Whether a point along the board is covered by a running joint's reach.</summary>
        private static bool Joins(IReadOnlyList<Vector2> joins, float z)
        {
            foreach (var span in joins)
            {
                // A span overlaps the window z ± 0.35, with strict bounds. Span (2, 3) covers z
                // 1.7, because 2 < 2.05, but not z 1.6, because 2 < 1.95 is false.
                if (span.x < z + Joined && span.y > z - Joined)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether anything already stands where the ghost would be: loaded posts, ladders, or the spots already taken.</summary>
        private static bool Stands(Vector3 at, List<Vector3> taken)
        {
            foreach (var post in loaded)
            {
                // Distances are flat, so a post on a deck above or below still blocks this spot.
                // Lantern poles are listed here too and block at the same distance.
                if (post != null && Flat(post.transform.position - at) < Apart)
                {
                    return true;
                }
            }

            foreach (var ladder in KwPierLadder.Loaded)
            {
                if (ladder != null && Flat(ladder.transform.position - at) < 0.65f)
                {
                    return true;
                }
            }

            // Ladders block from 0.65 away, posts and taken spots from 0.3.
            return taken != null && taken.Exists(p => Flat(p - at) < Apart);
        }

        /// <summary>A vector's length across the water, leaving out the height.</summary>
        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
    }

    /// <summary>
    /// After the game has placed the placement ghost, pulls a lantern's, a mooring post's or a
    /// lantern pole's ghost onto its dock.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class KwDockPlace
    {
        /// <summary>Runs <see cref="Fit"/> under the patch guard, so a failure is logged and leaves the next update alone.</summary>
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            PatchGuard.Guard.Run("Broadside dock placement", Fit, __instance);
        }

        /// <summary>The placement work of <see cref="Postfix"/>.</summary>
        private static void Fit(Player player)
        {
            var ghost = player.m_placementGhost;
            // An inactive ghost counts as nothing selected.
            var selected = ghost != null && ghost.activeSelf ? player.GetSelectedPiece() : null;

            if (selected != null && selected.name == "BS_dock_lantern")
            {
                KwDockLanternClick.Hover(player, ghost, selected);
                return;
            }

            // This runs on every update in which the lantern is not the active selection,
            // including when nothing is selected.
            KwDockLanternClick.Rest();

            if (selected == null || !KwDockMooring.OnPiling(selected.name))
            {
                return;
            }

            KwDockMooring.Hover(ghost, selected.name);
        }
    }
}
