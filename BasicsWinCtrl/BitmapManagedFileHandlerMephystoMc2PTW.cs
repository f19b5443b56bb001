/*
 * Collects the "position value" lines between BEGIN_DATA and END_DATA markers, and each non-empty
 * block becomes one row of a grey 16 bit image. The image is as wide as the longest block and has
 * one row per block. The pitch of the first block sets the resolution. Values are scaled by the
 * largest value, and that value is stored as each channel's range. Writing is refused.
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
  /// PTW Mephysto mc² data files (read only): each BEGIN_DATA … END_DATA block of a scan is one
  /// image row of "position (mm)  value" lines. The image holds the values scaled to the 16 bit
  /// range, with their range (Gy) in its image info.
  /// </summary>
  [FileExtension("mcc")]
  public class BitmapManagedFileHandlerMephystoMc2PTW : IFileHandler<BitmapManaged>
  {
    public bool CanRead  => true;
    public bool CanWrite => false;

    public BitmapManaged Reader(string FileName)
    {
      List<List<double[]>> Scans = new List<List<double[]>>();
      List<double[]> Data = null;
      foreach (string lx in File.ReadAllLines(FileName))
      {
        string l = lx.Trim();
        // A new BEGIN_DATA restarts the block, so an unfinished block before it is dropped. Inside
        // a block, a line whose first two tokens are not both numbers is skipped.
        if (l.StartsWith("BEGIN_DATA")) Data = new List<double[]>();
        else if (l.StartsWith("END_DATA")) { if (Data != null && Data.Count > 0) Scans.Add(Data); Data = null; }
        else if (Data != null)
        {
          string[] T = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
          double p, v;
          if (T.Length >= 2 && double.TryParse(T[0], NumberStyles.Float, CultureInfo.InvariantCulture, out p)
                            && double.TryParse(T[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            Data.Add(new[] { p, v });
        }
      }
      if (Scans.Count == 0) throw new InvalidDataException("No scan data in '" + FileName + "'.");
      int w = 0;
      foreach (var s in Scans) w = Math.Max(w, s.Count);
      int h = Scans.Count;
      // The pitch is taken from the first block only, in mm. For example, 51 points from 0 to 100
      // mm give a pitch of 2 mm.
      double pitch = Scans[0].Count > 1 ? Math.Abs(Scans[0][Scans[0].Count - 1][0] - Scans[0][0][0]) / (Scans[0].Count - 1) : 1;
      double max = 0;
      foreach (var s in Scans) foreach (double[] d in s) max = Math.Max(max, d[1]);
      if (max <= 0) max = 1;
      // 25.4 mm per inch, so a 2 mm pitch gives 12.7 dpi. A zero pitch is treated as 1 mm.
      float dpi = (float)(25.4 / (pitch > 0 ? pitch : 1));
      Bitmap48bppRGB B = new Bitmap48bppRGB(new Size(w, h), new PointF(dpi, dpi));
      // Each row writes only as many pixels as its block has points. In a block shorter than the
      // width, the pixels to the right are not written here.
      for (int y = 0; y < h; y++)
        for (int x = 0; x < Scans[y].Count; x++)
        {
          // Negative values become 0. The rest are scaled so that the largest value maps to
          // ColorChannelMax.
          int v = (int)Math.Round(Math.Max(0, Scans[y][x][1]) / max * Color64.ColorChannelMax);
          B[x, y] = Color64.FromArgb(v, v, v);
        }
      BitmapManaged M = new BitmapManaged(Path.GetFileNameWithoutExtension(FileName));
      M.Bitmap64 = B;
      foreach (ColorChannel c in M.ImageContext.ImageInfo.Range.ToIndexArray())
      {
        // The range is the largest value itself, with no unit conversion.
        M.ImageContext.ImageInfo.Range[c] = new RangeScalar(0, max);
        M.ImageContext.ImageInfo.UnitId[c] = UnitId.RadiationAbsorbedDose;
      }
      return M;
    }

    public void Writer(BitmapManaged Obj, string FileName)
    { throw new NotSupportedException("Mephysto files are read only."); }
  }
}
