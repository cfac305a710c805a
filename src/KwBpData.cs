using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Broadside {
  /// <summary>One value of a part's saved data: a text, a whole number or a number, under its key's hash.</summary>
  public readonly struct KwBpValue {
    public KwBpValue(int hash, object value) {
      Hash = hash;
      Value = value;
    }

    public int Hash { get; }
    public object Value { get; }
  }

  public static class KwBpData {
    private static readonly string[] Known = { "kw_span", "kw_tier", "kw_rudder_lay", "kw_rudder_gear", "kw_rudder_water",
      "kw_name", "kw_shields" };

    /// <summary>Kept in the plans, but not written back onto a built part.</summary>
    private static readonly HashSet<int> DataOnly = new() { KwShieldRecord.Hash };

    /// <summary>Our own names for our keys, by their hashes.</summary>
    private static Dictionary<int, string> names;

    /// <summary>The game's own keys, which are never copied.</summary>
    private static HashSet<int> game;

    public static List<KwBpValue> Capture(ZDO zdo) {
      // Only floats, ints and strings are kept; other kinds of saved data are dropped.
      ZDOExtraData.GetData(zdo.m_uid, out var floats, out _, out _, out var ints, out _, out var strings, out _, out _);
      var values = new List<KwBpValue>();
      foreach (var e in strings) Keep(values, e.Key, e.Value);
      foreach (var e in ints) Keep(values, e.Key, e.Value);
      foreach (var e in floats) Keep(values, e.Key, e.Value);
      return values;
    }

    /// <summary>Written once, when the build materializes the part.</summary>
    public static void Apply(ZDO zdo, List<KwBpValue> values) {
      foreach (KwBpValue value in values) {
        // Shield records stay in the plans for pricing and display, but are not written back.
        if (DataOnly.Contains(value.Hash)) continue;
        if (value.Value is string text) zdo.Set(value.Hash, text);
        else if (value.Value is int number) zdo.Set(value.Hash, number);
        else if (value.Value is float amount) zdo.Set(value.Hash, amount);
      }
    }

    /// <summary>The saved text of one key.</summary>
    public static string Text(List<KwBpValue> values, int hash) {
      foreach (KwBpValue value in values)
        if (value.Hash == hash && value.Value is string text) return text;
      return null;
    }

    /// <summary>What a key's hash is called, ours where we have a name and the hash itself where we do not.</summary>
    public static string KeyName(int hash) =>
        Names().TryGetValue(hash, out string name) ? name : '#' + hash.ToString(CultureInfo.InvariantCulture);

    /// <summary>A key by its name or by its hash written as #number.</summary>
    public static int KeyHash(string key) =>
        key.StartsWith("#") && int.TryParse(key.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int raw)
            ? raw
            : key.GetStableHashCode();

    private static void Keep(List<KwBpValue> values, int hash, object value) {
      // The ship marker and every game key are skipped, so a rebuilt part only gets our own data.
      if (hash != KwBlueprintStation.ShipHash && !Game().Contains(hash)) values.Add(new KwBpValue(hash, value));
    }

    private static Dictionary<int, string> Names() {
      if (names != null) return names;
      names = new Dictionary<int, string>();
      foreach (string name in Known) names[name.GetStableHashCode()] = name;
      return names;
    }

    private static HashSet<int> Game() {
      if (game != null) return game;
      game = new HashSet<int>();
      // Every static int field of ZDOVars is read as a game key hash, so new game keys are skipped
      // without a list to keep up.
      foreach (FieldInfo field in typeof(ZDOVars).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
        if (field.FieldType == typeof(int) && field.GetValue(null) is int hash) game.Add(hash);
      }

      return game;
    }
  }
}
