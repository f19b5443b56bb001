/*
 * Translates ColorsRGB sets into plain channel lists, display names, colours and bitmaps.
 * ToColorChannels is the base for most of the other methods. It expands the special single members
 * (channel differences, Violet, Rgb24Gray) and otherwise picks R, G and B in that order. ToColors
 * turns the set into swatch colours, ToBitmap draws one stripe or dot per colour, and the icon
 * methods wrap those bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Names, icons and channel lists of colour channel sets.
  /// </summary>
  public static class ColorsRGBExtensions
  {
    /// <summary>
    /// Shared fixed order R, G, B. It is cloned before being returned so callers cannot alter it.
    /// </summary>
    private static readonly ColorChannel[] RGB = { ColorChannel.R, ColorChannel.G, ColorChannel.B };

    /// <summary>True for a non-empty set of the plain channels red, green and blue.</summary>
    public static bool IsRegularRGB(this ColorsRGB ColorsRGB)
    { return ColorsRGB != ColorsRGB.None && (ColorsRGB & ~ColorsRGB.RedGreenBlue) == 0; }

    public static bool Contains(this ColorsRGB ColorsRGB, ColorChannel ColorChannel)
    { return ColorChannel.IsRGB() && (ColorsRGB & ColorChannel.ToColorsRGB()) != 0; }

    /// <summary>The plain channels of the set; a channel difference gives its two channels.</summary>
    public static ColorChannel[] ToColorChannels(this ColorsRGB ColorsRGB)
    {
      // The switch matches exactly, so special members are expanded only when they stand alone.
      // Combined with other flags, e.g. RedMinusGreen | Blue, the set goes to the loop, which
      // keeps only B.
      switch (ColorsRGB)
      {
        case ColorsRGB.RedMinusGreen:  return new[] { ColorChannel.R, ColorChannel.G };
        case ColorsRGB.GreenMinusBlue: return new[] { ColorChannel.G, ColorChannel.B };
        case ColorsRGB.BlueMinusRed:   return new[] { ColorChannel.B, ColorChannel.R };
        case ColorsRGB.Rgb24Gray:
        case ColorsRGB.Violet:         return (ColorChannel[])RGB.Clone();
      }
      // Example: RedBlue gives R, B.
      List<ColorChannel> L = new List<ColorChannel>();
      foreach (ColorChannel ccx in RGB)
        if (ColorsRGB.Contains(ccx)) L.Add(ccx);
      return L.ToArray();
    }

    /// <summary>The set with the channel's colour added.</summary>
    public static ColorsRGB Add(this ColorsRGB ColorsRGB, ColorChannel ColorChannel)
    { return ColorChannel.IsRGB() ? ColorsRGB | ColorChannel.ToColorsRGB() : ColorsRGB; }

    /// <summary>
    /// The count follows ToColorChannels: a channel difference counts 2, Violet and Rgb24Gray count
    /// 3, and None counts 0.
    /// </summary>
    public static int NumberOfColorChannels(this ColorsRGB ColorsRGB)
    { return ColorsRGB.ToColorChannels().Length; }

    /// <summary>
    /// Sets not named in the switch join their lowercased channel names with "and" and capitalise
    /// the first letter, e.g. RedBlue gives "Red and blue". A combination made only of special
    /// flags lists no channels and gives an empty string.
    /// </summary>
    public static string DisplayName(this ColorsRGB ColorsRGB)
    {
      switch (ColorsRGB)
      {
        case ColorsRGB.None:           return "None";
        case ColorsRGB.RedMinusGreen:  return "Red minus green";
        case ColorsRGB.GreenMinusBlue: return "Green minus blue";
        case ColorsRGB.BlueMinusRed:   return "Blue minus red";
        case ColorsRGB.Violet:         return "Violet";
        case ColorsRGB.Rgb24Gray:      return "Gray (24 bit RGB)";
        case ColorsRGB.RedGreenBlue:   return "All channels";
      }
      string s = string.Join(" and ", Array.ConvertAll(ColorsRGB.ToColorChannels(), ccx => ColorChannelExtensions.DisplayNameOf(ccx).ToLower()));
      return s.Length > 0 ? char.ToUpper(s[0]) + s.Substring(1) : s;
    }

    public static string DisplayShortName(this ColorsRGB ColorsRGB)
    {
      switch (ColorsRGB)
      {
        case ColorsRGB.RedMinusGreen:  return "R-G";
        case ColorsRGB.GreenMinusBlue: return "G-B";
        case ColorsRGB.BlueMinusRed:   return "B-R";
        case ColorsRGB.None:           return "-";
      }
      // Example: RedGreen gives "RG"; Violet and Rgb24Gray both give "RGB" through their
      // expansion.
      return string.Concat(Array.ConvertAll(ColorsRGB.ToColorChannels(), ccx => ColorChannelExtensions.DisplayNameOf(ccx).Substring(0, 1)));
    }

    /// <summary>The display colours of the set's channels.</summary>
    public static Color[] ToColors(this ColorsRGB ColorsRGB)
    {
      // The pairs Yellow, Cyan and Magenta get one mixed-colour swatch, while RedGreenBlue gets
      // three. In the general mapping every channel that is neither R nor G becomes blue.
      switch (ColorsRGB)
      {
        case ColorsRGB.Violet:    return new[] { Color.Violet };
        case ColorsRGB.Rgb24Gray: return new[] { Color.Gray };
        case ColorsRGB.Yellow:    return new[] { Color.Yellow };
        case ColorsRGB.Cyan:      return new[] { Color.Cyan };
        case ColorsRGB.Magenta:   return new[] { Color.Magenta };
      }
      return Array.ConvertAll(ColorsRGB.ToColorChannels(), ccx => ccx == ColorChannel.R ? Color.Red : ccx == ColorChannel.G ? Color.Green : Color.Blue);
    }

    /// <summary>
    /// Builds a 32 pixel striped bitmap and wraps its icon handle.
    /// </summary>
    public static Icon ToIcon(this ColorsRGB ColorsRGB)
    { return Icon.FromHandle(ColorsRGB.ToBitmap(32, false, false).GetHicon()); }

    /// <summary>An icon of one dot per channel colour.</summary>
    public static Icon ToIconColorDot(this ColorsRGB ColorsRGB)
    { return Icon.FromHandle(ColorsRGB.ToBitmap(32, true, false).GetHicon()); }

    public static Bitmap ToBitmap(this ColorsRGB ColorsRGB, IconSize IconSize)
    { return ColorsRGB.ToBitmap(IconSize, false, false); }

    /// <summary>
    /// Stripes (or dots) in the channel colours; Inverted draws them on black.
    /// </summary>
    public static Bitmap ToBitmap(this ColorsRGB ColorsRGB, IconSize IconSize, bool Dots, bool Inverted)
    { return ColorsRGB.ToBitmap((int)IconSize, Dots, Inverted); }

    /// <summary>
    /// Size is raised to at least 4. Each colour gets the width Size / count: with Size 32 and
    /// three colours, stripes start at 0, 10.67 and 21.33. Dots are circles of that diameter,
    /// centred vertically. A set with no colours leaves only the background.
    /// </summary>
    private static Bitmap ToBitmap(this ColorsRGB ColorsRGB, int Size, bool Dots, bool Inverted)
    {
      Size = Math.Max(Size, 4);
      Color[] C = ColorsRGB.ToColors();
      Bitmap B = new Bitmap(Size, Size);
      using (Graphics G = Graphics.FromImage(B))
      {
        // The background is transparent unless Inverted, which draws the colours on black.
        G.Clear(Inverted ? Color.Black : Color.Transparent);
        for (int i = 0; i < C.Length; i++)
          using (Brush Br = new SolidBrush(C[i]))
          {
            float w = (float)Size / C.Length;
            if (Dots) G.FillEllipse(Br, i * w, (Size - w) / 2, w, w);
            else      G.FillRectangle(Br, i * w, 0, w, Size);
          }
      }
      return B;
    }
  }
}
