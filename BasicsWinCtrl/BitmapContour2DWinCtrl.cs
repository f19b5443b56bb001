/*
 * Draws iso-lines by marking each grid cell whose value lies on the other side of a level from its
 * right or lower neighbour. Cells are drawn in that level's colour.
 */
using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>Contour (iso-line) chart: the pixels where the values cross a level, in the level's colour.</summary>
  public class BitmapContour2DWinCtrl : BitmapContourBaseWinCtrl
  {
    protected override void DrawChart(Graphics G, Rectangle Bounds, double[,] V, ContourLevelPalette Palette)
    {
      int h = V.GetLength(0), w = V.GetLength(1);
      // Width and height of one cell in pixels; each mark is at least one pixel wide so small
      // scales still show.
      float sx = (float)Bounds.Width / w, sy = (float)Bounds.Height / h;
      for (int k = 0; k < Palette.Levels.Length; k++)
        using (Brush B = new SolidBrush(Palette.Colors[k]))
          for (int y = 0; y + 1 < h; y++)
            for (int x = 0; x + 1 < w; x++)
            {
              bool a = V[y, x] >= Palette.Levels[k];
              // A comparison with NaN is false, so NaN cells count as below every level.
              if (a != V[y, x + 1] >= Palette.Levels[k] || a != V[y + 1, x] >= Palette.Levels[k])
                G.FillRectangle(B, Bounds.Left + x * sx, Bounds.Top + y * sy, Math.Max(1, sx), Math.Max(1, sy));
            }
    }
  }
}
