using UnityEngine;

namespace BundlePrefabs;

/// <summary>A texture's pixels at its own size, read through a drawn copy so any texture can be read.</summary>
public static class TexturePixels
{
    public static Color32[] Read(Texture texture, out int width, out int height) => Read(texture, RenderTextureReadWrite.sRGB, out width, out height);

    /// <summary>For data such as normal maps, read without colour conversion.</summary>
    public static Color32[] ReadLinear(Texture texture, out int width, out int height) => Read(texture, RenderTextureReadWrite.Linear, out width, out height);

    static Color32[] Read(Texture texture, RenderTextureReadWrite space, out int width, out int height)
    {
        width = texture.width;
        height = texture.height;
        var scratch = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, space);
        var was = RenderTexture.active;
        Graphics.Blit(texture, scratch);
        RenderTexture.active = scratch;
        var readable = new Texture2D(width, height, TextureFormat.RGBA32, false, space == RenderTextureReadWrite.Linear);
        readable.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
        RenderTexture.active = was;
        RenderTexture.ReleaseTemporary(scratch);
        var pixels = readable.GetPixels32();
        Object.Destroy(readable);
        return pixels;
    }
}
