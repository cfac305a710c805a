using UnityEngine;

namespace Broadside
{
  // The hammock's cloth: the planks material with a generated hide texture.
  public static class KwHammockCloth
  {
    private static readonly Color Hide = new Color(0.74f, 0.62f, 0.47f);
    /// <summary>
    /// Stays null while Planks is missing, so it is tried again on the next use.
    /// </summary>
    private static Material made;
    private const int Long = 128, Wide = 64;

    // One material for all of them, made on first use.
    public static Material Material => made != null ? made : made = Make();

    private static Material Make()
    {
      if (KwPrefabs.Planks == null) return null;

      Material material = BundlePrefabs.GameMaterials.Plain(new Material(KwPrefabs.Planks) { name = "BS_hammock_cloth" }, 0.05f);
      // Without this, the planks' normal map would show through the hide.
      if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
      material.color = Color.white;

      // The texture carries the colour, so the tint is left white.
      if (!KwIcons.CanRender) return material;
      material.mainTexture = Paint();
      material.mainTextureScale = Vector2.one;
      material.mainTextureOffset = Vector2.zero;
      return material;
    }

    /* Drawn rather than loaded, so there is no file to ship or fail to open.
     *
     * A hide colour shaded with noise and a little grain, darkened at the edges and along stitched seams. */
    private static Texture2D Paint()
    {
      Texture2D made = new Texture2D(Long, Wide, TextureFormat.RGBA32, true) { name = "BS_hammock_hide", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
      Color32[] pixels = new Color32[Long * Wide];
      // A fixed seed paints the same hide every time.
      System.Random random = new System.Random(11);

      for (int y = 0; y < Wide; y++)
        for (int x = 0; x < Long; x++) {
          Color cloth = Hide * Shade(x, y, random);
          pixels[y * Long + x] = new Color(cloth.r, cloth.g, cloth.b, 1f);
        }

      made.SetPixels32(pixels);
      // Builds the mipmaps and drops the CPU copy, so the pixels cannot be read or changed
      // afterwards.
      made.Apply(true, true);
      return made;
    }

    // Broad and fine noise around one, plus grain, times the seams.
    private static float Shade(int x, int y, System.Random random) {
      // Broad noise spans plus or minus 0.06 and fine noise plus or minus 0.03. With the grain of
      // plus or minus 0.025, the shade runs from 0.885 to 1.115 before the seams.
      float swell = 0.12f * (Mathf.PerlinNoise(x * 0.05f + 3.1f, y * 0.08f + 7.3f) - 0.5f) + 0.06f * (Mathf.PerlinNoise(x * 0.21f + 1.7f, y * 0.27f + 0.4f) - 0.5f);
      float thread = (float)(random.NextDouble() - 0.5) * 0.05f;
      return (1f + swell + thread) * Seams(x, y);
    }

    private static float Seams(int x, int y) {
      // body measures from column 64, the middle of the 128 columns.
      int ends = Mathf.Min(y, Wide - 1 - y), sides = Mathf.Min(x, Long - 1 - x), body = Mathf.Abs(x - Wide);
      // A three-pixel border all round is darkened.
      if (ends < 3 || sides < 3) return 0.80f;
      // Dashed stitches, two pixels on and two off: five rows in from each end, and two columns
      // either side of the middle.
      if ((ends == 5 && x % 4 < 2) || (body == 2 && y % 4 < 2)) return 0.72f;
      // The middle column itself is a solid seam.
      return body < 1 ? 0.76f : 1f;
    }
  }
}
