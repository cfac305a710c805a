using System;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Swings a dockside weather vane round in the wind, with a little gusting. It updates every frame when the
    /// camera is near, less often farther off, and not at all when out of range or off screen.
    /// </summary>
    public sealed class KwDockVane : MonoBehaviour
    {
        public const string PartName = "vane";          // the model's name for the swinging arm

        // Within Near the vane turns every frame; beyond it every Far seconds,
        // and beyond Range not at all.
        private const float Near = 40f;
        private const float Range = 150f;
        private const float Far = 0.1f;                 // 10 Hz
        private const float MaxTurn = 120f;             // degrees a second, at fastest

        private Transform vane;
        private Renderer look;
        private Quaternion rest;
        private float yaw;                              // degrees, about the up axis
        private float turning;
        private float wait;
        private float last;                             // clock, for an honest time step
        private float phase;                            // this vane's own gust timing
        private bool broken;

        /// <param name="piece">the body; the prefab.</param>
        /// <param name="look">the whole model.</param>
        public static void Fit(GameObject piece, GameObject look)
        {
            piece.AddComponent<KwDockVane>();
        }

        // The wind in the vane's parent space, its height ignored, as a heading the vane points downwind.
        private float Downwind(Vector3 wind)
        {
            Vector3 r = vane.parent.InverseTransformDirection(wind);
            // A near-vertical or zero wind (horizontal square under 1e-6) keeps the current yaw. A
            // wind along +x in parent space gives Atan2(-1, 0), or -90 degrees.
            return r.x * r.x + r.z * r.z < 1e-6f ? yaw : Mathf.Atan2(-r.x, -r.z) * Mathf.Rad2Deg;
        }

        private void Turn()
        {
            // The yaw is applied on top of the rest rotation, so the model's own pose is kept.
            vane.localRotation = Quaternion.AngleAxis(yaw, Vector3.up) * rest;
        }

        private void Start()
        {
            vane = KwIcons.CanRender ? BundlePrefabs.GameMaterials.Find(transform, PartName) : null;
            if (vane == null || vane.parent == null) { enabled = false; return; }
            rest = vane.localRotation;
            look = vane.GetComponentInChildren<Renderer>();
            // Derived from position and wrapped into 0 to 2π, so neighbouring vanes gust out of
            // step.
            phase = Mathf.Repeat(transform.position.x * 0.37f + transform.position.z * 0.61f, Mathf.PI * 2f);
            EnvMan sky = EnvMan.instance;
            // With no EnvMan the vane starts at yaw 0.
            yaw = sky != null ? Downwind(sky.GetWindDir()) : 0f;
            last = Time.time;
            Turn();                                                 // point downwind from the first frame
        }

        private void Update()
        {
            if (broken || vane == null) { return; }
            wait -= Time.deltaTime;
            if (wait > 0f) { return; }
            Camera main = Utils.GetMainCamera();
            // With no camera the vane counts as out of range and never steps.
            float sq = main != null ? (main.transform.position - transform.position).sqrMagnitude : float.MaxValue;
            // The interval is set before the visibility and range test, so a hidden or distant
            // vane still checks every 0.1 s, or every frame within 40 m.
            wait = sq > Near * Near ? Far : 0f;
            if ((look != null && !look.isVisible) || sq > Range * Range) { return; }
            // broken is cleared only after Run returns; an exception passing out of it leaves the
            // vane stopped for good.
            broken = true;
            PatchGuard.Guard.Run("Broadside weather vane", v => v.Step(), this);
            broken = false;
        }

        private void Step()
        {
            float now = Time.time;
            // last only moves here, so after a long time unseen the first step is capped at 0.5 s.
            float step = Mathf.Min(now - last, 0.5f);   // cap the catch-up after a long hitch
            last = now;
            EnvMan sky = EnvMan.instance;
            if (sky == null || step <= 0f) { return; }
            float gust = Mathf.Clamp01(sky.GetWindIntensity());
            // The swing is at most gust × 4 × 1.5, so ±6 degrees in full wind.
            float swing = gust * 4f * (Mathf.Sin(now * 1.3f + phase) + 0.5f * Mathf.Sin(now * 3.1f + 2f * phase));
            float target = Downwind(sky.GetWindDir()) + swing;
            // The smooth time eases from 2.5 s in calm to 0.8 s in full wind (1.65 s at half), and
            // the turn is capped at 120 degrees a second.
            yaw = Mathf.SmoothDampAngle(yaw, target, ref turning, Mathf.Lerp(2.5f, 0.8f, gust), MaxTurn, step);
            Turn();
        }
    }
}
