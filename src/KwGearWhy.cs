namespace Broadside;

// Saved as its number; None is never saved.
public enum KwGearWhy { None, Far, Deck, Hull, Stern, Low, Route, Climb, Ceiling }
