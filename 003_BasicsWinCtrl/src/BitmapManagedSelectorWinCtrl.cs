using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Shows the images of a set as thumbnails in a row (or column); a click selects one.</summary>
  public class BitmapManagedSelectorWinCtrl : BaseControlBitmapManagedArrayRef
  {
    private readonly FlowLayoutPanel Panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false };
    public Size ThumbnailSize { get; set; } = new Size(64, 64);

    public BitmapManagedSelectorWinCtrl(Orientation Orientation, BitmapManaged[] BitmapManagedArray)
    {
      Panel.FlowDirection = Orientation == Orientation.Horizontal ? FlowDirection.LeftToRight : FlowDirection.TopDown;
      Controls.Add(Panel);
      BitmapManagedArrayChange += (s, e) => UpdateThumbnails();
      BitmapManagedSelectedIndexChanged += (s, e) => UpdateSelection();
      this.BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(BitmapManagedArray ?? new BitmapManaged[0]);
    }

    private void UpdateThumbnails()
    {
      Panel.Controls.Clear();
      BitmapManaged[] A = ~BitmapManagedArray;
      for (int i = 0; i < A.Length; i++)
      {
        int ix = i;
        PictureBox P = new PictureBox { Size = ThumbnailSize, SizeMode = PictureBoxSizeMode.Zoom, Image = A[i].IsNotNullOrEmpty() ? A[i].BitmapUserSize(ThumbnailSize) : null, BorderStyle = BorderStyle.FixedSingle };
        P.Click += (s, e) => BitmapManagedSelectedIndex = ix;
        ToolTip_Set(P, A[i] != null ? A[i].Name : "empty");
        Panel.Controls.Add(P);
      }
      UpdateSelection();
    }

    private readonly ToolTip Tip = new ToolTip();
    private void ToolTip_Set(Control C, string Text) { Tip.SetToolTip(C, Text); }

    private void UpdateSelection()
    {
      for (int i = 0; i < Panel.Controls.Count; i++)
        Panel.Controls[i].BackColor = i == BitmapManagedSelectedIndex ? SystemColors.Highlight : SystemColors.Control;
    }
  }
}
