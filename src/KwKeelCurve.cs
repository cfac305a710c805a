namespace Broadside;

// Saved by letter in the order of KwKeelEdit.Letters.
public enum KwKeelCurve { Quick, Oval, Flat, Quarter }
