namespace Broadside;

// Saved as its number.
public enum KwTrawlStep { Stowed, Casting, Out, Hauling, Landing }
