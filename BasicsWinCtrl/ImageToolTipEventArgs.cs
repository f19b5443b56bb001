using System;
using System.Drawing;

namespace BasicsWinCtrl
{
  /// <summary>The tool tip text of an image location (image pixels) about to be shown; handlers may change it.</summary>
  public class ImageToolTipEventArgs : EventArgs
  {
    public ImageToolTipEventArgs(PointF Location, string ToolTipText)
    {
      this.Location = Location;
      this.ToolTipText = ToolTipText;
    }

    public PointF Location { get; private set; }
    public string ToolTipText { get; set; }
  }
}
