using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

/// <summary>
/// Gives every <c>Piece</c> prefab its own icon.
/// <para>
/// A prefab takes the painted icon shipped for it when there is one.  Otherwise it takes the
/// icon kept in <see cref="KwIconCache"/>, or one drawn by <see cref="KwIconRig"/> and kept
/// there.
/// </para>
/// </summary>
public static class KwIcons
{
    /// <summary>
    /// Whether Unity runs with a graphics device that can render at all.
    /// </summary>
    public static bool CanRender => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

    /// <summary>
    /// Gives the icons of a batch of prefabs, drawn behind one camera.  Returns how many
    /// were given.
    /// </summary>
    public static int RenderAll(IEnumerable<GameObject> prefabs) => RenderAll(prefabs, null);

    /// <summary><see cref="RenderAll(IEnumerable{GameObject})"/>, with the source the cache is keyed by.</summary>
    public static int RenderAll(IEnumerable<GameObject> prefabs, string? source)
    {
        // Without a device nothing is given, and the prefabs keep their existing icons.
        if (!CanRender)
            return 0;

        int rendered = 0;
        // Made lazily on the first draw, so that a batch served entirely from painted or cached
        // icons never builds a camera or textures.
        KwIconRig? rig = null;
        try
        {
            foreach (GameObject prefab in prefabs)
                rendered += Apply(ref rig, prefab, source) ? 1 : 0;
        }
        finally
        {
            // Disposed even when enumerating or applying fails.
            rig?.Dispose();
        }

        return rendered;
    }

    /// <summary>
    /// Gives <paramref name="prefab"/> its icon.  The painted one comes first, then the cached
    /// or newly drawn one.  A prefab without a <c>Piece</c> or a model mesh gets none.
    /// Returns whether an icon was given.
    /// </summary>
    private static bool Apply(ref KwIconRig? rig, GameObject prefab, string? source)
    {
        Piece? piece = prefab.GetComponent<Piece>();
        // A piece needs a "model" child with some mesh, otherwise it is left alone.
        Transform? model = prefab.transform.Find("model");
        MeshFilter? mesh = model != null ? model.GetComponentInChildren<MeshFilter>(true) : null;
        if (piece == null || mesh == null || mesh.sharedMesh == null)
            return false;

        Sprite? icon = KwPaintedIcons.For(prefab.name);
        if (icon == null)
            icon = Icon(ref rig, prefab.transform, prefab.name, source);
        // When there is no icon, the prefab's existing icon stays.
        if (icon != null)
            piece.m_icon = icon;
        return icon != null;
    }

    /// <summary>
    /// The icon of <paramref name="prefab"/> filed under <paramref name="name"/>.  It is taken
    /// from the cache when there, otherwise drawn and kept in it.  It is <c>null</c> when
    /// nothing could be drawn.
    /// </summary>
    public static Sprite? Icon(ref KwIconRig? rig, Transform prefab, string name, string? source = null)
    {
        Sprite? cached = KwIconCache.Find(name, source);
        if (cached != null)
            return cached;

        try
        {
            // Made inside the try, so a failure to build the rig is logged like a render failure.
            // The ref lets RenderAll share one rig and dispose of it.
            rig ??= new KwIconRig();
            Sprite? icon = rig.Shoot(prefab, name, out Color32[] pixels);
            if (icon == null)
                Log.Warn($"Broadside: nothing of {name} draws; it keeps its icon.");
            else if (pixels != null)
                KwIconCache.Keep(name, source, pixels, KwIconRig.Size);
            return icon;
        }
        catch (Exception error)
        {
            Log.Warn($"Broadside: the icon of {name} could not be rendered ({error.Message}); it keeps its icon.");
            return null;
        }
    }
}
