namespace Broadside;

// Materials index by the value: hull 0, keel 1, deck 2.
public enum KwPart { Hull, Keel, Deck }
