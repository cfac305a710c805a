using System.Collections.Generic;

namespace Broadside {

  /// Named rows beside Valheim's boat values while a ship is at the helm.
  /// Other mods add rows:
  ///   KwPanelLine wind = KwShipPanel.Row("windvane");
  public static class KwShipPanel {

    static readonly List<KwPanelLine> lines = new List<KwPanelLine>();
    static readonly Dictionary<string, KwPanelLine> byId = new Dictionary<string, KwPanelLine>();

    /// The row for that id, made on first asking. Callers cache the handle;
    /// each tick is then three assignments and one number stored.
    public static KwPanelLine Row(string id) {
      KwPanelLine line;
      // A repeated id returns the same handle, so two callers share one row.
      if (byId.TryGetValue(id, out line)) return line;
      // Index is the count before adding, so rows number 0, 1, 2 in order of first asking.
      line = new KwPanelLine(id, lines.Count);
      lines.Add(line);
      byId.Add(id, line);
      return line;
    }

    /// All rows in dock order, for renderers.
    internal static List<KwPanelLine> Lines => lines;
  }
}
