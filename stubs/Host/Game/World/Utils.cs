// Stand-in for the game's helpers, input layer and small UI checks: plain, written from what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// A hash that stays the same across runs and processes.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut > 0 ? name.Substring(0, cut) : name;
    }

    public static Camera GetMainCamera() => GameCamera.instance != null && GameCamera.instance.m_camera != null ? GameCamera.instance.m_camera : Camera.main;

    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }

    public static float GetYawDeltaAngle(Quaternion q1, Quaternion q2) => Mathf.DeltaAngle(q1.eulerAngles.y, q2.eulerAngles.y);

    public static bool IsCheated(ZDO zdo) => CheatUtils.IsCheated(zdo);
}

public static class CheatUtils
{
    public static bool IsCheated(ZDO zdo) => zdo != null && zdo.GetInt("cheated".GetStableHashCode(), 0) != 0;
}

public class ZInput
{
    public static ZInput instance = new ZInput();
    /// <summary>
    /// Buttons map to fixed keys, where the game lets the player rebind them; a name missing from
    /// this table never reads as pressed.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0, ["Remove"] = KeyCode.Mouse2, ["Block"] = KeyCode.Mouse1, ["Use"] = KeyCode.E,
        ["Jump"] = KeyCode.Space, ["Crouch"] = KeyCode.LeftControl, ["Run"] = KeyCode.LeftShift, ["AltPlace"] = KeyCode.LeftShift,
        ["BuildMenu"] = KeyCode.Mouse1, ["Inventory"] = KeyCode.Tab,
        ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S, ["Left"] = KeyCode.A, ["Right"] = KeyCode.D,
    };
    private static readonly HashSet<string> reset = new HashSet<string>();

    public static Vector2 pointerPosition => Input.mousePosition;

    public static bool GetButton(string name) => buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key) && !reset.Contains(name);
    /// <summary>
    /// A reset here lasts for the rest of the run because nothing clears the set, so that button's
    /// GetButtonDown stays false from then on; in the game a reset only uses up the current press.
    /// </summary>
    public static void ResetButtonStatus(string name) => reset.Add(name);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static Vector2 GetMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
    /// <summary>
    /// Always false here, so gamepad-only paths never run; the game reports whether a gamepad is in
    /// use.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static bool IsNonClassicFunctionality() => false;
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool IsVisible
    {
        get => Cursor.visible;
        set => Cursor.visible = value;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class StoreGui : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class GuiScaler : MonoBehaviour { }

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
}

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    public readonly Dictionary<int, List<Renderer>> m_blocks = new Dictionary<int, List<Renderer>>();

    public void Awake() => instance = this;

    public void RegisterRenderers(GameObject gameObject, bool instanced = false) =>
        m_blocks[gameObject.GetInstanceID()] = new List<Renderer>(gameObject.GetComponentsInChildren<Renderer>(true));
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;

        public PlatformUserID(string userID) => m_userID = userID;
        public override string ToString() => m_userID ?? "";
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    public interface IDistributionPlatform
    {
        IUser LocalUser { get; }
    }

    public static class PlatformManager
    {
        private sealed class Local : IDistributionPlatform, IUser
        {
            public IUser LocalUser => this;
            public PlatformUserID PlatformUserID => new PlatformUserID("local");
        }

        public static IDistributionPlatform DistributionPlatform { get; } = new Local();
    }
}
