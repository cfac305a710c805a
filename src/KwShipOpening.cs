namespace Broadside;

/// <summary> One opening of a ship's plan: the piece it is in, its toggle
/// number (-1 without one), its lowest point, whether it floods, and the note
/// its hover gives. </summary>
public sealed class KwShipOpening
{
  /// <summary>
  /// Number is -1 for an opening without a toggle; such an opening cannot be shut.
  /// </summary>
  public KwShipOpening(int piece, KwOpening opening, int number, float lowest,
    bool floods, string note)
  {
    Piece = piece;
    Opening = opening;
    Number = number;
    Lowest = lowest;
    Floods = floods;
    Note = note;
  }

  public int Piece { get; }
  public KwOpening Opening { get; }
  public int Number { get; }
  public float Lowest { get; }
  public bool Floods { get; }
  public string Note { get; }
}
