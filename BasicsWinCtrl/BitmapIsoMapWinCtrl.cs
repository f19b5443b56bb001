using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>Iso-map: every pixel in the colour of the highest palette level its value reaches (white below the lowest).</summary>
  public class BitmapIsoMapWinCtrl : BitmapContourBaseWinCtrl
  {
    protected override void DrawChart(Graphics G, Rectangle Bounds, double[,] V, ContourLevelPalette Palette)
    {
      int h = V.GetLength(0), w = V.GetLength(1);
      using (Bitmap B = new Bitmap(w, h))
      {
        for (int y = 0; y < h; y++)
          for (int x = 0; x < w; x++)
          {
            Color c = Palette.ColorOf(V[y, x]);
            B.SetPixel(x, y, c.IsEmpty ? Color.White : c);
          }
        G.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        G.DrawImage(B, Bounds);
      }
    }
  }
}
