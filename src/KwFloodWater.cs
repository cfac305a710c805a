using UnityEngine;

namespace Broadside
{
  /// <summary>The materials flood water is drawn with: a copy of the sea's own material for the top
  /// of the water, and a plain dark water colour for its underside, made from the game's wood floor
  /// material, or a flat tint when that is missing.</summary>
  public static class KwFloodWater
  {
    /// <summary>The render queue the copied sea material is drawn in.</summary>
    public const int Queue = 2898;
    private const float Gloss = 0.9f;
    private static readonly Color Colour = new Color(0.06f, 0.17f, 0.18f, 1f);
    private static Material under, sea; // the plain water, and the copy of the sea's material

    /// <summary>A copy of the first sea surface's material, in its own queue, with its depth cleared
    /// and global wind turned off. Null until a sea surface is around to copy.</summary>
    public static Material Sea()
    {
      if (sea != null) return sea;
      var copied = Source();
      if (copied == null) return null;
      // A copy, so the changes below do not touch the sea's own material.
      sea = new Material(copied) { name = "kw_flood_sea", renderQueue = Queue };
      // Clearing the depth array stops the copy shading by the open sea's depth.
      sea.SetFloatArray("_depth", new float[4]);
      sea.SetFloat("_UseGlobalWind", 0);
      return sea;
    }

    private static readonly int WaterTime = Shader.PropertyToID("_WaterTime");
    private static int ticked = -1;

    public static void Tick()
    {
      // Setting the time at most once per frame, however many overlays call in.
      if (sea == null || ticked == Time.frameCount) return;
      ticked = Time.frameCount;
      // The copy's time is fed from the sea's own clock so its waves stay in step with the open
      // sea.
      sea.SetFloat(WaterTime, WaterVolume.s_waterTime);
    }

    public static Material Under()
    {
      if (under != null) return under;
      // The game's wood floor material, stripped to a plain water colour.
      var plank = BundlePrefabs.GameMaterials.Borrow(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("wood_floor") : null);
      // Fallback only, when the game's material is missing.
      under = plank != null ? Still(BundlePrefabs.GameMaterials.Plain(plank, Gloss)) : new Material(Shader.Find("Sprites/Default")) { color = Colour };
      under.name = "kw_flood_water";
      // Cull mode 2 draws front faces only, which is why Side adds a flipped copy for the
      // underside.
      if (under.HasProperty("_Cull")) under.SetFloat("_Cull", 2);
      return under;
    }

    private static Material Source()
    {
      foreach (var water in WaterVolume.Instances)
        if (water != null && water.m_waterSurface != null && water.m_waterSurface.sharedMaterial != null) return water.m_waterSurface.sharedMaterial;
      return null;
    }

    private static Material Still(Material material)
    {
      material.mainTexture = Texture2D.whiteTexture;
      material.color = Colour;
      // Normal map, snow and triplanar mapping are turned off, both as properties and as keywords.
      if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
      foreach (var flag in new[] { "_AddSnow", "_TriplanarMap" }) if (material.HasProperty(flag)) material.SetFloat(flag, 0);
      foreach (var keyword in new[] { "_NORMALMAP", "_ADDSNOW_ON", "_TRIPLANARMAP_ON", "_PARALLAXMAP" }) material.DisableKeyword(keyword);
      return material;
    }
  }
}
