namespace BasicsWinCtrl
{
  /// <summary>
  /// Colour channel of a multi-channel image. R, G, B and A index the stored channels; the other
  /// values are derived channels (intensity, luminance, inverted channels, ...) computed from them
  /// by <see cref="ColorChannelExtensions.ToColorFFilter"/>. The aliases name the same values.
  /// </summary>
  public enum ColorChannel
  {
    none = -1,
    R = 0, G = 1, B = 2, A = 3,
    /// <summary>intensity, mean of R, G and B</summary>
    I = 4,
    /// <summary>luminance (ITU-R BT.601 weights)</summary>
    Y = 5,
    /// <summary>maximum of R, G and B</summary>
    Value = 6,
    /// <summary>inverted channels, 1 - channel</summary>
    InR = 7, InG = 8, InB = 9, InI = 10,
    /// <summary>all colour channels together</summary>
    RGB = 11,
    /// <summary>channels combined by the mean, as I</summary>
    Combined = 12,
    /// <summary>the calculation method A: mean of R and G, the dose sensitive channels</summary>
    CalculationMethodA = 13,

    Red = R, Green = G, Blue = B, Alpha = A,
    red = R, green = G, blue = B,
    ColorChannel_R = R, ColorChannel_G = G, ColorChannel_B = B,
    Color = B, Overall = B,
  }
}
