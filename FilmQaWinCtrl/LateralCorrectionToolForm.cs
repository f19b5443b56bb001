using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// Scanner lateral correction: the coefficient files that "Create Lateral Correction" of the case
  /// tree writes (one per scanner) and their application to a film scan. A file holds the line
  /// "[Info] height width resolution" of the strip scans and, for each strip from left to right,
  /// "[Anchor] x" (the strip's pixel column) and "[R]", "[G]", "[B]" lines with offset a and slope
  /// b mapping the strip's 16 bit channel value v to the middle strip's a + b·v.
  /// </summary>
  public static class LateralCorrectionToolForm
  {
    /// <summary>
    /// Folder of the coefficient files, "Lateral_Correction_Coefficients" beside the program,
    /// created when missing; a file's name without ".txt" names the correction.
    /// </summary>
    public static string pathName => Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lateral_Correction_Coefficients")).FullName;

    /// <summary>
    /// Coefficients of one strip: pixel column of the strip and offset/slope of R, G and B.
    /// </summary>
    private class StripCoefficients
    {
      public double Anchor;
      public double[] a = new double[3];
      public double[] b = new double[3];
    }

    /// <summary>
    /// Returns a copy of the image with the named lateral correction applied: each pixel's R, G and
    /// B value v becomes a + b·v, with a and b interpolated linearly between the strips at the
    /// pixel's column (taken to the resolution of the strip scans) and held constant beyond the
    /// outer strips.
    /// </summary>
    public static BitmapManaged correctImageWithLateralCorretionFactor(BitmapManaged Image, string LateralCorrection)
    {
      if (Image.IsNullOrEmpty()) throw new Exception(nameof(LateralCorrectionToolForm) + ".correctImageWithLateralCorretionFactor: No image to correct.");
      string fileName = Path.Combine(pathName, LateralCorrection + ".txt");
      double resolutionX;
      StripCoefficients[] strips = Read(fileName, out resolutionX);

      BitmapManaged corrected = BitmapManaged.New();
      corrected.CopyFrom(Image);
      IBitmap64 bitmap64 = corrected.Bitmap64;
      // Columns of the image are taken to the resolution of the strip scans, e.g. column 100 of a
      // 72 dpi image is column 200 of 144 dpi strips; the image's Resolution, as the case tree
      // writes that of the strips.
      double columnScale = (resolutionX > 0 && Image.Resolution.X > 0) ? resolutionX / Image.Resolution.X : 1;
      int width = bitmap64.Size.Width, height = bitmap64.Size.Height;
      for (int x = 0; x < width; x++)
      {
        double[] a, b;
        Interpolate(strips, x * columnScale, out a, out b);
        for (int y = 0; y < height; y++)
        {
          Color64 c = bitmap64[x, y];
          bitmap64[x, y] = new Color64
          {
            A = c.A,
            R = Color64.Clip(a[0] + b[0] * c.R),
            G = Color64.Clip(a[1] + b[1] * c.G),
            B = Color64.Clip(a[2] + b[2] * c.B),
          };
        }
      }
      corrected.Bitmap64 = bitmap64;
      return corrected;
    }

    /// <summary>Reads a coefficient file; the strips come back sorted by column.</summary>
    private static StripCoefficients[] Read(string FileName, out double ResolutionX)
    {
      ResolutionX = 0;
      List<StripCoefficients> strips = new List<StripCoefficients>();
      StripCoefficients strip = null;
      foreach (string line in File.ReadAllLines(FileName))
      {
        string[] cells = line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (cells.Length == 0) continue;
        switch (cells[0])
        {
          case "[Info]":
            ResolutionX = Number(cells, 3);
            break;
          case "[Anchor]":
            strip = new StripCoefficients() { Anchor = Number(cells, 1) };
            strips.Add(strip);
            break;
          case "[R]":
          case "[G]":
          case "[B]":
            if (strip == null) throw new Exception(nameof(LateralCorrectionToolForm) + ": Channel line before the first '[Anchor]' line in '" + FileName + "'.");
            int ch = cells[0] == "[R]" ? 0 : cells[0] == "[G]" ? 1 : 2;
            strip.a[ch] = Number(cells, 1);
            strip.b[ch] = Number(cells, 2);
            break;
        }
      }
      if (strips.Count == 0) throw new Exception(nameof(LateralCorrectionToolForm) + ": No strip coefficients in '" + FileName + "'.");
      return strips.OrderBy(sx => sx.Anchor).ToArray();
    }

    /// <summary>
    /// The numbers were written with the culture of the machine that wrote the file, so the
    /// current culture is tried first and the invariant one second.
    /// </summary>
    private static double Number(string[] Cells, int Index)
    {
      if (Index >= Cells.Length) throw new Exception(nameof(LateralCorrectionToolForm) + ": Line '" + string.Join("\t", Cells) + "' has no value " + Index + ".");
      double value;
      if (double.TryParse(Cells[Index], NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return value;
      if (double.TryParse(Cells[Index], NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
      throw new Exception(nameof(LateralCorrectionToolForm) + ": '" + Cells[Index] + "' is not a number.");
    }

    private static void Interpolate(StripCoefficients[] Strips, double Column, out double[] a, out double[] b)
    {
      a = new double[3];
      b = new double[3];
      int n = Strips.Length;
      if (n == 1 || Column <= Strips[0].Anchor) { Array.Copy(Strips[0].a, a, 3); Array.Copy(Strips[0].b, b, 3); return; }
      if (Column >= Strips[n - 1].Anchor) { Array.Copy(Strips[n - 1].a, a, 3); Array.Copy(Strips[n - 1].b, b, 3); return; }
      int i = 0;
      while (Column > Strips[i + 1].Anchor) i++;
      StripCoefficients s0 = Strips[i], s1 = Strips[i + 1];
      double span = s1.Anchor - s0.Anchor;
      double t = span > 0 ? (Column - s0.Anchor) / span : 0;
      for (int ch = 0; ch < 3; ch++)
      {
        a[ch] = s0.a[ch] + t * (s1.a[ch] - s0.a[ch]);
        b[ch] = s0.b[ch] + t * (s1.b[ch] - s0.b[ch]);
      }
    }
  }
}
