using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

/// <summary>
/// The light that paints an item for its icon, used by <see cref="KwIconRig"/>.
/// <para>
/// There are three directional lamps on the rig's layer: a warm key, a cool fill and a rim.
/// The ambient is flat, fog is off, and the shader globals for sun and ambient are set to
/// match the key.  The scene's own directional lights on that layer are set aside while
/// the icon is drawn.
/// </para>
/// </summary>
public sealed class KwIconLight
{
    /// <summary>
    /// The lamp colours go to the shaders through these globals as well, so shaders that read them
    /// see the key rather than the scene's sun.
    /// </summary>
    private static readonly int SunDir = Shader.PropertyToID("_SunDir");
    private static readonly int SunColor = Shader.PropertyToID("_SunColor");
    private static readonly int AmbientColor = Shader.PropertyToID("_AmbientColor");
    private static readonly int Wet = Shader.PropertyToID("_Wet");

    private static readonly Color Ambient = new(0.44f, 0.43f, 0.42f);
    /// <summary>
    /// These ways are in the camera's frame. Face turns them by the view, so the lighting keeps its
    /// place on screen whatever the angle.
    /// </summary>
    private static readonly Vector3 KeyWay = new(0.55f, -0.7f, 0.45f);
    private static readonly Vector3 FillWay = new(-0.8f, -0.1f, 0.6f);
    private static readonly Vector3 RimWay = new(-0.25f, -0.55f, -0.8f);

    private readonly int layer;
    private readonly Light key, fill, rim;

    public KwIconLight(Transform parent, int layer)
    {
        this.layer = layer;
        key = Lamp(parent, "key", new Color(1.0f, 0.95f, 0.86f), 1.15f);
        fill = Lamp(parent, "fill", new Color(0.80f, 0.86f, 1.0f), 0.35f);
        rim = Lamp(parent, "rim", new Color(1.0f, 0.97f, 0.92f), 0.50f);
    }

    private Light Lamp(Transform parent, string name, Color color, float intensity)
    {
        GameObject sun = new("KwIconLight_" + name);
        Light lamp = sun.AddComponent<Light>();
        lamp.transform.SetParent(parent, false);
        lamp.type = LightType.Directional;
        // Forced per-pixel, so that each lamp is always drawn as a real light and never folded
        // into vertex or spherical-harmonic lighting.
        lamp.renderMode = LightRenderMode.ForcePixel;
        lamp.color = color;
        lamp.intensity = intensity;
        lamp.shadows = LightShadows.None;
        // Lights only the rig's layer. The lamp stays off except during a render, so it never
        // touches the scene.
        lamp.cullingMask = 1 << layer;
        lamp.enabled = false;
        return lamp;
    }

    /// <summary>Aim the lamps for a camera seeing the subject from this rotation.</summary>
    public void Face(Quaternion view)
    {
        key.transform.rotation = Quaternion.LookRotation(view * KeyWay.normalized);
        fill.transform.rotation = Quaternion.LookRotation(view * FillWay.normalized);
        rim.transform.rotation = Quaternion.LookRotation(view * RimWay.normalized);
    }

    /// <summary>
    /// Put the lighting in place for <paramref name="render"/> and take it out again after,
    /// whether or not the render succeeded.
    /// </summary>
    public void During(System.Action render)
    {
        // Taken before anything is changed, so that Restore puts back the scene's own values and
        // not the rig's.
        GameLighting saved = GameLighting.Take(layer);
        try
        {
            saved.SetAside();
            Set();
            render();
        }
        finally
        {
            // Switched off before the scene's lights come back, so the scene is never lit by both
            // sets at once.
            key.enabled = fill.enabled = rim.enabled = false;
            saved.Restore();
        }
    }

    private void Set()
    {
        RenderSettings.fog = false;
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = Ambient;

        // The shader's direction points towards the light, which is opposite to the way the lamp
        // shines.
        Shader.SetGlobalVector(SunDir, -key.transform.forward);
        // The colour already scaled by the key's intensity. For example, 1.15 gives a red of 1.15.
        Shader.SetGlobalColor(SunColor, key.color * key.intensity);
        Shader.SetGlobalColor(AmbientColor, Ambient);
        Shader.SetGlobalFloat(Wet, 0f);

        key.enabled = fill.enabled = rim.enabled = true;
    }

    /// <summary>
    /// The scene's render settings and shader globals. It also keeps every enabled directional
    /// light that lights this layer, to be switched off for the pass and back on after.
    /// </summary>
    private sealed class GameLighting
    {
        private readonly System.Collections.Generic.List<Light> lights = new();
        private bool fog;
        private AmbientMode mode;
        private Color ambient;
        private Color sunColor, ambientColor;
        private Vector4 sunDir;
        private float wet;

        public static GameLighting Take(int layer)
        {
            GameLighting saved = new()
            {
                fog = RenderSettings.fog,
                mode = RenderSettings.ambientMode,
                ambient = RenderSettings.ambientLight,
                sunDir = Shader.GetGlobalVector(SunDir),
                sunColor = Shader.GetGlobalColor(SunColor),
                ambientColor = Shader.GetGlobalColor(AmbientColor),
                wet = Shader.GetGlobalFloat(Wet),
            };
            // Only lights that are on and reach the rig's layer are kept, so Restore re-enables
            // exactly the ones SetAside turned off.
            foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (light.type == LightType.Directional && light.isActiveAndEnabled
                    && (light.cullingMask & (1 << layer)) != 0)
                    saved.lights.Add(light);
            return saved;
        }

        public void SetAside()
        {
            foreach (Light light in lights)
                light.enabled = false;
        }

        public void Restore()
        {
            foreach (Light light in lights)
                if (light != null)
                    light.enabled = true;
            RenderSettings.fog = fog;
            RenderSettings.ambientMode = mode;
            RenderSettings.ambientLight = ambient;
            Shader.SetGlobalVector(KwIconLight.SunDir, sunDir);
            Shader.SetGlobalColor(KwIconLight.SunColor, sunColor);
            Shader.SetGlobalColor(KwIconLight.AmbientColor, ambientColor);
            Shader.SetGlobalFloat(KwIconLight.Wet, wet);
        }
    }
}
