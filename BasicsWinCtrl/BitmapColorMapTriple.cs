using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Colour map of three images: ColorDblMap maps the colours of the target, a second and a third
  /// image at the same pixel to the target's new colour.
  /// </summary>
  [Serializable]
  public abstract class BitmapColorMapTriple : BitmapColorMap
  {
    protected BitmapColorMapTriple() { }
    protected BitmapColorMapTriple(BitmapColorMapTriple From) : base(From) { }

    /// <summary>The new colour (channels scaled to [0,1] by Range) from the three images' colours.</summary>
    public abstract ColorDbl ColorDblMap(ColorDbl Color0, ColorDbl Color1, ColorDbl Color2);

    /// <summary>A single image maps as the three images all being it.</summary>
    public override ColorF ColorFMap(ColorF Color)
    {
      ColorDbl c = ColorDbl.FromColorF(Color);
      return ColorDblMap(c, c, c).ToColorF();
    }

    /// <summary>
    /// Maps Target from its own pixels and those of Image1 and Image2 (same size) and writes the
    /// channels' names, ranges and units into Target's image info.
    /// </summary>
    public void Map(BitmapManaged Target, BitmapManaged Image1, BitmapManaged Image2)
    {
      if (Target.IsNullOrEmpty() || Image1.IsNullOrEmpty() || Image2.IsNullOrEmpty()) return;
      if (!IsValid()) { ExceptionRequest(GetType().Name + ".Map: Color map '" + Name + "' is not valid, image '" + Target.Name + "' not mapped."); return; }
      IBitmap64 B0 = Target.Bitmap64, B1 = Image1.Bitmap64, B2 = Image2.Bitmap64;
      if (B0.Size != B1.Size || B0.Size != B2.Size)
      { ExceptionRequest(GetType().Name + ".Map: Image sizes differ, " + B0.Size + ", " + B1.Size + ", " + B2.Size + "."); return; }
      Size S = B0.Size;
      Bitmap64 D = new Bitmap64(S, B0.Resolution, true);
      for (int y = 0; y < S.Height; y++)
        for (int x = 0; x < S.Width; x++)
        {
          ColorDbl c = ColorDblMap(ColorDbl.FromColorF(ColorF.FromColor64(B0[x, y])), ColorDbl.FromColorF(ColorF.FromColor64(B1[x, y])), ColorDbl.FromColorF(ColorF.FromColor64(B2[x, y])));
          D[x, y] = c.ToColorF().ToColor64();
        }
      bool ro = Target.ReadOnly;
      Target.ReadOnly = false;
      try
      {
        ImageContext C = (ImageContext)Target.ImageContext.Clone();
        AssignTo(C.ImageInfo);
        Target.CopyFrom(D, C);
        Target.BitmapColorMap = this;
      }
      finally { Target.ReadOnly = ro; }
    }
  }
}
