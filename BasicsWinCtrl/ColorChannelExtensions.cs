/*
 * Maps colour channels to display names, icons, channel sets and per-pixel filter functions.
 * ToColorFFilter holds the pixel arithmetic: it turns a channel into a function from a
 * [0,1]-scaled ColorF to one double. ToColor64Filter reuses that function by first converting the
 * 16 bit colour to ColorF. The array form of ToColorsRGB ORs together only the plain R, G and B
 * entries, so derived channels drop out of the set.
 */
using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Names, icons and pixel filters of the colour channels.
  /// </summary>
  public static class ColorChannelExtensions
  {
    /// <summary>
    /// The switch matches values, so an alias such as Red or ColorChannel_R gets the same name as
    /// R. The value none and any number outside the enum fall through to "None".
    /// </summary>
    public static string DisplayNameOf(ColorChannel ColorChannel)
    {
      switch (ColorChannel)
      {
        case ColorChannel.R:                  return "Red";
        case ColorChannel.G:                  return "Green";
        case ColorChannel.B:                  return "Blue";
        case ColorChannel.A:                  return "Alpha";
        case ColorChannel.I:                  return "Intensity";
        case ColorChannel.Y:                  return "Luminance";
        case ColorChannel.Value:              return "Value";
        case ColorChannel.InR:                return "Inverted red";
        case ColorChannel.InG:                return "Inverted green";
        case ColorChannel.InB:                return "Inverted blue";
        case ColorChannel.InI:                return "Inverted intensity";
        case ColorChannel.RGB:                return "RGB";
        case ColorChannel.Combined:           return "Combined";
        case ColorChannel.CalculationMethodA: return "Red-green mean";
        default:                              return "None";
      }
    }

    /// <summary>
    /// The resource key is "ColorChannel" followed by the enum's text, e.g. "ColorChannelI" for I.
    /// </summary>
    public static Icon ToIcon(this ColorChannel ColorChannel)
    { return Resources.Icons.Get("ColorChannel" + ColorChannel.ToString()); }

    /// <summary>True for the stored colour channels R, G and B.</summary>
    public static bool IsRGB(this ColorChannel ColorChannel)
    { return ColorChannel == ColorChannel.R || ColorChannel == ColorChannel.G || ColorChannel == ColorChannel.B; }

    /// <summary>
    /// Every other derived channel maps to the full set RedGreenBlue, including single-channel
    /// inversions such as InR. CalculationMethodA is the one derived channel that maps to a pair,
    /// because it reads only R and G.
    /// </summary>
    public static ColorsRGB ToColorsRGB(this ColorChannel ColorChannel)
    {
      switch (ColorChannel)
      {
        case ColorChannel.R:   return ColorsRGB.Red;
        case ColorChannel.G:   return ColorsRGB.Green;
        case ColorChannel.B:   return ColorsRGB.Blue;
        case ColorChannel.CalculationMethodA: return ColorsRGB.RedGreen;
        case ColorChannel.none: return ColorsRGB.None;
        default:               return ColorsRGB.RedGreenBlue;
      }
    }

    /// <summary>The set of the plain channels R, G and B among the channels.</summary>
    public static ColorsRGB ToColorsRGB(this ColorChannel[] ColorChannels)
    {
      ColorsRGB C = ColorsRGB.None;
      // A null array counts as empty and gives None. Duplicates do no harm because OR-ing the same
      // flag twice changes nothing.
      foreach (ColorChannel ccx in ColorChannels ?? new ColorChannel[0])
        if (ccx.IsRGB()) C |= ccx.ToColorsRGB();
      return C;
    }

    /// <summary>The channel value of a colour with channels scaled to [0,1].</summary>
    public static Func<ColorF, double> ToColorFFilter(this ColorChannel ColorChannel)
    {
      // The default branch serves I, RGB, Combined, none and unknown values, and returns the mean
      // of R, G and B. Example for Y with R=1, G=0.5, B=0: 0.299 + 0.2935 + 0 = 0.5925. Example
      // for InI with (0.3, 0.6, 0.9): the mean is 0.6, so the result is 0.4.
      switch (ColorChannel)
      {
        case ColorChannel.R:     return c => c.R;
        case ColorChannel.G:     return c => c.G;
        case ColorChannel.B:     return c => c.B;
        case ColorChannel.A:     return c => c.A;
        case ColorChannel.Y:     return c => 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
        case ColorChannel.Value: return c => Math.Max(c.R, Math.Max(c.G, c.B));
        case ColorChannel.InR:   return c => 1.0 - c.R;
        case ColorChannel.InG:   return c => 1.0 - c.G;
        case ColorChannel.InB:   return c => 1.0 - c.B;
        case ColorChannel.InI:   return c => 1.0 - (c.R + c.G + c.B) / 3.0;
        case ColorChannel.CalculationMethodA: return c => (c.R + c.G) / 2.0;
        default:                 return c => (c.R + c.G + c.B) / 3.0;
      }
    }

    /// <summary>The channel value of a 16 bit colour in [0,1].</summary>
    public static Func<Color64, double> ToColor64Filter(this ColorChannel ColorChannel)
    {
      // The filter is chosen once, outside the returned lambda, so each call per pixel only
      // converts the colour and applies it.
      Func<ColorF, double> F = ColorChannel.ToColorFFilter();
      return c => F(ColorF.FromColor64(c));
    }
  }
}
