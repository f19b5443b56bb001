/*
 * Marks, for the first shown channel, the pixels where the reference and the registered client
 * cross each level (Levels times the reference maximum), painting one small square per boundary
 * pixel scaled to fit Bounds at the image's aspect ratio. The client uses the same absolute
 * levels, so both sets of lines compare directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Iso-lines of the reference (solid) and the registered client (dotted) at Levels (fractions of the reference maximum) of the first shown channel.</summary>
  public class BitmapManagedComparerIsoLinesWinCtrl : BitmapManagedComparerBaseWinCtrl
  {
    public double[] Levels { get; set; } = { 0.2, 0.5, 0.8, 0.95 };
    private static readonly Color[] LevelColors = { Color.Blue, Color.Green, Color.Orange, Color.Red };

    protected override void DrawChart(Graphics Graphics, Rectangle Bounds)
    {
      ColorChannel[] C = ChannelsShown;
      if (C.Length == 0 || Reference.IsNullOrEmpty() || ClientProjected == null) return;
      IBitmap64 R = Reference.Bitmap64, P = ClientProjected.Bitmap64;
      Size S = R.Size;
      float s = Math.Min((float)Bounds.Width / S.Width, (float)Bounds.Height / S.Height);
      double max = 0;
      // The maximum is taken from the reference only, and the client is thresholded against it
      // too.
      for (int y = 0; y < S.Height; y++) for (int x = 0; x < S.Width; x++) { double v = Quantity(Reference, R, C[0], x, y); if (v > max) max = v; }
      for (int k = 0; k < Levels.Length; k++)
        foreach (bool client in new[] { false, true })
        {
          BitmapManaged B = client ? ClientProjected : Reference;
          IBitmap64 D = client ? P : R;
          double level = Levels[k] * max;
          // Colours repeat after four levels (k % 4).
          using (Brush Br = new SolidBrush(LevelColors[k % LevelColors.Length]))
            for (int y = 0; y + 1 < S.Height; y++)
              for (int x = 0; x + 1 < S.Width; x++)
              {
                // Skipping every other pixel in a checkerboard pattern draws the client lines
                // dotted.
                if (client && (x + y) % 2 == 1) continue;
                bool a = Quantity(B, D, C[0], x, y) >= level, b = Quantity(B, D, C[0], x + 1, y) >= level, c = Quantity(B, D, C[0], x, y + 1) >= level;
                // A pixel lies on the line when its thresholded value differs from its right or
                // lower neighbour, which is why the loops stop one short of the edges; each square
                // is at least one unit wide.
                if (a != b || a != c) Graphics.FillRectangle(Br, Bounds.Left + x * s, Bounds.Top + y * s, Math.Max(1, s), Math.Max(1, s));
              }
        }
    }
  }
}
