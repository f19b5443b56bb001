/*
 * Shows a read-only text summary of the current image, rebuilt by UpdateData, and can let the user
 * edit the image's ImageInfo in a dialog. Edits are made on a cloned ImageInfo that is placed into
 * a cloned ImageContext. The new context is assigned back to the image only after OK, so
 * cancelling leaves the image unchanged.
 */
using System;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
  /// <summary>Editor tool that shows the image's information: size, resolution, channels with their ranges and units, source.</summary>
  public class BitmapManagedTool_BitmapInformation : BitmapManagedToolBase
  {
    private readonly TextBox Text_ = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

    private readonly Button Edit_ = new Button { Text = "Edit image information", Dock = DockStyle.Bottom, Visible = false };

    private bool BitmapManagedImageInfoEditable_;
    /// <summary>Whether the user may edit the image information (shows the edit button; off by default).</summary>
    public bool BitmapManagedImageInfoEditable
    {
      get { return BitmapManagedImageInfoEditable_; }
      // The button is visible only while editing is allowed, and the click handler checks the flag
      // again before opening the dialog.
      set { BitmapManagedImageInfoEditable_ = value; Edit_.Visible = value; }
    }

    /// <summary>The units offered for the channels when editing; null offers the dialog's default list.</summary>
    public Basics.IUnitId[] BitmapManagedImageInfoUnitIdAvailable { get; set; }

    public BitmapManagedTool_BitmapInformation()
    {
      Controls.Add(Text_);
      Button Edit = Edit_;
      Edit.Click += (s, e) =>
      {
        if (BitmapManaged == null || !BitmapManagedImageInfoEditable) return;
        using (BasicsWinCtrl.ImageInfoDialog D = ImageInfoDialog())
        {
          if (BitmapManagedImageInfoUnitIdAvailable != null) D.ImageInfoWinCtrl.UnitIdAvailable = BitmapManagedImageInfoUnitIdAvailable;
          // The dialog edits a clone, so changes made before Cancel never reach the image.
          D.ImageInfo = (ImageInfo)BitmapManaged.ImageContext.ImageInfo.Clone();
          if (D.ShowDialog(this) == DialogResult.OK)
          {
            // The context is cloned and replaced as a whole rather than having its ImageInfo
            // changed in place, so the image receives a new ImageContext assignment.
            ImageContext C = (ImageContext)BitmapManaged.ImageContext.Clone();
            C.ImageInfo = D.ImageInfo;
            BitmapManaged.ImageContext = C;
            // Refreshes the text explicitly after the edit, whether or not the context assignment
            // raises any of the events the base class listens to.
            UpdateData();
          }
        }
      };
      Controls.Add(Edit);
    }

    /// <summary>A new dialog that edits image information.</summary>
    public static BasicsWinCtrl.ImageInfoDialog ImageInfoDialog()
    { return new BasicsWinCtrl.ImageInfoDialog(); }

    protected override void UpdateData()
    {
      BitmapManaged B = BitmapManaged;
      // Both null and empty images show the placeholder text.
      if (B.IsNullOrEmpty()) { Text_.Text = "No image."; return; }
      ImageInfo I = B.ImageContext.ImageInfo;
      string s = B.Name + "\r\nSize: " + B.Size.Width + " x " + B.Size.Height + " pixels\r\nResolution: " + ToStringConverter_Resolution(B.Resolution) + "\r\nFormat: " + B.PixelFormat;
      // Adds one line per named channel: its name, its range formatted with the channel's SI unit
      // when one is set, and then the unit name. Without ImageInfo only the general lines are
      // shown.
      if (I != null)
        foreach (ColorChannel c in I.Name.ToIndexArray())
          s += "\r\n" + ColorChannelExtensions.DisplayNameOf(c) + ": " + I.Name[c] + ", " + BitmapManaged.ToStringConverter_Range(I.Range.Contains(c) ? I.Range[c] : null, I.UnitId.Contains(c) && I.UnitId[c] != null ? I.UnitId[c].SI : null)
             + (I.UnitId.Contains(c) && I.UnitId[c] != null ? " " + I.UnitId[c].Name : string.Empty);
      // The source and file lines appear only when that information is present.
      if (B.ImageContext.SourceInfo.IsNotNullAndValid()) s += "\r\nSource: " + B.ImageContext.SourceInfo;
      if (B.Uri != null) s += "\r\nFile: " + B.Uri.LocalPath;
      Text_.Text = s;
    }
  }
}
