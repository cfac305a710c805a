/*
 * Keeps ship rigidbodies on non-owning peers following their networked ZDO pose, and gives ship
 * hulls a box-based closest point and a line-of-sight test for AI. KwShipSync components sit in a
 * static list while enabled. A prefix on MonoUpdaters.FixedUpdate eases each non-owned ship toward
 * its ZDO position, rotation and velocity, and a prefix on LateUpdate copies the ZDO state into
 * the body the first time the local peer owns it. KwShipTarget is attached by Add and indexed by
 * its StaticTarget's instance id, so callers holding a StaticTarget can find it through Of.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PatchGuard;
using System;
using System.Linq;
using Splatform;
using UnityEngine;

namespace Broadside
{
    public sealed class KwShipSync : MonoBehaviour
    {
        private static readonly System.Collections.Generic.List<KwShipSync> Ships
            = new System.Collections.Generic.List<KwShipSync>();

        private ZNetView view;
        private ZSyncTransform sync;
        private Rigidbody body;

        /// <summary>
        /// Lets the per-frame prefixes skip Guard.Run entirely when no ship is enabled.
        /// </summary>
        public static bool Any => Ships.Count != 0;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            sync = GetComponent<ZSyncTransform>();
            body = GetComponent<Rigidbody>();
        }

        private void OnEnable()
        {
            Ships.Add(this);
        }

        private void OnDisable()
        {
            Ships.Remove(this);
        }

        public static void Follow()
        {
            for (int i = 0; i < Ships.Count; i++) Ships[i].Ease(Time.fixedDeltaTime);
        }

        public static void Hand()
        {
            for (int i = 0; i < Ships.Count; i++) Ships[i].Take();
        }

        /// <summary>
        /// True only for a valid, non-kinematic body whose enabled ZSyncTransform syncs position
        /// and rotation but not scale, character parenting or kinematic mode; zdo is already set
        /// when a later sync-setting check returns false.
        /// </summary>
        private bool Plain(out ZDO zdo)
        {
            zdo = null;
            if (view == null || sync == null || body == null) return false;
            if (!view.IsValid() || !sync.enabled || body.isKinematic) return false;
            zdo = view.GetZDO();
            if (!sync.m_syncPosition || !sync.m_syncRotation || sync.m_syncScale
                || sync.m_characterParentSync || sync.m_isKinematicBody) return false;
            return true;
        }

        private void Ease(float dt)
        {
            // Owned ships are simulated locally; stamping m_lastUpdateFrame means a second update
            // in the same frame through this field is skipped.
            if (!Plain(out ZDO zdo) || zdo.IsOwner()
                || sync.m_lastUpdateFrame == Time.frameCount) return;
            sync.m_lastUpdateFrame = Time.frameCount;
            Place(zdo, dt);
            Quaternion rot = zdo.GetRotation();
            Quaternion now = body.rotation;
            // Closes half the remaining angle each physics step, e.g. 10° off becomes 5°, then
            // 2.5°.
            if (Quaternion.Angle(now, rot) > 0.001f)
                body.MoveRotation(Quaternion.Slerp(now, rot, 0.5f));
            Speed(zdo);
        }

        /// <summary>
        /// Aims at the ZDO position extrapolated along the owner's synced velocity for the time
        /// since the last new revision, capped at 2 s, then moves 20% of the way there. For
        /// example, a velocity of (2,0,0) with 0.5 s elapsed aims 1 m ahead.
        /// </summary>
        private void Place(ZDO zdo, float dt)
        {
            Vector3 aim = zdo.GetPosition();
            Vector3 here = body.position;
            // A new data revision means fresh position data, so the extrapolation restarts from
            // zero.
            if (zdo.DataRevision != sync.m_posRevision)
            {
                sync.m_posRevision = zdo.DataRevision;
                sync.m_targetPosTimer = 0f;
            }
            if (zdo.HasOwner())
            {
                sync.m_targetPosTimer = Mathf.Min(sync.m_targetPosTimer + dt, 2f);
                aim = aim + zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero) * sync.m_targetPosTimer;
            }
            float gap = Vector3.Distance(here, aim);
            // Gaps of 5 m or more are set directly instead of interpolated.
            if (gap >= 5f) { body.position = aim; return; }
            if (gap > 0.001f)
                body.MovePosition(Vector3.Lerp(here, aim, 0.2f));
        }

        private void Speed(ZDO zdo)
        {
            // Gravity stays off because the position comes from the network, not from local
            // falling.
            body.useGravity = false;
            bool syncs = sync.m_syncBodyVelocity && zdo.HasOwner();
            Vector3 push = zdo.GetVec3(ZDOVars.s_bodyVelHash, Vector3.zero);
            Vector3 spin = zdo.GetVec3(ZDOVars.s_bodyAVelHash, Vector3.zero);
            // With velocity sync and an owner, the owner's velocities are copied while either
            // exceeds 0.01; otherwise the body sleeps. Without them, the body is zeroed and slept,
            // and left alone once it is asleep.
            if (syncs && (push.magnitude > 0.01f
                || spin.magnitude > 0.01f))
            {
                body.linearVelocity = push;
                body.angularVelocity = spin;
                return;
            }
            if (syncs) { body.Sleep(); return; }
            if (!body.IsSleeping())
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.Sleep();
            }
        }

        private void Take()
        {
            // Once m_wasOwner is set, later calls return early, so the hand-over copies the ZDO
            // pose and, with velocity sync on, its velocities just once.
            if (!Plain(out ZDO zdo) || !zdo.IsOwner() || sync.m_wasOwner) return;
            sync.m_wasOwner = true;
            body.position = zdo.GetPosition();
            body.rotation = zdo.GetRotation();
            if (sync.m_syncBodyVelocity)
            {
                body.linearVelocity = zdo.GetVec3(ZDOVars.s_bodyVelHash, Vector3.zero);
                body.angularVelocity = zdo.GetVec3(ZDOVars.s_bodyAVelHash, Vector3.zero);
            }
        }
    }

    [HarmonyPatch(typeof(MonoUpdaters))]
    public static class KwShipSyncPatches
    {
        /// <summary>
        /// The delegates are built once, so the per-frame Guard.Run calls reuse them instead of
        /// converting the method groups each frame.
        /// </summary>
        private static readonly Action Follow = KwShipSync.Follow;
        private static readonly Action Hand = KwShipSync.Hand;

        [HarmonyPatch(nameof(MonoUpdaters.FixedUpdate))]
        [HarmonyPrefix]
        private static void Fixed()
        {
            // As a prefix, this runs before MonoUpdaters' own FixedUpdate body.
            if (KwShipSync.Any) Guard.Run("Broadside ship sync", Follow);
        }

        [HarmonyPatch(nameof(MonoUpdaters.LateUpdate))]
        [HarmonyPrefix]
        private static void Late()
        {
            if (KwShipSync.Any) Guard.Run("Broadside ship hand-over", Hand);
        }
    }

    public sealed class KwShipTarget : MonoBehaviour
    {
        /// <summary>
        /// Beyond this gap from the hull box, Closest returns the box point without any collider
        /// queries.
        /// </summary>
        private const float Far = 6f;

        private Rigidbody body;
        private StaticTarget target;
        private Transform frame;
        private Vector3 centre;
        private Vector3 half;
        private int id;
        private float asked = -1f;
        private BaseAI asker;
        private bool seen;

        private static int mask;
        private static int Mask
        {
            get
            {
                // Zero means not looked up yet, so the mask is fetched on first use.
                if (mask == 0) mask = LayerMask.GetMask("vehicle");
                return mask;
            }
        }

        private static readonly System.Collections.Generic.Dictionary<int, KwShipTarget>
            Ships = new System.Collections.Generic.Dictionary<int, KwShipTarget>();

        /// <summary>
        /// Extra radii added to the box gap, tried in order from the tightest to the widest.
        /// </summary>
        private static readonly float[] Reach = { 1.5f, 4f, 8f };

        /// <summary>
        /// Shared buffers for the non-allocating queries; hits beyond their sizes are dropped.
        /// </summary>
        private static readonly Collider[] Near = new Collider[256];
        private static readonly RaycastHit[] Hits = new RaycastHit[128];

        /// <summary>
        /// Skips ships that lack a StaticTarget or a ship/colliders child, and ships already set
        /// up. The box lives in the colliders frame. For example, Keel -1 and Depth 4 give a centre
        /// y of 1 and a half height of 2. The StaticTarget centre is then moved to the box centre,
        /// converted into ship-local space.
        /// </summary>
        public static void Add(Transform ship, KwBpHull hull)
        {
            StaticTarget simple = ship.GetComponent<StaticTarget>();
            Transform cover = ship.Find("ship/colliders");
            if (simple == null || cover == null
                || ship.GetComponent<KwShipTarget>() != null) return;
            KwShipTarget found = ship.gameObject.AddComponent<KwShipTarget>();
            found.target = simple;
            found.frame = cover;
            found.body = ship.GetComponent<Rigidbody>();
            found.id = simple.GetInstanceID();
            found.centre = new Vector3(0f,
                hull.Keel + hull.Depth / 2f, (hull.Fore + hull.Aft) / 2f);
            found.half = new Vector3(hull.Beam, hull.Depth, hull.Length) / 2f;
            simple.m_localCenter = ship.InverseTransformPoint(cover.TransformPoint(found.centre));
            simple.m_haveCenter = true;
            // A later ship under the same id replaces this entry.
            Ships[found.id] = found;
        }

        private void OnDestroy()
        {
            // Removes the entry only while it still points at this component, so a newer
            // registration under the same id survives.
            if (Ships.TryGetValue(id, out KwShipTarget held) && held == this)
                Ships.Remove(id);
        }

        public static bool Of(StaticTarget target, out KwShipTarget ship)
        {
            ship = null;
            return Ships.Count != 0 && Ships.TryGetValue(target.GetInstanceID(), out ship);
        }

        /// <summary>
        /// Clamps the point into the hull box to get the nearest box point. If the gap is within
        /// Far, this body's vehicle colliders are searched at the gap plus 1.5, 4 and 8 m, and the
        /// first radius with a hit wins; a 3 m gap searches 4.5, 7, then 11 m. With no hit, a point
        /// inside the box gets the box centre.
        /// </summary>
        public Vector3 Closest(Vector3 point)
        {
            Vector3 local = frame.InverseTransformPoint(point) - centre;
            local = new Vector3(
                Mathf.Clamp(local.x, -half.x, half.x),
                Mathf.Clamp(local.y, -half.y, half.y),
                Mathf.Clamp(local.z, -half.z, half.z));
            Vector3 outside = frame.TransformPoint(local + centre);
            float gap = Vector3.Distance(point, outside);
            if (gap > Far) return outside;
            foreach (float extra in Reach)
                if (Nearest(point, gap + extra, out Vector3 found)) return found;
            return gap <= 0.01f ? frame.TransformPoint(centre) : outside;
        }

        private bool Nearest(Vector3 point, float reach, out Vector3 found)
        {
            found = point;
            float best = float.MaxValue;
            int count = Physics.OverlapSphereNonAlloc(point, reach, Near, Mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = Near[i];
                // Colliders on the vehicle layer that belong to another rigidbody are ignored.
                if (hit.attachedRigidbody != body) continue;
                // Non-convex mesh colliders do not support ClosestPoint, so their bounds are used
                // instead.
                Vector3 spot = hit is MeshCollider flat && !flat.convex
                    ? hit.ClosestPointOnBounds(point) : hit.ClosestPoint(point);
                float sqr = (spot - point).sqrMagnitude;
                if (sqr >= best) continue;
                best = sqr;
                found = spot;
            }
            return best < float.MaxValue;
        }

        public bool Seen(BaseAI ai)
        {
            // Caches one answer per AI per physics step; a different AI recomputes and overwrites
            // it, and the initial -1 forces the first check.
            if (ai == asker && asked == Time.fixedTime) return seen;
            asker = ai;
            asked = Time.fixedTime;
            return seen = Looks(ai);
        }

        private bool Looks(BaseAI ai)
        {
            Vector3 aim = target.GetCenter();
            Vector3 eye = ai.m_character.m_eye.position;
            Vector3 way = aim - eye;
            // Range is measured from the AI's transform, while the ray below starts at its eye.
            if (Vector3.Distance(aim, ai.transform.position) > ai.m_viewRange) return false;
            if (ai.m_viewRange > 0f && !ai.IsAlerted()
                && Vector3.Dot(ai.transform.forward, way) < 0f) return false;
            int count = Physics.RaycastNonAlloc(eye, way.normalized, Hits,
                way.magnitude, BaseAI.m_viewBlockMask);
            for (int i = 0; i < count; i++)
                if (Hits[i].rigidbody != body) return false;
            return ai.m_mistVision || !ParticleMist.IsMistBlocked(eye, aim);
        }
    }
}
