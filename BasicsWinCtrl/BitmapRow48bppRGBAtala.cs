/*
 * Reads and writes the pixels of one row of a 48-bit RGB image through a pixel accessor. Channel
 * indices 0, 1 and 2 map to blue, green and red.
 */
using Atalasoft.Imaging.Memory;

namespace BasicsWinCtrl
{
  /// <summary>A row of a 48bppRGB Atalasoft image (channels stored B, G, R).</summary>
  public class BitmapRow48bppRGBAtala : BitmapRow
  {
    private readonly PixelAccessor Accessor;

    public BitmapRow48bppRGBAtala(PixelAccessor Accessor, int Row)
    {
      this.Accessor = Accessor;
      this.Row = Row;
    }

    public override Color64 this[int x]
    {
      // The image stores no alpha channel, so reads report full opacity and writes drop the alpha
      // value.
      get { return Color64.FromArgb(Color64.ColorChannelMax, Accessor.GetChannel(x, Row, 2), Accessor.GetChannel(x, Row, 1), Accessor.GetChannel(x, Row, 0)); }
      set
      {
        Accessor.SetChannel(x, Row, 0, value.B);
        Accessor.SetChannel(x, Row, 1, value.G);
        Accessor.SetChannel(x, Row, 2, value.R);
      }
    }
  }
}
