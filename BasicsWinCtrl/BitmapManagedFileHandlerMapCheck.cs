/*
 * Reads a table of doses from a text export into a grey 16 bit image and refuses to write. Reader
 * runs every line through Numbers and takes the first line of two or more numbers as the X
 * positions. The lines right after it that hold one number more become the image rows, and the
 * table ends at the first line that breaks this pattern. Every dose is scaled by the largest one.
 * The pitch of the positions sets the resolution, and each channel's range is set to that largest
 * dose divided by 100.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Sun Nuclear MapCHECK text exports (read only): the first table whose first row holds the X
  /// positions (cm) and whose rows start with their Y position (cm), followed by the doses (cGy).
  /// The image holds the doses scaled to the 16 bit range, with the dose range (Gy) in its image info.
  /// </summary>
  [FileExtension("txt")]
  public class BitmapManagedFileHandlerMapCheck : IFileHandler<BitmapManaged>
  {
    public bool CanRead  => true;
    public bool CanWrite => false;

    /// <summary>
    /// Splits on tab, semicolon and comma and drops empty pieces. One piece that is not an
    /// invariant-culture number makes the whole line null, so "1.5;;2" gives {1.5, 2} while
    /// "1.5;2;x" gives null.
    /// </summary>
    private static double[] Numbers(string Line)
    {
      string[] T = Line.Split(new[] { '\t', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
      List<double> L = new List<double>();
      foreach (string t in T)
      {
        double v;
        if (double.TryParse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) L.Add(v);
        else if (t.Trim().Length > 0) return null;
      }
      return L.ToArray();
    }

    public BitmapManaged Reader(string FileName)
    {
      string[] Lines = File.ReadAllLines(FileName);
      List<double[]> Rows = new List<double[]>();
      double[] X = null;
      foreach (string lx in Lines)
      {
        // Only the text after the last colon is parsed, so a labelled line such as "name: 1 2 3"
        // still yields its numbers.
        double[] n = Numbers(lx.Contains(":") ? lx.Substring(lx.LastIndexOf(':') + 1) : lx);
        // A line that is not a table line ends the table once rows exist. Before that it discards
        // any X row, so the X row must be followed directly by its rows.
        if (n == null || n.Length < 2) { if (Rows.Count > 0) break; X = null; continue; }
        // A row needs its Y value plus one dose per X. A line of another length ends the table
        // after rows, or is skipped before them while X is kept.
        if (X == null) X = n;
        else if (n.Length == X.Length + 1) Rows.Add(n);
        else if (Rows.Count > 0) break;
      }
      if (X == null || Rows.Count == 0) throw new InvalidDataException("No MapCHECK dose table in '" + FileName + "'.");
      int w = X.Length, h = Rows.Count;
      // With X from -10 to 10 cm in 21 values the pitch is 1 cm. A single row takes the X pitch as
      // its Y pitch.
      double pitchX = w > 1 ? Math.Abs(X[w - 1] - X[0]) / (w - 1) : 1, pitchY = h > 1 ? Math.Abs(Rows[h - 1][0] - Rows[0][0]) / (h - 1) : pitchX;
      double max = 0;
      foreach (double[] r in Rows) for (int i = 1; i < r.Length; i++) max = Math.Max(max, r[i]);
      if (max <= 0) max = 1;
      // Resolution is in pixels per inch: 2.54 cm divided by the pitch, so a 0.5 cm pitch gives
      // 5.08.
      Bitmap48bppRGB B = new Bitmap48bppRGB(new Size(w, h), new PointF((float)(2.54 / pitchX), (float)(2.54 / pitchY)));
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
          // x + 1 skips the Y column, and negative doses become 0. With a largest dose of 200, a
          // dose of 100 becomes half of ColorChannelMax.
          int v = (int)Math.Round(Math.Max(0, Rows[y][x + 1]) / max * Color64.ColorChannelMax);
          B[x, y] = Color64.FromArgb(v, v, v);
        }
      BitmapManaged M = new BitmapManaged(Path.GetFileNameWithoutExtension(FileName));
      M.Bitmap64 = B;
      foreach (ColorChannel c in M.ImageContext.ImageInfo.Range.ToIndexArray())
      {
        // The doses are in cGy, so dividing by 100 gives Gy: a largest dose of 200 cGy gives a
        // range of 0 to 2 Gy.
        M.ImageContext.ImageInfo.Range[c] = new RangeScalar(0, max / 100);
        M.ImageContext.ImageInfo.UnitId[c] = UnitId.RadiationAbsorbedDose;
      }
      return M;
    }

    public void Writer(BitmapManaged Obj, string FileName)
    { throw new NotSupportedException("MapCHECK files are read only."); }
  }
}
