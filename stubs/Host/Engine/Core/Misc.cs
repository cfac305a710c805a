// Stand-in for the Unity engine's camera, light, scene settings, device info and log: plain fields, written from what the plug-in calls.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
[Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
public enum LightType { Spot = 0, Directional = 1, Point = 2 }
public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

public class Camera : Behaviour
{
    private static Camera chosen;

    /// The camera set here, else the first enabled one tagged MainCamera.
    public static Camera main
    {
        get => chosen ? chosen : Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        // Unity's Camera.main is read-only; here a camera set through it is returned ahead of the
        // tag search.
        set => chosen = value;
    }

    public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth, orthographicSize = 5f;
    public int cullingMask = -1;
    public bool orthographic, allowHDR = true, allowMSAA = true, useOcclusionCulling = true;
    public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
    public Color backgroundColor;
    public DepthTextureMode depthTextureMode;
    public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
    public RenderTexture targetTexture;

    /// There is no picture to draw.
    public void Render() { }
}

public class Light : Behaviour
{
    public LightType type = LightType.Point;
    public Color color = Color.white;
    public float intensity = 1f, range = 10f, spotAngle = 30f;
    public LightShadows shadows;
    public LightRenderMode renderMode;
    public int cullingMask = -1;
}

public class AudioListener : Behaviour { }
public class Animator : Behaviour { }

public static class RenderSettings
{
    public static bool fog { get; set; }
    public static AmbientMode ambientMode { get; set; }
    public static Color ambientLight { get; set; }
}

public static class SystemInfo
{
    /// A client with a graphics device; set Null to act as a headless server.
    public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;

    /// The device takes up to eight samples.
    public static int GetRenderTextureSupportedMSAASampleCount(RenderTextureDescriptor desc) => Math.Min(desc.msaaSamples, 8);
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        T made = (T)Activator.CreateInstance(typeof(T), true);
        Send(made, "Awake");
        Send(made, "OnEnable");
        return made;
    }
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    /// <summary>
    /// Warnings and errors go to standard output just as Log does, with no level to tell them
    /// apart, unlike Unity's console.
    /// </summary>
    public static void LogWarning(object message) => Console.WriteLine(message);
    public static void LogError(object message) => Console.WriteLine(message);
    public static void LogException(Exception exception) => Console.WriteLine(exception);
}

public static class Application
{
    /// <summary>
    /// Data goes in a folder beside the program, not in the per-user folder Unity picks on each
    /// platform.
    /// </summary>
    public static string persistentDataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "persistent");
    public static string dataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "data");
    /// <summary>
    /// This is always false, even when the program runs headless; Unity reports true under its
    /// -batchmode switch.
    /// </summary>
    public static bool isBatchMode => false;
}
