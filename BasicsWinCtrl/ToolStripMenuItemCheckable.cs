using System;
using System.Drawing;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
  /// <summary>
  /// A menu item that toggles its check mark when clicked and shows the checked/unchecked icon.
  /// Its static icons are used by menus that draw the check state as image.
  /// </summary>
  public class ToolStripMenuItemCheckable : ToolStripMenuItem
  {
    public static Icon IconChecked   { get { return Resources.Icons.PreDef.CheckBoxCheckedWin; } }
    public static Icon IconUnchecked { get { return Resources.Icons.PreDef.CheckBoxUncheckedWin; } }

    public ToolStripMenuItemCheckable() : this(null, false) { }

    public ToolStripMenuItemCheckable(string Text, bool Checked) : base(Text)
    {
      CheckOnClick = true;
      this.Checked = Checked;
      UpdateImage();
    }

    public ToolStripMenuItemCheckable(string Text, bool Checked, EventHandler CheckedChanged) : this(Text, Checked)
    {
      if (CheckedChanged != null) this.CheckedChanged += CheckedChanged;
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
      UpdateImage();
      base.OnCheckedChanged(e);
    }

    private void UpdateImage()
    {
      var ic = Checked ? IconChecked : IconUnchecked;
      Image = ic?.ToBitmap(BaseControl.ToolStripMenuItemIconSize);
    }
  }
}
