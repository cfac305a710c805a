/*
 * Keeps a dock ladder piece's shape in step with a spec stored in its network object. The placing
 * tool writes the spec and builds at once through Take, while every other copy polls the ZDO once
 * a second until the spec turns up, then builds. Building sets the climb collider, the piece's
 * cost and the climb component's length, and, where rendering is possible, a generated mesh and
 * material. Static registries of live ladders, and of ladders keyed by their WearNTear, let the
 * aim rules and the support patch find them. KwPierLadderShape builds the mesh hanging down from
 * the top, varied by kind and by a seeded random source.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>A ladder hung on a dock's or a floor's edge; its spec travels
    /// in the piece's ZDO.</summary>
    public sealed class KwPierLadder : MonoBehaviour
    {
        // How far in from the edge the ladder's hold is tested, in metres.
        private const float Holds = 0.12f;

        /// <summary>
        /// An id string that Material resolves through KwPierKinds.Of on every read; the prefab
        /// factory sets it for each kind.
        /// </summary>
        public string Kind = "wood";

        // Every hung ladder in the scene, and a piece's ladder by its
        // WearNTear, so that the support check searches neither.
        private static readonly List<KwPierLadder> loaded = new List<KwPierLadder>();
        /// <summary>
        /// Filled in Awake only when the piece has a WearNTear, and emptied of this ladder in
        /// OnDestroy.
        /// </summary>
        private static readonly Dictionary<WearNTear, KwPierLadder> byWear =
            new Dictionary<WearNTear, KwPierLadder>();

        public static IReadOnlyList<KwPierLadder> Loaded => loaded;

        /// <summary>
        /// Stays null until Build runs. Both Take and Look check for null first, so Build runs at
        /// most once per component.
        /// </summary>
        public KwPierLadderSpec Spec { get; private set; }

        public KwPierKind Material => KwPierKinds.Of(Kind);

        public static KwPierLadder Of(WearNTear wear) =>
            byWear.TryGetValue(wear, out KwPierLadder found) ? found : null;

        private ZNetView view;
        private WearNTear wear;
        private Mesh mesh;
        private float nextLook;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            wear = GetComponent<WearNTear>();
            loaded.Add(this);
            if (wear != null) byWear[wear] = this;
        }

        /// <summary>
        /// One try before the first frame, so a ZDO that already holds the spec builds at once
        /// instead of waiting for Update.
        /// </summary>
        private void Start() => PatchGuard.Guard.Run("Broadside dock ladder", Look);

        // The spec may arrive by the ZDO after the piece is created, so the
        // component looks for it once a second until it has turned up, and
        // then switches itself off.
        private void Update()
        {
            if (Spec != null)
            {
                enabled = false;
                return;
            }
            if (Time.time >= nextLook) PatchGuard.Guard.Run("Broadside dock ladder", Look);
        }

        private void Look()
        {
            // The next try is pushed a second ahead before parsing, so a failed or empty read
            // simply waits.
            nextLook = Time.time + 1f;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A missing key reads as the empty default, which splits into a single part and is
            // rejected, so polling goes on.
            if (Spec == null && zdo != null &&
                KwPierLadderSpec.TryParse(zdo.GetString(KwPierLadderSpec.Key, ""), out KwPierLadderSpec spec))
                Build(spec);
        }

        public static void Take(GameObject piece, KwPierLadderSpec spec)
        {
            // The spec string goes into the ZDO before the local build, so other copies of the
            // piece find it through Look.
            piece.GetComponent<ZNetView>()?.GetZDO()?.Set(KwPierLadderSpec.Key, spec.ToString());
            KwPierLadder ladder = piece.GetComponent<KwPierLadder>();
            if (ladder != null && ladder.Spec == null) ladder.Build(spec);
        }

        private void Build(KwPierLadderSpec spec)
        {
            // Spec is set first so that Resupport below, and the support patch it leads to,
            // already see this ladder's spec.
            Spec = spec;
            enabled = false;
            KwPierKind kind = Material;
            KwPierLadderBody.Make(transform, spec.Length);
            // The prefab's own cost is replaced by the cost for this length, so removing the
            // ladder gives back what it was charged.
            GetComponent<Piece>().m_resources = KwPierCost.Requirements(kind, spec.Cost, true);
            KwLadderClimb climb = GetComponent<KwLadderClimb>();
            if (climb != null)
            {
                climb.FixedLength = spec.Length;
                climb.IntoWater = true;
            }
            KwPierBody.Resupport(wear);
            // Without rendering no mesh is made, and the mesh field stays null, so OnDestroy has
            // nothing to free.
            if (KwIcons.CanRender) Draw(spec, kind);
            KwPierGaps.TouchLadder(transform.position);
        }

        private void Draw(KwPierLadderSpec spec, KwPierKind kind)
        {
            Transform model = transform.Find("model");
            if (model == null) return;
            // A separate mesh for each ladder, since length and seed differ; it is kept here so
            // that OnDestroy can free it.
            mesh = KwPierLadderShape.Mesh(kind, spec.Length, spec.Seed, "bs_pier_ladder_" + kind.Id);
            model.GetComponent<MeshFilter>().sharedMesh = mesh;
            Material wood = KwPierLooks.Of(kind);
            // A null material from KwPierLooks leaves the prefab's material in place.
            if (wood != null) model.GetComponent<MeshRenderer>().sharedMaterial = wood;
        }

        // Whether the ladder's top rests within a loaded dock's footprint at
        // its deck height, or near a dock whose spec has not arrived yet.
        public bool Held()
        {
            // Placement turns the ladder to look along the edge's outward direction, so moving
            // back against its flattened forward puts the test point 12 cm inside the edge.
            Vector3 at = transform.position - Flat(transform.forward) * Holds;
            foreach (KwPier pier in KwPier.Loaded)
            {
                if (pier == null) continue;
                KwPierSpec spec = pier.Spec;
                Vector3 local = pier.transform.InverseTransformPoint(at);
                // A dock whose spec has not arrived counts as holding anything within 15 m, so a
                // ladder is not dropped while its dock is still loading.
                if (spec == null && local.sqrMagnitude < 15f * 15f) return true;
                // In the dock's local frame the point must lie within half the width plus 2 cm,
                // between -2 cm and the length plus 2 cm, and within 5 cm of the local origin's
                // height. For a width of 3 that means |x| ≤ 1.52.
                if (spec != null && Mathf.Abs(local.x) <= spec.Width * 0.5f + 0.02f &&
                    local.z >= -0.02f && local.z <= spec.Length + 0.02f &&
                    Mathf.Abs(local.y) <= 0.05f) return true;
            }
            return false;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;

        private void OnDestroy()
        {
            loaded.Remove(this);
            if (wear != null) byWear.Remove(wear);
            if (Spec != null && Spec.OnDock) PatchGuard.Guard.Run("Broadside dock ladder", KwPierGaps.TouchLadder, transform.position);
            if (mesh != null) Destroy(mesh);
        }
    }

    /// <summary>The ladder's mesh: two rails, rungs every 30 cm and two hooks
    /// over the edge, shaped by its kind.</summary>
    public static class KwPierLadderShape
    {
        /// <summary>
        /// The rails sit 0.24 m to each side of the centre, and the ladder's plane sits Out in
        /// front of the edge. The collider and the aim's water probe use the same Out.
        /// </summary>
        public const float Half = 0.24f;
        public const float Out = 0.075f;
        public const float Rung = 0.30f;
        private const float Top = 0.06f;
        private const float TopRung = -0.12f;
        private const float Hook = 0.30f;

        public static Mesh Mesh(KwPierKind kind, float length, int seed, string name)
        {
            var mesh = new KwPierMesh();
            Build(mesh, kind, length, seed);
            return mesh.ToMesh(name);
        }

        // Built hanging down -Y from the top, the bottom at -length.
        public static void Build(KwPierMesh mesh, KwPierKind kind, float length, int seed)
        {
            var uv = KwPierUv.For(kind, seed);
            var random = new System.Random(seed);
            // Each rail draws one random value and each rung three, so reordering these calls
            // changes the look of every seed.
            foreach (float side in new[] { -1f, 1f }) Rail(mesh, kind, uv, random, side, length);
            // Rungs start one step above the bottom and stop once y passes -0.11. For a length of
            // 2.0 that gives rungs at -1.7, -1.4, -1.1, -0.8, -0.5 and -0.2; a length of 0.6 gives
            // one rung, at -0.3.
            for (float y = -length + Rung; y <= TopRung + 0.01f; y += Rung) RungAt(mesh, kind, uv, random, y);
            foreach (float side in new[] { -1f, 1f }) HookAt(mesh, kind, uv, side);
        }

        private static void Rail(KwPierMesh mesh, KwPierKind kind, KwPierUv uv, System.Random random, float side, float length)
        {
            // Only the foot moves sideways, by up to 2.5 cm; the top stays fixed so the hooks line
            // up with it.
            float inset = KwPierRough.Draw(random, -0.025f, 0.025f);
            var bottom = new Vector3(side * Half + inset, -length, Out);
            var top = new Vector3(side * Half, Top, Out);
            if (kind == KwPierKinds.Wood)
            {
                mesh.Round(bottom, top, 0.043f, 0.038f, uv.Pole, uv, true, true);
                return;
            }
            if (kind.Round)
            {
                // Subtracting the inset cancels the random offset, so round rails stand straight,
                // while the draw still advances the random stream.
                mesh.Log(bottom - Vector3.right * inset, top, 0.05f, uv, true, true);
                return;
            }
            mesh.Box(new Vector3(side * Half - 0.03f, -length, Out - 0.035f), new Vector3(side * Half + 0.03f, Top, 0.11f), 1, uv, uv.Timber(length + Top));
        }

        private static void RungAt(KwPierMesh mesh, KwPierKind kind, KwPierUv uv, System.Random random, float y)
        {
            // Drawn for every kind to keep the random stream aligned. Only wood uses them: its
            // slats overhang the rails by 2 to 7 cm on each side and tilt by up to 1.2 cm.
            float left = KwPierRough.Draw(random, 0.02f, 0.07f);
            float right = KwPierRough.Draw(random, 0.02f, 0.07f);
            float sag = KwPierRough.Draw(random, -0.012f, 0.012f);
            if (kind == KwPierKinds.Wood)
            {
                Slat(mesh, uv, new Vector2(-Half - left, Half + right), y, sag);
                return;
            }
            if (kind.Round)
            {
                mesh.Log(new Vector3(-0.28f, y, Out), new Vector3(0.28f, y, Out), 0.028f, uv, true, true);
                return;
            }
            mesh.Round(new Vector3(-Half, y, Out), new Vector3(Half, y, Out), 0.020f, 0.020f, uv.Timber, uv, true, true);
        }

        private static void Slat(KwPierMesh mesh, KwPierUv uv, Vector2 span, float y, float tilt)
        {
            var ring = new Vector3[8];
            for (int i = 0; i < 4; i++)
            {
                // The corners run left-back, left-front, right-front, right-back, and ring[i + 4]
                // repeats each corner 4.5 cm higher.
                bool right = i is 2 or 3;
                bool front = i is 1 or 2;
                float x = right ? span.y : span.x;
                float rise = y + (right ? tilt : -tilt) * 0.5f;
                ring[i] = new Vector3(x, rise - 0.0225f, front ? 0.137f : 0.110f);
                ring[i + 4] = new Vector3(x, rise + 0.0225f, front ? 0.137f : 0.110f);
            }
            KwPierBlock.Make(mesh, ring, uv, uv.Board(span.y - span.x, 0.045f), 0f);
        }

        private static void HookAt(KwPierMesh mesh, KwPierKind kind, KwPierUv uv, float side)
        {
            float x = side * Half;
            if (kind.Round)
            {
                mesh.Log(new Vector3(x, 0.03f, Out + 0.03f), new Vector3(x, 0.03f, -Out - 0.245f), 0.03f, uv, true, true);
                return;
            }
            // A strap 6 cm wide runs from 30 cm back over the deck to 4 cm in front of the rail
            // plane.
            mesh.Box(new Vector3(x - 0.03f, 0.004f, -Hook), new Vector3(x + 0.03f, 0.044f, Out + 0.04f),
                2, uv, uv.Timber(Hook + 0.115f));
            if (kind != KwPierKinds.Wood) return;
            // Wood hooks add two rope lashings, 1.5 cm and 4.5 cm below the top.
            foreach (float level in new[] { -0.015f, -0.045f })
                KwPierRope.Tube(mesh, KwPierRope.Round(new Vector3(x, level, Out), 0.052f, 0.008f, 9), true, uv);
        }
    }
}
