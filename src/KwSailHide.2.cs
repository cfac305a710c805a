/*
 * Finds the hide material on the game's raft prefab and copies the middle of its texture, and of
 * its normal map when there is one, into 256-pixel point-filtered textures that are then put on a
 * sail's material. Raft is called first to find the source material, which Dress passes to Copied.
 * The copies are kept in static fields and made only once, so every dressed material shares them.
 * A failed read leaves them unset, so the next Dress tries again.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Broadside
{
    /// <summary>
    /// The hide of the raft, for the raw hide sail: the raft's own hide texture is copied and put on the sail's
    /// material.
    /// </summary>
    public static class KwSailHide
    {
        public const string Game = "game:" + Hide;

        public const int Size = 256;

        private const string Hide = "sail_hide";
        private const string Ship = "Raft";

        private static Texture2D albedo;
        private static Texture2D relief;

        public static Material Raft(ZNetScene scene)
        {
            GameObject raft = scene.GetPrefab(Ship);
            // Renderers on inactive children are searched too. A missing prefab gives an empty
            // loop and so a null result, and the first material whose texture name begins with the
            // hide name wins.
            foreach (Renderer renderer in raft != null ? raft.GetComponentsInChildren<Renderer>(true) : new Renderer[0])
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material != null && material.mainTexture != null &&
                        material.mainTexture.name.StartsWith(Hide))
                    {
                        return material;
                    }
                }
            }
            return null;
        }

        public static bool Dress(Material made, Material raft)
        {
            if (!Copied(raft))
            {
                return false;
            }
            // The white colour keeps the copied hide from being tinted by the material's own
            // colour.
            made.mainTexture = albedo;
            made.color = Color.white;
            if (relief != null && made.HasProperty("_BumpMap"))
            {
                made.SetTexture("_BumpMap", relief);
                // Bump scale and glossiness come from the raft's material when it has them;
                // otherwise they are 1 and 0.1.
                made.SetFloat("_BumpScale", Number(raft, "_BumpScale", 1f));
            }
            if (made.HasProperty("_Glossiness"))
            {
                made.SetFloat("_Glossiness", Number(raft, "_Glossiness", 0.1f));
            }
            return true;
        }

        private static bool Copied(Material raft)
        {
            // Once an albedo copy exists, both copies are reused, and relief stays null when the
            // raft had no normal map.
            if (albedo != null)
            {
                return true;
            }
            try
            {
                albedo = Copy(raft.mainTexture, false);
                relief = albedo != null && raft.HasProperty("_BumpMap") ? Copy(raft.GetTexture("_BumpMap"), true) : null;
            }
            catch (Exception exception)
            {
                Log.Warn("Broadside: the raft's hide could not be read (" + exception.Message +
                    "); the raw hide sail is tinted linen.");
                // An exception in either copy clears albedo, so Dress reports failure and a later
                // call retries both copies.
                albedo = null;
            }
            return albedo != null;
        }

        /// <summary>
        /// A texture of its own holding the middle of the hide, point filtered; a normal map is read linear.
        /// </summary>
        private static Texture2D Copy(Texture source, bool normal)
        {
            if (source == null)
            {
                return null;
            }
            Color32[] all = normal ? BundlePrefabs.TexturePixels.ReadLinear(source, out int width, out int height)
                                   : BundlePrefabs.TexturePixels.Read(source, out width, out height);
            if (all == null)
            {
                return null;
            }
            // The last argument makes a normal map linear. Mipmaps are allocated, and Apply below
            // recomputes them and leaves the texture readable.
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true, normal)
            {
                name = "broadside_sail_rawhide" + (normal ? "_n" : "")
            };
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(Middle(all, width, height, opaque: !normal));
            texture.Apply(true, false);
            return texture;
        }

        /// <summary>
        /// The middle of the hide in the game's own atlas, scaled up to the tile and sampled bilinearly.
        /// </summary>
        public static Color32[] Middle(Color32[] pixels, int width, int height, bool opaque)
        {
            Color32[] image = new Color32[Size * Size];
            // Worked example for a 1024-pixel-square source: the window becomes the pixel
            // rectangle from (128, 296) to (904, 944), which is 776 wide and 648 high.
            int left = Mathf.RoundToInt(Window.xMin * width);
            int bottom = Mathf.RoundToInt(Window.yMin * height);
            RectInt inside = new RectInt(left, bottom, Mathf.RoundToInt(Window.xMax * width) - left,
                Mathf.RoundToInt(Window.yMax * height) - bottom);
            for (int row = 0; row < Size; row++)
            {
                for (int column = 0; column < Size; column++)
                {
                    // Each output pixel's centre is mapped into the window and shifted by half a
                    // pixel onto source pixel centres. In the example, column 0 lands at x ≈
                    // 129.02.
                    float x = inside.xMin + (column + 0.5f) / Size * inside.width - 0.5f;
                    float y = inside.yMin + (row + 0.5f) / Size * inside.height - 0.5f;
                    Color32 pixel = Between(pixels, width, inside, x, y);
                    // Rows are written bottom up, the order SetPixels32 expects. The albedo is
                    // made fully opaque, while a normal map keeps its alpha.
                    image[row * Size + column] = opaque ? new Color32(pixel.r, pixel.g, pixel.b, 255) : pixel;
                }
            }
            return image;
        }

        private static Color32 Between(Color32[] pixels, int width, RectInt inside, float x, float y)
        {
            // Clamping keeps every sample inside the window, so nothing beyond the hide's frame
            // bleeds in at the edges. The right and top neighbours are likewise held to the last
            // column and row.
            x = Mathf.Clamp(x, inside.xMin, inside.xMax - 1);
            y = Mathf.Clamp(y, inside.yMin, inside.yMax - 1);
            int left = (int)x;
            int bottom = (int)y;
            int right = Mathf.Min(left + 1, inside.xMax - 1);
            int top = Mathf.Min(bottom + 1, inside.yMax - 1);
            float fx = x - left;
            float fy = y - bottom;
            Color low = Color.Lerp(pixels[bottom * width + left], pixels[bottom * width + right], fx);
            Color high = Color.Lerp(pixels[top * width + left], pixels[top * width + right], fx);
            // The Color32 texels are blended as floats and converted back to Color32 on return.
            return Color.Lerp(low, high, fy);
        }

        private static float Number(Material material, string name, float otherwise)
        {
            return material.HasProperty(name) ? material.GetFloat(name) : otherwise;
        }

        /// <summary>The hide inside its frame, as a fraction of the tile.</summary>
        public static readonly Rect Window = Rect.MinMaxRect(0.125f, 296f / 1024f, 904f / 1024f, 944f / 1024f);
    }
}
