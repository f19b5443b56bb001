using System;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Set of colour channels (flags). The numeric values are serialized and must stay stable.
  /// The channel differences are single members of their own. The aliases name the same sets.
  /// </summary>
  [Flags]
  public enum ColorsRGB
  {
    None = 0,
    Red = 1, Green = 2, Blue = 4,
    RedGreen = Red | Green, RedBlue = Red | Blue, GreenBlue = Green | Blue,
    RedGreenBlue = Red | Green | Blue,
    RedMinusGreen = 8, GreenMinusBlue = 16, BlueMinusRed = 32,
    /// <summary>the seventh display colour beside the six of red, green, blue and their pairs</summary>
    Violet = 64,
    /// <summary>an 8 bit grey level repeated in the three 8 bit channels of a 24 bit RGB colour</summary>
    Rgb24Gray = 128,

    R = Red, G = Green, B = Blue, RG = RedGreen, RB = RedBlue, BR = RedBlue, GB = GreenBlue,
    red = Red, green = Green, blue = Blue, redgreen = RedGreen, redblue = RedBlue, greenblue = GreenBlue,
    Yellow = RedGreen, Magenta = RedBlue, Cyan = GreenBlue,
    RGB = RedGreenBlue, All = RedGreenBlue, all = RedGreenBlue, AnyColor = RedGreenBlue, RedOrGreenOrBlue = RedGreenBlue,
    X = RedGreenBlue, Color7 = RedGreenBlue, YWHC = RedGreenBlue,
  }
}
