/*
 * Loads a texture embedded in the assembly under "Broadside.assets." plus the file name, decodes
 * it, and sets trilinear filtering, anisotropy and the given wrap modes. By default it then calls
 * Settle. With readable set, the texture keeps its CPU copy so a caller can read its pixels, and
 * that caller must call Settle itself afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Broadside
{
    public static class KwTextures
    {
        private const int Small = 256;
        /// <summary>
        /// Found by reflection; when the lookup fails this stays null and every Load returns null.
        /// </summary>
        private static readonly MethodInfo Decoder = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        public static Texture2D Load(string file, bool linear, TextureWrapMode wrapU, TextureWrapMode wrapV, bool readable = false)
        {
            using Stream stream = typeof(KwTextures).Assembly.GetManifestResourceStream("Broadside.assets." + file);
            if (stream == null) return null;
            var data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            // The 2x2 size is only a placeholder: a successful decode resizes the texture to the
            // image.
            var texture = new Texture2D(2, 2, TextureFormat.ARGB32, true, linear) { name = Path.GetFileNameWithoutExtension(file) };
            if (Decoder == null || !(bool)Decoder.Invoke(null, new object[] { texture, data, false }))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 8;
            texture.wrapModeU = wrapU;
            texture.wrapModeV = wrapV;
            if (!readable) Settle(texture);
            return texture;
        }

        /// <summary>Compresses a texture larger than <see cref="Small"/> and releases its readable copy.</summary>
        public static void Settle(Texture2D texture)
        {
            // A texture of at most 256 on its longer side stays uncompressed and readable, so a
            // 256x512 image is compressed but a 256x256 one is not.
            if (Mathf.Max(texture.width, texture.height) <= Small)
                return;
            texture.Compress(false);
            texture.Apply(false, true);
        }
    }
}
