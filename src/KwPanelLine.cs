namespace Broadside {

  /// A read-only line on the ship panel, with its own life. Column producers
  /// feed lines; HUD references such as the built-in health stay inside their renderer.
  public sealed class KwPanelLine {

    /// Seconds a value stays after the last write, so a column that pauses
    /// keeps a steady readout instead of flickering to a dash.
    public const float Linger = 2f;

    public string Id { get; }
    /// Dock order, the order rows were registered.
    internal int Index { get; }
    internal string Label { get; private set; } = "";
    internal string Value { get; private set; } = "";
    internal string Topic { get; private set; } = "";
    internal string Tip { get; private set; } = "";
    /// 0..1 for the progress bar, below zero for none.
    internal float Bar { get; private set; } = -1f;
    /// <summary>
    /// Starts in the past, so a new row stays hidden until its first Set or Keep.
    /// </summary>
    float until = float.MinValue;

    internal KwPanelLine(string id, int index) { Id = id; Index = index; }

    /// True while a value is fresh enough to draw.
    public bool Shown => UnityEngine.Time.time < until;

    /// Label, value, and the small hover help from one produced tick.
    public void Set(string label, string value, string topic = null, string tip = null) {
      // Null becomes an empty string, so renderers never see null text.
      Label = label ?? "";
      Value = value ?? "";
      Topic = topic ?? "";
      Tip = tip ?? "";
      // Every Set also restarts the linger, whether or not the text changed.
      Keep();
    }

    /// Lengthen the linger without changing the text, for a value or bar that
    /// has not moved while still being true.
    public void Keep() => until = UnityEngine.Time.time + Linger;

    /// The 0..1 progress the bar renders, below zero for none.
    public void SetBar(float progress) => Bar = progress;

    /// Stop showing now, for a row that knows on the spot that it does not apply.
    public void Hide() => until = float.MinValue;
  }
}
