namespace Broadside;

// The numbers of KwSailSpec.Shape.
public enum KwSailShape { RightTriangle = 1, GaffTriangle = 2 }
