using System;
using System.Reflection;
using UnityEngine;

namespace Broadside
{
    // Decoding a picture, and reading a texture's pixels back.
    //
    // The engine's own loader is reached for by name rather than by reference, so that the
    // assembly does not bind a module the game may not ship.
    public static class KwSailPixels
    {
        /// <summary>
        /// This is null when the module or the method is not found; Decode then always gives null.
        /// </summary>
        static readonly MethodInfo Decoder = Type
            .GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?
            .GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        public static Texture2D Decode(byte[] bytes, string name, bool linear = false)
        {
            // The 2×2 size is replaced by the picture's own size once LoadImage succeeds.
            var image = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name };
            // The final false leaves the texture readable, so its pixels can still be read
            // afterwards.
            if (Decoder != null && (bool)Decoder.Invoke(null, new object[] { image, bytes, false })) return image;

            // A failed decode destroys its texture, so the caller gets either a usable image or
            // null.
            UnityEngine.Object.Destroy(image);
            return null;
        }

        // A readable texture of the asked size is read in place; anything else is drawn into a
        // temporary target and read back from there.
        public static Color32[] Read(Texture texture, int width, int height)
        {
            // Only a readable texture of exactly the asked size skips the blit; any other size is
            // scaled by drawing it.
            if (texture is Texture2D texel && texel.isReadable && texel.width == width && texel.height == height)
                return texel.GetPixels32();

            var scratch = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var was = RenderTexture.active;
            Graphics.Blit(texture, scratch);
            RenderTexture.active = scratch;
            var readable = new Texture2D(width, height, TextureFormat.RGBA32, false, false);
            readable.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            // The previous active target is put back before the release, so whatever was drawing
            // before is not left pointing at a freed texture.
            RenderTexture.active = was;
            RenderTexture.ReleaseTemporary(scratch);

            var pixels = readable.GetPixels32();
            UnityEngine.Object.Destroy(readable);
            return pixels;
        }

        // whether there is a graphics device to draw with at all
        public static bool Drawn =>
            SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
    }
}
