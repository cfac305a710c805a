using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Broadside
{
  /// <summary>Plays one of the engine's own SFX prefabs locally, once, then lets it go.</summary>
  /// <remarks>The spawn happens inside an inactive holder with
  /// `ZNetView.m_forceDisableInit` set, so that the copy stays local and never becomes a
  /// networked object.</remarks>
  public static class KwRigSound
  {
    public const string Snap = "sfx_fishingrod_linebreak";
    public const string Crack = "sfx_wood_break";
    public const string Land = "sfx_ship_destroyed";
    public const string Creak = "sfx_darkwood_door_open";
    public const string Splinter = "sfx_branch_break";

    /// <summary>Sounds that are not registered prefabs of their own but sit in a piece's
    /// open effects, each with the piece to look them up on.</summary>
    static readonly System.ValueTuple<string, string>[] InDoors = new[]
    {
      (Creak, "darkwood_gate"),
    };

    static readonly Dictionary<string, GameObject> found = new Dictionary<string, GameObject>();

    /// <summary>One sound, at a point in the world, at its authored level.</summary>
    public static void Play(string name, Vector3 at)
    {
      Play(name, at, 1f, 1f);
    }

    /// <summary>One sound, its volume and pitch scaled for this call only.</summary>
    public static void Play(string name, Vector3 at, float volume, float pitch)
    {
      GameObject prefab = Find(name);

      if (prefab == null)
        return;

      GameObject holder = new GameObject("KwRigSoundHold");
      // Inactive parent, so the copy's Awake does not run until it is reparented, after the volume
      // and pitch are scaled.
      holder.SetActive(false);

      // The previous value is restored in finally, so an exception cannot leave network init
      // disabled for other spawns.
      bool was = ZNetView.m_forceDisableInit;
      ZNetView.m_forceDisableInit = true;

      try
      {
        GameObject sound = Object.Instantiate(prefab, at, Quaternion.identity, holder.transform);
        Scale(sound.GetComponent<ZSFX>(), volume, pitch);
        // Detaching into the scene activates it; the holder is then destroyed empty.
        sound.transform.SetParent(null, true);
      }
      finally
      {
        ZNetView.m_forceDisableInit = was;
        Object.Destroy(holder);
      }
    }

    static void Scale(ZSFX sound, float volume, float pitch)
    {
      if (sound == null)
        return;

      // Scales this copy's own range; the cached prefab is not touched.
      sound.m_minVol *= volume;
      sound.m_maxVol *= volume;

      sound.m_minPitch *= pitch;
      sound.m_maxPitch *= pitch;
    }

    static GameObject Find(string name)
    {
      // Checks value against null too, so a destroyed prefab after a scene change is looked up
      // again.
      if (found.TryGetValue(name, out GameObject value) && value != null)
        return value;

      GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;

      foreach ((string sound, string piece) in KwRigSound.InDoors)
        if (prefab == null && name == sound)
          prefab = InDoor(piece, name);

      // Only found prefabs are cached, so a failed lookup retries next time.
      if (prefab != null)
        found[name] = prefab;

      return prefab;
    }

    /// <summary>Does one of a placed piece's open effects name the sound?</summary>
    static GameObject InDoor(string piece, string name)
    {
      GameObject located = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(piece) : null;
      Door door = located != null ? located.GetComponent<Door>() : null;

      if (door == null || door.m_openEffects == null)
        return null;

      foreach (EffectList.EffectData effect in door.m_openEffects.m_effectPrefabs)
        if (effect.m_prefab != null && effect.m_prefab.name == name)
          return effect.m_prefab;

      return null;
    }
  }
}
