using System;
using System.Text;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Editor tool that copies the image to the clipboard as a table of its channels' values (in the
  /// image info's ranges), with its image info and channel ranges in their own formats.
  /// </summary>
  public class BitmapManagedTool_BitmapExporter : BitmapManagedToolBase
  {
    public static readonly string DataFormats_ImageInfo = typeof(ImageInfo).FullName;
    public static readonly string DataFormats_ColorChannel_IRangeScalar = typeof(BitmapManagedTool_BitmapExporter).FullName + ".Range";
    /// <summary>The channels exported, in the order of the ranges put on the clipboard.</summary>
    public static ColorChannel[] ColorChannels => new[] { ColorChannel.R, ColorChannel.G, ColorChannel.B };

    public BitmapManagedTool_BitmapExporter()
    {
      Button Copy = new Button { Text = "Copy values as table", Dock = DockStyle.Top };
      Copy.Click += (s, e) => { DataObject D = ToDataObject(BitmapManaged); if (D != null) Clipboard.SetDataObject(D, true); };
      Controls.Add(Copy);
    }

    /// <summary>The image's values as tab separated rows (R, G, B per pixel), its image info and channel ranges.</summary>
    public static DataObject ToDataObject(BitmapManaged B)
    {
      if (B.IsNullOrEmpty()) return null;
      IBitmapF F = B.BitmapFScaledToSI();
      StringBuilder S = new StringBuilder();
      for (int y = 0; y < F.Size.Height; y++)
      {
        for (int x = 0; x < F.Size.Width; x++)
        {
          ColorF c = F[x, y];
          if (x > 0) S.Append('\t');
          S.Append(c.R.ToString("G7")).Append('\t').Append(c.G.ToString("G7")).Append('\t').Append(c.B.ToString("G7"));
        }
        S.Append("\r\n");
      }
      DataObject D = new DataObject();
      D.SetText(S.ToString());
      ImageInfo I = B.ImageContext.ImageInfo;
      if (I != null)
      {
        D.SetData(DataFormats_ImageInfo, RecurSerializable.SerializeToMem(I));
        D.SetData(DataFormats_ColorChannel_IRangeScalar, Array.ConvertAll(ColorChannels, c => I.Range.Contains(c) && I.Range[c] != null ? new[] { I.Range[c].Min, I.Range[c].Max } : null));
      }
      return D;
    }

    protected override void UpdateData() { Enabled = BitmapManaged.IsNotNullOrEmpty(); }
  }
}
