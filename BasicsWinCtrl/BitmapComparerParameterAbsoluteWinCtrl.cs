using System;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
  /// <summary>Edits whether a difference is taken absolute (in the quantity) or relative (to the reference maximum).</summary>
  public class BitmapComparerParameterAbsoluteWinCtrl : BitmapComparerParameterBaseWinCtrl
  {
    private readonly CheckBox cb_Absolute = new CheckBox { Text = "Absolute difference", Dock = DockStyle.Top, AutoSize = true };

    public BitmapComparerParameterAbsoluteWinCtrl()
    {
      Controls.Add(cb_Absolute);
      cb_Absolute.CheckedChanged += (s, e) => OnParameterChanged();
      Height = cb_Absolute.PreferredSize.Height + 4;
    }

    public bool Absolute
    {
      get { return cb_Absolute.Checked; }
      set { cb_Absolute.Checked = value; }
    }
  }
}
