using System.Collections.Generic;
using PatchGuard;
using UnityEngine;

namespace Broadside;

/// <summary>
/// A dock lantern the player put down. Its spec lives in its own ZDO; once read, the post's mesh and
/// construction box are sized to it.
/// </summary>
public sealed class KwDockLanternPiece : MonoBehaviour
{
    /// <summary>
    /// The piece's own prefab name.
    /// </summary>
    public const string Prefab = "BS_dock_lantern";

    /// <summary>
    /// The post's name.
    /// </summary>
    public const string PostName = "bs_lantern_post";

    /// <summary>
    /// The construction box's name.
    /// </summary>
    public const string BoxName = "bs_lantern_post_box";
    /// <summary>
    /// The post length the prefab is drawn with before a spec is read.
    /// </summary>
    private const float Shown = 0.6f;
    /// <summary>
    /// The post length the prefab's box is sized for.
    /// </summary>
    private const float Boxed = 0.3f;
    /// <summary>
    /// How far past the lantern's footing the hook is probed for a dock (<see cref="Held"/>).
    /// </summary>
    private const float Holds = 0.06f;
    /// <summary>
    /// The ZDO key the spec is stored under.
    /// </summary>
    private const string Key = "bs_dock_lantern";

    /// <summary>
    /// Every loaded piece.
    /// </summary>
    private static readonly List<KwDockLanternPiece> loaded = [];

    /// <summary>
    /// Every loaded piece keyed by its own <see cref="WearNTear"/>.
    /// </summary>
    private static readonly Dictionary<WearNTear, KwDockLanternPiece> byWear = [];

    private ZNetView view;
    private WearNTear wear;
    private Mesh mesh;
    private float nextLook;

    /// <summary>
    /// Every piece in the world.
    /// </summary>
    public static IReadOnlyList<KwDockLanternPiece> Loaded => loaded;

    /// <summary>
    /// The piece's spec once read — null until then.
    /// </summary>
    public KwDockLanternSpec Spec { get; private set; }

    /// <summary>
    /// The lantern that owns this WearNTear, or null.</summary>
    public static KwDockLanternPiece Of(WearNTear wear)
    {
        if (!byWear.TryGetValue(wear, out var hub)) {
            return null;
        }
        return hub;
    }

    /// <summary>
    /// Fits the prefab: raises its existing children, adds the post's mesh and the construction box, and the
    /// lantern and piece components.
    /// </summary>
    public static void Fit(GameObject piece, GameObject look)
    {
        foreach (Transform child in look.transform) {
            // Children are raised 1.8 m so the post hangs below them; Size spans the same 1.8 m.
            child.localPosition += Vector3.up * 1.8f;
        }
        var drawn = new GameObject(PostName) { layer = piece.layer };
        drawn.transform.SetParent(look.transform, false);
        // The mesh is built only where icons render; otherwise the filter stays empty.
        drawn.AddComponent<MeshFilter>().sharedMesh = KwIcons.CanRender ? KwDockLanternShape.Mesh(KwPierKinds.Wood, Shown, 1, Prefab) : null;
        drawn.AddComponent<MeshRenderer>().sharedMaterial = KwPierLooks.Of(KwPierKinds.Wood);

        var box = new GameObject(BoxName) { layer = piece.layer };
        box.transform.SetParent(look.transform, false);
        Size(box.AddComponent<BoxCollider>(), KwPierKinds.Wood, Boxed);

        piece.AddComponent<KwDockLantern>();
        piece.AddComponent<KwDockLanternPiece>();
    }

    /// <summary>
    /// Sizes the construction box to span the 1.8 m above the base and the post's length below it.
    /// </summary>
    private static void Size(BoxCollider box, KwPierKind kind, float length)
    {
        var side = KwDockLanternShape.Half(kind) * 2;
        var model = 1.8f;
        // For a 3 m post the centre is at -0.6 and the height is 4.8, running from 1.8 above the
        // base to 3 below it.
        box.center = new Vector3(0, (model - length) * 0.5f, 0);
        box.size = new Vector3(side, model + length, side);
    }

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        wear = GetComponent<WearNTear>();
    }

    private void Start()
    {
        // A piece without a valid view never joins Loaded or byWear.
        if (view == null || !view.IsValid()) {
            enabled = false;
            return;
        }
        loaded.Add(this);
        if (wear != null) {
            byWear[wear] = this;
        }
        Guard.Run("Broadside dock lantern", Look);
    }

    private void Update()
    {
        // Once the spec is read, nothing is left to poll.
        if (Spec != null) {
            enabled = false;
            return;
        }

        if (Time.time >= nextLook) {
            Guard.Run("Broadside dock lantern", Look);
        }
    }

    /// <summary>
    /// Reads the spec off the piece's ZDO, once a second until it is there.
    /// </summary>
    private void Look()
    {
        nextLook = Time.time + 1f;
        var view = this.view != null && this.view.IsValid() ? this.view.GetZDO() : null;
        // An empty or unreadable value leaves Spec null, and it is tried again a second later.
        if (Spec == null && view != null && KwDockLanternSpec.TryParse(view.GetString(Key, ""), out var spec)) {
            Build(spec);
        }
    }

    /// <summary>
    /// Writes the spec into the piece's ZDO and builds the piece with it if it has none yet.
    /// </summary>
    public static void Take(GameObject piece, KwDockLanternSpec spec)
    {
        // The ZDO is written first, so a copy that reads it later finds the spec. The build runs
        // only when this piece has no spec yet.
        piece.GetComponent<ZNetView>()?.GetZDO()?.Set(Key, spec.ToString());
        var hub = piece.GetComponent<KwDockLanternPiece>();
        if (hub != null && hub.Spec == null) {
            hub.Build(spec);
        }
    }

    /// <summary>
    /// Applies the spec: sizes the construction box (<see cref="Size"/>), sets the cost, resupports the piece
    /// and draws the post. Runs once per piece.
    /// </summary>
    private void Build(KwDockLanternSpec spec)
    {
        Spec = spec;
        // The box and post are looked up under the child named dock.
        var post = transform.Find("dock/" + BoxName)?.GetComponent<BoxCollider>();
        if (post != null) {
            Size(post, spec.Kind, spec.Length);
        }
        GetComponent<Piece>().m_resources = spec.Requirements(true);
        // Support is worked out again after the box has been resized.
        KwPierBody.Resupport(wear);
        if (KwIcons.CanRender) {
            Draw(spec);
        }
    }

    /// <summary>
    /// The post's mesh (<see cref="KwDockLanternShape.Mesh"/>) and its kind's material
    /// (<see cref="KwPierLooks.Of"/>).
    /// </summary>
    private void Draw(KwDockLanternSpec spec)
    {
        var post = transform.Find("dock/" + PostName);
        if (post == null) {
            return;
        }
        // Kept so OnDestroy can free it. Build runs once, so each piece makes one mesh.
        mesh = KwDockLanternShape.Mesh(spec.Kind, spec.Length, spec.Seed, Prefab);
        post.GetComponent<MeshFilter>().sharedMesh = mesh;
        var material = KwPierLooks.Of(spec.Kind);
        if (material != null) {
            post.GetComponent<MeshRenderer>().sharedMaterial = material;
        }
    }

    /// <summary>
    /// Whether a dock holds the lantern: the point just past its footing lies on a loaded dock's deck, or near
    /// a dock whose spec is not read yet.
    /// </summary>
    public bool Held()
    {
        var kind = Spec != null ? Spec.Kind : KwPierKinds.Wood;
        // The forward direction is flattened so a tilted piece still probes level.
        var flat = new Vector3(transform.forward.x, 0, transform.forward.z).normalized;
        var hook = transform.position + flat * (KwDockLanternShape.Off(kind) + Holds);
        foreach (var pier in KwPier.Loaded) {
            var deck = pier != null ? pier.Spec : null;
            var at = pier != null ? pier.transform.InverseTransformPoint(hook) : Vector3.positiveInfinity;
            // 225 is 15 squared: a dock whose spec is not read yet holds any lantern within 15 m
            // of its origin.
            if (pier != null && deck == null && at.sqrMagnitude < 225f) {
                return true;
            }
            // In the dock's local space, with 2 cm leeway across and along the deck and 5 cm in
            // height.
            if (deck != null && Mathf.Abs(at.x) <= deck.Width * 0.5f + 0.02f && at.z >= -0.02f && at.z <= deck.Length + 0.02f && Mathf.Abs(at.y) <= 0.05f) {
                return true;
            }
        }
        return false;
    }

    private void OnDestroy()
    {
        // Removing the piece here keeps Loaded and byWear to live pieces.
        loaded.Remove(this);
        if (wear != null) {
            byWear.Remove(wear);
        }
        // Meshes built at runtime must be destroyed explicitly.
        if (mesh != null) {
            UnityEngine.Object.Destroy(mesh);
        }
    }
}
