/*
 * Reads and writes the pixels of one row of a 64-bit ARGB image through a pixel accessor. Channel
 * indices 0 to 3 map to blue, green, red and alpha.
 */
using Atalasoft.Imaging.Memory;

namespace BasicsWinCtrl
{
  /// <summary>A row of a 64bppARGB Atalasoft image (channels stored B, G, R, A).</summary>
  public class BitmapRow64bppARGBAtala : BitmapRow
  {
    private readonly PixelAccessor Accessor;

    public BitmapRow64bppARGBAtala(PixelAccessor Accessor, int Row)
    {
      this.Accessor = Accessor;
      this.Row = Row;
    }

    public override Color64 this[int x]
    {
      // Channel 3 holds alpha, so unlike the 48-bit row, the alpha value is both read and written.
      get { return Color64.FromArgb(Accessor.GetChannel(x, Row, 3), Accessor.GetChannel(x, Row, 2), Accessor.GetChannel(x, Row, 1), Accessor.GetChannel(x, Row, 0)); }
      set
      {
        Accessor.SetChannel(x, Row, 0, value.B);
        Accessor.SetChannel(x, Row, 1, value.G);
        Accessor.SetChannel(x, Row, 2, value.R);
        Accessor.SetChannel(x, Row, 3, value.A);
      }
    }
  }
}
