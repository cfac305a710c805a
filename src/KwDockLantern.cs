using PatchGuard;
using UnityEngine;
using LightType = UnityEngine.LightType;

namespace Broadside;

/// <summary>
/// A lantern at the top of a dock-lantern pole that lights at night and goes out by day. It has a point light and
/// a copy of the wall torch's flame. The sky is checked every two seconds and nothing else is watched.
/// </summary>
public sealed class KwDockLantern : MonoBehaviour
{
    /// <summary>The prefab child that marks the hanging point.</summary>
    public const string PointName = "light";
    // The vanilla wall torch carries the flame this lantern borrows, under its fireplace's enabled object.
    private const string Torch = "piece_walltorch";
    /// <summary>
    /// The flame child looked up under the wall torch fireplace's enabled object.
    /// </summary>
    private const string Flames = "fx_Torch_Basic";
    /// <summary>
    /// Seconds between sky checks. Update counts wait down by frame time, so the first check comes
    /// on the first frame.
    /// </summary>
    private const float Check = 2f;
    /// <summary>The point light's reach.</summary>
    private const float Range = 7f;
    /// <summary>The point light's brightness.</summary>
    private const float Brightness = 1.3f;
    /// <summary>How far off the lamp's light is still drawn (LightLod).</summary>
    private const float Reach = 40f;
    /// <summary>The scale the torch's flame is copied at.</summary>
    private const float FlameScale = 0.2f;
    /// <summary>The largest start size a flame particle keeps, so it stays inside the glass.</summary>
    private const float Inside = 0.17f;
    private const float AfterGlass = 1f;

    /// <summary>
    /// Static, so the missing-flame warning is written once for all lanterns, not once per lantern.
    /// </summary>
    private static bool warned;

    private GameObject flame;
    private GameObject lamp;
    private float wait;
    private bool lit;

    /// <summary>Set while the sky check runs, so it never runs inside itself.</summary>
    private bool broken;

    /// <summary>
    /// Fits the lantern onto the piece: this component, the mooring and the trim.
    /// </summary>
    public static void Fit(GameObject piece, GameObject look)
    {
        piece.AddComponent<KwDockLantern>();
        piece.AddComponent<KwDockMooring>();
        KwDockTrim.Fit(piece);
    }

    private void Start()
    {
        var piece = GetComponent<ZNetView>();
        // Without a hanging point, a net view or its ZDO, the component switches itself off and
        // never checks the sky.
        var mount = KwIcons.CanRender ? BundlePrefabs.GameMaterials.Find(transform, PointName) : null;
        if (mount == null || piece == null || piece.GetZDO() == null) {
            enabled = false;
            return;
        }
        lamp = Lamp(mount);
        flame = Guard.Run("Broadside lantern flame", at => Flame(at), mount);
        // lit starts as the opposite of the night flag, so the first Apply never matches and
        // always sets the lamp and flame.
        lit = !EnvMan.IsNight();
        Apply(!lit);
    }

    private void Update()
    {
        wait -= Time.deltaTime;
        if (wait > 0f || broken) {
            return;
        }
        // The wait is reset before the check runs, so checks stay two seconds apart whatever the
        // check does.
        wait = Check;
        broken = true;
        Guard.Run("Broadside lantern pole", l => l.Apply(EnvMan.IsNight()), this);
        broken = false;
    }

    private void Apply(bool night)
    {
        // Only a change acts, so the lamp and flame are not switched again on every check.
        if (night == lit) {
            return;
        }
        lit = night;
        lamp.SetActive(night);
        // With no flame found, the lamp still lights on its own.
        if (flame == null) {
            return;
        }
        flame.SetActive(night);
        // Restart the flame's particles when it lights.
        var m = night ? flame.GetComponentInChildren<ParticleSystem>() : null;
        if (m != null) {
            m.Play(true);
        }
    }

    /// <summary>
    /// A local copy of the torch's flame at the hanging point, scaled by <see cref="FlameScale"/>, with every
    /// particle's start size capped (<see cref="Within"/>) and its renderers sorted in front of the glass.
    /// Null when the torch's flame cannot be found.
    /// </summary>
    private static GameObject Flame(Transform point)
    {
        // The flame is copied at a fifth of the torch's size.
        var window = LocalEffects.LocalEffect.AttachScaled(Source(), point, point.position, true, FlameScale, 1f);
        if (window == null) {
            return null;
        }
        // Kept off until Apply lights it, the same as the lamp.
        window.SetActive(false);
        window.transform.localRotation = Quaternion.identity;
        foreach (var system in window.GetComponentsInChildren<ParticleSystem>(true)) {
            Within(system);
        }
        // Keep the particles drawn in front of the glass.
        foreach (var r in window.GetComponentsInChildren<ParticleSystemRenderer>(true)) {
            r.sortingFudge -= 1f;
        }
        return window;
    }

    private static GameObject Source()
    {
        // Each step gives null instead of failing when the scene, the torch or its fireplace is
        // missing.
        var torch = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Torch) : null;
        var fireplace = torch != null ? torch.GetComponent<Fireplace>() : null;
        var flame = fireplace != null && fireplace.m_enabledObject != null
            ? fireplace.m_enabledObject.transform.Find(Flames) : null;
        if (flame == null && !warned) {
            warned = true;
            Log.Warn("Broadside: the game's piece_walltorch has no fx_Torch_Basic; lanterns light without a flame.");
        }
        return flame != null ? flame.gameObject : null;
    }

    /// <summary>
    /// Caps a flame particle's start size at <see cref="Inside"/>.
    /// </summary>
    private static void Within(ParticleSystem system)
    {
        var main = system.main;
        var size = main.startSize;
        // Only constant and two-constant sizes are capped, and curve modes are left as they are.
        // For example, 0.3 becomes 0.17 and 0.1 stays 0.1.
        if (size.mode == ParticleSystemCurveMode.Constant) {
            size.constant = Mathf.Min(size.constant, Inside);
        }
        else if (size.mode == ParticleSystemCurveMode.TwoConstants) {
            size.constantMin = Mathf.Min(size.constantMin, Inside);
            size.constantMax = Mathf.Min(size.constantMax, Inside);
        }
        // startSize is a struct copy, so it must be written back or the cap is lost.
        main.startSize = size;
    }

    /// <summary>
    /// A point light at the mount (<see cref="Candle"/>, <see cref="Range"/>, <see cref="Brightness"/>), without
    /// shadows, drawn out to <see cref="Reach"/> and with a gentle flicker.
    /// </summary>
    private static GameObject Lamp(Transform point)
    {
        var m = new GameObject("lamp_light");
        // Made inactive, so it stays dark until Apply switches it on.
        m.SetActive(false);
        // Passing false keeps the local position at zero, so the light sits on the mount.
        m.transform.SetParent(point, false);
        var light = m.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = Candle;
        light.range = Range;
        light.intensity = Brightness;
        light.shadows = LightShadows.None;
        var lod = m.AddComponent<LightLod>();
        lod.m_lightDistance = Reach;
        lod.m_shadowLod = false;
        var flicker = m.AddComponent<LightFlicker>();
        flicker.m_flickerIntensity = 0.08f;
        flicker.m_flickerSpeed = 6f;
        flicker.m_movement = 0.004f;
        flicker.m_fadeInDuration = 1.5f;
        return m;
    }

    /// <summary>
    /// The lamp's warm candle colour.
    /// </summary>
    private static readonly Color Candle = new(1f, 0.72f, 0.42f);
}
