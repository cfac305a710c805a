using System;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The camera that draws an item for its icon, and the tools that turn its two drawings
/// into a sprite.
/// <para>
/// The camera is orthographic and draws only a free layer.  The subject is copied onto that
/// layer, far below the world, with its own materials.
/// </para>
/// </summary>
public sealed class KwIconRig : IDisposable
{
    /// <summary>
    /// Far from the world, so that nothing there falls in the shot. The camera also culls to the
    /// rig's layer.
    /// </summary>
    private static readonly Vector3 Stage = new(0, -10000, 0);
    public const int Size = 128;
    private const int Supersample = 2;
    /// <summary>
    /// Leaves about 6% of the edge clear on each side of the subject.
    /// </summary>
    private const float Margin = 1.12f;

    /// <summary>How far round, in degrees, the eye is turned about the vertical.</summary>
    private const float Turn = 40f;

    /// <summary>How far up, in degrees, the eye is raised.</summary>
    private const float Above = 30f;
    private readonly GameObject root = new("KwIconRig");
    private readonly int layer = FreeLayer();
    private readonly Camera camera;
    private readonly KwIconLight light;
    private readonly RenderTexture drawn, plain;
    private readonly Texture2D read;

    public KwIconRig()
    {
        const int Edge = Size * Supersample;
        RenderTextureDescriptor settings = new(Edge, Edge, RenderTextureFormat.ARGB32, 24)
        {
            sRGB = true,
            msaaSamples = 8,
        };
        // Falls back to the highest MSAA the device supports for these settings, and to 1 when it
        // supports none.
        settings.msaaSamples = Mathf.Max(1, SystemInfo.GetRenderTextureSupportedMSAASampleCount(settings));
        drawn = new RenderTexture(settings);
        // A resolved, non-MSAA copy, because an MSAA target cannot be read back directly.
        plain = new RenderTexture(Edge, Edge, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        read = new Texture2D(Edge, Edge, TextureFormat.RGBA32, false);
        camera = Lens();
        light = new KwIconLight(root.transform, layer);
    }

    private static int FreeLayer()
    {
        // Takes the highest unnamed user layer. Layers 0 to 7 are Unity's built-in ones. When
        // every layer is named, it falls back to 31 anyway.
        for (int layer = 31; layer >= 8; layer--)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
                return layer;
        return 31;
    }

    private Camera Lens()
    {
        Camera lens = root.AddComponent<Camera>();
        lens.enabled = false;
        lens.orthographic = true;
        lens.clearFlags = CameraClearFlags.SolidColor;
        lens.cullingMask = 1 << layer;
        lens.renderingPath = RenderingPath.Forward;
        lens.allowHDR = false;
        lens.allowMSAA = true;
        lens.useOcclusionCulling = false;
        lens.depthTextureMode = DepthTextureMode.None;
        lens.targetTexture = drawn;
        return lens;
    }

    /// <summary>
    /// The icon of everything <paramref name="piece"/> draws.  It is drawn on black and on
    /// white and built by <see cref="KwIconPicture.Sprite"/>, with the icon's
    /// <paramref name="pixels"/>.  It is <c>null</c> when the piece draws nothing.
    /// </summary>
    /// <remarks>
    /// What is drawn is <see cref="KwIconSubject"/>'s copy of the piece; the piece itself is
    /// never moved.
    /// </remarks>
    public Sprite? Shoot(Transform piece, string name, out Color32[] pixels)
    {
        // Null only when no sprite is returned.
        pixels = null!;
        using KwIconSubject mirror = KwIconSubject.Make(piece, Stage, layer);
        if (mirror == null)
            return null;

        Aim(mirror);

        // The same shot is taken on black and on white. The transparency comes from the difference
        // between the two.
        Color32[] black = Grab(Color.black);
        Color32[] white = Grab(Color.white);

        return KwIconPicture.Sprite(black, white, Size * Supersample, Supersample, name, out pixels);
    }

    private void Aim(KwIconSubject subject)
    {
        Bounds box = subject.Box;
        Vector3 view = View(box.size);

        Quaternion look = Quaternion.LookRotation(-view, Vector3.up);
        Rect seen = subject.Seen(look);

        // Puts the eye beyond the subject's bounding sphere. The far plane at twice that depth,
        // plus 1, takes in the whole of it.
        float depth = box.extents.magnitude + 1f;
        // Seen is centred on the box centre, so its offset moves the eye until the subject's
        // silhouette is centred in the frame.
        Vector3 eye = Stage + box.center + look * new Vector3(seen.center.x, seen.center.y, 0);
        camera.transform.SetPositionAndRotation(eye + view * depth, look);

        // Orthographic size is half the height. The larger of the two edges is used because the
        // frame is square. For example, a 4 × 2 silhouette gives 2 × 1.12 = 2.24.
        camera.orthographicSize = Mathf.Max(seen.width, seen.height, 0.02f) / 2 * Margin;
        camera.nearClipPlane = 0.01f;
        camera.farClipPlane = depth * 2 + 1f;

        light.Face(look);
    }

    /// <summary>
    /// The unit direction the eye is taken from.
    /// </summary>
    /// <remarks>
    /// It is raised by <see cref="Above"/>.  It is turned from x by <see cref="Turn"/> when the
    /// subject is at least as deep as it is wide, and by 50 degrees otherwise.
    /// </remarks>
    public static Vector3 View(Vector3 size)
    {
        // Wide, shallow subjects are seen more from the side. For example, 50° gives a direction
        // of about (0.56, 0.5, 0.66).
        float turn = (size.z >= size.x ? Turn : 50f) * Mathf.Deg2Rad;
        float above = Above * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(turn) * Mathf.Cos(above), Mathf.Sin(above), Mathf.Sin(turn) * Mathf.Cos(above));
    }

    private Color32[] Grab(Color background)
    {
        // The active render texture is put back after reading, so the caller's state is left as it
        // was.
        RenderTexture was = RenderTexture.active;
        camera.backgroundColor = background;
        light.During(camera.Render);

        Graphics.Blit(drawn, plain);
        RenderTexture.active = plain;
        read.ReadPixels(new Rect(0, 0, plain.width, plain.height), 0, 0);
        read.Apply(false);
        RenderTexture.active = was;
        // Bottom row first, which is the order KwIconPicture expects.
        return read.GetPixels32();
    }

    public void Dispose()
    {
        // Detached before the texture is destroyed, so the camera is never left targeting a
        // destroyed texture.
        camera.targetTexture = null;
        UnityEngine.Object.DestroyImmediate(drawn);
        UnityEngine.Object.DestroyImmediate(plain);
        UnityEngine.Object.DestroyImmediate(read);
        UnityEngine.Object.DestroyImmediate(root);
    }
}
