/*
 * Unity component on a hammock piece. On Awake it reads a spec from the piece's ZDO and rebuilds
 * the model with KwHammockModel, keeping every created object in made so Free can destroy it
 * later. Once a second, Slow refreshes the rider, puts the sling back at rest when the piece is
 * not on a ship, and ticks the hold. Each frame, if there is a sling, KwShipBody.Drawn is set, the
 * rider is on a ship and the camera is within 40 units, Swing eases the sling toward hanging
 * level.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A hammock whose sling hangs level while the ship beneath it rolls.
    /// </summary>
    public sealed class KwHammock : MonoBehaviour
    {
        /// <summary>
        /// Largest swing, in degrees, either way.
        /// </summary>
        private const float Most = 40f;
        /// <summary>
        /// Smoothing time, in seconds, for SmoothDampAngle.
        /// </summary>
        private const float Ease = 0.35f;
        private const float Near = 40f;
        private const float Look = 1f;

        /// <summary>
        /// The hammock on this piece.
        /// </summary>
        public KwHammockSpec Spec { get; private set; } = KwHammockSpec.Standard;

        public KwShipRider Rider { get; private set; }

        private readonly List<Object> made = new List<Object>();
        private readonly KwHammockHold hold = new KwHammockHold();

        private System.Action slow;
        private ZNetView view;
        private Transform sling;
        private Quaternion rest = Quaternion.identity;
        private float angle, speed;
        private float next;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            sling = transform.Find("model/sling");

            ZDO zdo = view != null ? view.GetZDO() : null;

            if (zdo == null)
            {
                // Without a ZDO, the component is switched off and Update never runs.
                enabled = false;
                return;
            }

            if (KwHammockSpec.TryParse(zdo.GetString("bs_hammock", ""), out KwHammockSpec spec))
            {
                KwShipBody.Step("Broadside hammock", () => Dress(spec));
            }
        }

        public static void Take(GameObject piece, KwHammockSpec spec)
        {
            // Stored in the ZDO, where Awake reads it back for any later instance of the piece.
            piece.GetComponent<ZNetView>()?.GetZDO()?.Set("bs_hammock", spec.ToString());
            KwHammock hammock = piece.GetComponent<KwHammock>();

            if (hammock != null)
            {
                hammock.Dress(spec);
            }
        }

        private void Dress(KwHammockSpec spec)
        {
            // Objects from an earlier spec are destroyed before the new model is made.
            Free();

            (Transform on, Quaternion front) = KwHammockModel.Dress(gameObject, spec, made);
            sling = on;
            rest = front;
            Spec = spec;

            // A new sling starts at rest with no swing speed.
            angle = speed = 0f;

            WearNTear wear = GetComponent<WearNTear>();

            if (wear != null && wear.m_nview != null && wear.m_nview.GetZDO() != null)
            {
                // The renderer list is rebuilt so the new model is included.
                wear.m_renderers = wear.GetHighlightRenderers();
            }

            MaterialMan man = MaterialMan.instance;

            // Renderers are registered again only if MaterialMan already tracks this object.
            if (man != null && man.m_blocks.ContainsKey(gameObject.GetInstanceID()))
            {
                man.RegisterRenderers(gameObject, true);
            }
        }

        private void Free()
        {
            foreach (Object one in made)
            {
                if (one != null)
                {
                    Destroy(one);
                }
            }

            made.Clear();
        }

        private void OnDestroy()
        {
            Free();
        }

        private void Update()
        {
            if (Time.time >= next)
            {
                // The delegate is made once and reused.
                KwShipBody.Step("Broadside hammock", slow ?? (slow = Slow));
            }

            if (sling != null && KwShipBody.Drawn && Rider != null && Rider.On != null && Close())
            {
                Swing();
            }
        }

        private void Slow()
        {
            next = Time.time + 1f;
            Rider = GetComponent<KwShipRider>();

            if (Rider == null || Rider.On == null)
            {
                Settle();
            }

            ZDO zdo = view != null ? view.GetZDO() : null;

            if (zdo != null)
            {
                hold.Tick(this, zdo);
            }
        }

        private void Settle()
        {
            // Does nothing if the sling is already at rest or missing.
            if (angle == 0f && speed == 0f || sling == null)
            {
                return;
            }

            angle = 0f;
            speed = 0f;
            sling.localRotation = rest;
        }

        private bool Close() =>
            GameCamera.instance != null
            && (GameCamera.instance.transform.position - transform.position).sqrMagnitude
               < Near * Near;

        private void Swing()
        {
            // World up expressed in the piece's frame turned by rest. Atan2(-x, y) is the roll
            // about forward that brings the sling back upright: for up = (0.5, 0.866, 0) it gives
            // -30°, and any roll beyond ±40° is clamped.
            Vector3 up = Quaternion.Inverse(transform.rotation * rest) * Vector3.up;
            float target = Mathf.Clamp(Mathf.Atan2(-up.x, up.y) * Mathf.Rad2Deg, -Most, Most);

            // speed carries the damping velocity from frame to frame.
            angle = Mathf.SmoothDampAngle(angle, target, ref speed, Ease);
            // The roll is applied about the local forward axis, on top of the rest rotation.
            sling.localRotation = rest * Quaternion.AngleAxis(angle, Vector3.forward);
        }
    }
}
