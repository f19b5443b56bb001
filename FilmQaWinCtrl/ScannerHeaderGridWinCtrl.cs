/*
 * A two-panel editor for scanner records. The top panel is a property grid that holds one scanner
 * record. The bottom panel is an array grid that mirrors the shared static ScannerHeaderColl, and
 * each panel carries a row of buttons in its label. The add button puts a clone of the edited
 * record into the list, and a double click puts a clone of a listed record back into the editor.
 * The remove button deletes the selected rows, and the open and save buttons send the list through
 * file dialogs whose start folder and filter come from the list's path manager. The list's static
 * CollChanged and DataChangedChanged events refresh the grid and the save button, so the
 * constructor subscribes to them and Dispose unsubscribes.
 */
using BasicsWinCtrl;
using Basics;
using Resources;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// Editor of scanner data: the current scanner on top and the scanner list
  /// (<see cref="ScannerHeaderColl"/>) below, with buttons to add the current scanner to the list,
  /// remove listed scanners and open or save the list. Double clicking a listed scanner copies it
  /// into the editor.
  /// </summary>
  public class ScannerHeaderGridWinCtrl : BaseControl
  {
    /// <summary>
    /// Used in labels, tooltips and status messages, and inside the constant save tooltip, which is
    /// why it has to stay a const.
    /// </summary>
    public const string CollName = "Scanner list";

    /// <summary>
    /// Both stay null until the first open or save click. The title and default extension are set
    /// only when a dialog is created, while the folder and filter are set again on every click.
    /// </summary>
    static OpenFileDialog ScannerHeaderCollFileSelectionDialog_ = null;
    static SaveFileDialog ScannerHeaderCollFileSaveDialog_ = null;

    ButtonWinCtrl bt_AddCurrentToColl;
    ButtonWinCtrl bt_DelSelectedFromColl;
    ButtonWinCtrl bt_OpenCollFile;
    ButtonWinCtrl bt_SaveCollFile;
    ControlArrayWinCtrl ca_HeaderButtons;
    ControlArrayWinCtrl ca_HeaderCollButtons;
    PropertyGridWinCtrl pg_ScannerHeader;
    PropertyArrayGridWinCtrl pag_ScannerHeaderColl;
    SplitContainerWinCtrl sc_ScannerHeader;
    /// <summary>
    /// The plain save icon is kept so that the unsaved overlay is always built from it, never laid
    /// over an image that already carries the cross.
    /// </summary>
    Image bt_SaveCollFile_Image;
    /// <summary>
    /// The base save tooltip. ScannerHeaderColl_DataChangedChanged appends a line about the saved
    /// state to it.
    /// </summary>
    const string bt_SaveCollFile_ToolTip = "Saves '" + CollName + "' to file";

    public ScannerHeaderGridWinCtrl()
    {
      // Same button size and padding as the case data editor.
      var bsize = new Size(36, 36);
      var p = new Padding(2, 2, 2, 2);
      bt_AddCurrentToColl = new ButtonWinCtrl(Icons.PreDef.Plus) { ImagePadding = p, Size = bsize };
      bt_DelSelectedFromColl = new ButtonWinCtrl(Icons.PreDef.Minus) { ImagePadding = p, Size = bsize };
      bt_OpenCollFile = new ButtonWinCtrl(Icons.PreDef.FolderOpen) { ImagePadding = p, Size = bsize };
      // Unlike the other buttons, the save image is kept as a bitmap in a field, so it can be
      // overlaid and restored later.
      bt_SaveCollFile_Image = Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize);
      bt_SaveCollFile = new ButtonWinCtrl(bt_SaveCollFile_Image) { ImagePadding = p, Size = bsize };
      // Each array holds the buttons of one grid label. UpdateControl gives the arrays their size,
      // 36 pixels per button.
      ca_HeaderButtons = new ControlArrayWinCtrl(Orientation.Horizontal, bt_AddCurrentToColl) { SizeAutoAdapt = true, dX = 0, dY = 0, dXYconst = true };
      ca_HeaderCollButtons = new ControlArrayWinCtrl(Orientation.Horizontal, bt_DelSelectedFromColl, bt_OpenCollFile, bt_SaveCollFile) { SizeAutoAdapt = true, dX = 0, dY = 0, dXYconst = true };
      pg_ScannerHeader = new PropertyGridWinCtrl(ca_HeaderButtons);
      pg_ScannerHeader.Label.Text = "Current scanner data";
      pag_ScannerHeaderColl = new PropertyArrayGridWinCtrl(ca_HeaderCollButtons);
      pag_ScannerHeaderColl.Label.Text = CollName;
      sc_ScannerHeader = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Horizontal, pg_ScannerHeader, pag_ScannerHeaderColl);
      Controls_Add(sc_ScannerHeader);
      ToolTip.SetToolTip(bt_AddCurrentToColl, "Adds current scanner data to '" + CollName + "'");
      ToolTip.SetToolTip(bt_DelSelectedFromColl, "Removes selected scanner data from '" + CollName + "'");
      ToolTip.SetToolTip(bt_OpenCollFile, "Opens '" + CollName + "' from file");
      ToolTip.SetToolTip(pag_ScannerHeaderColl.Label, "Double click data row to copy to current scanner data");
      bt_AddCurrentToColl.Click += bt_AddCurrentToColl_Click;
      bt_DelSelectedFromColl.Click += bt_DelSelectedFromColl_Click;
      bt_OpenCollFile.Click += bt_OpenCollFile_Click;
      bt_SaveCollFile.Click += bt_SaveCollFile_Click;
      pag_ScannerHeaderColl.DataGridView.DoubleClick += pag_ScannerHeaderColl_DataGridView_DoubleClick;
      ScannerHeaderColl.CollChanged += ScannerHeaderColl_CollChanged;
      ScannerHeaderColl.DataChangedChanged += ScannerHeaderColl_DataChangedChanged;
      Load += UpdateControl;
      SizeChanged += UpdateControl;
      // The editor starts with an empty record, and the list grid is filled from
      // ScannerHeaderAvailable.
      pg_ScannerHeader.PropertyObjAssign(typeof(ScannerHeader), new ScannerHeader());
      pag_ScannerHeaderColl.PropertyObjArrayAssign(typeof(ScannerHeader), ~ScannerHeaderColl.ScannerHeaderAvailable);
      // Called once by hand so the save button's image and tooltip match the list's state before
      // any change event arrives.
      ScannerHeaderColl_DataChangedChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// Scanner data shown in the editor; null shows an empty scanner.
    /// </summary>
    public ScannerHeader ScannerHeader
    {
      // The cast gives null if the grid holds an object that is not a ScannerHeader.
      get { return pg_ScannerHeader.PropertyObj as ScannerHeader; }
      set
      {
        // Replacing null with an empty record keeps the grid bound to a ScannerHeader after any
        // assignment through this setter.
        if (value == null) value = new ScannerHeader();
        pg_ScannerHeader.PropertyObj = value;
      }
    }

    protected override void Dispose(bool disposing)
    {
      // The list events are static, so an editor that is gone must leave them.
      ScannerHeaderColl.CollChanged -= ScannerHeaderColl_CollChanged;
      ScannerHeaderColl.DataChangedChanged -= ScannerHeaderColl_DataChangedChanged;
      base.Dispose(disposing);
    }

    void UpdateControl(object sender, EventArgs args)
    {
      var bsize = new Size(36, 36);
      // For example, one add button gives an array of 36 x 36, and three list buttons give 108 x
      // 36. This runs on Load and on every resize.
      ca_HeaderButtons.Size = new Size(ca_HeaderButtons.ClientControls.Length * bsize.Width, bsize.Height);
      ca_HeaderCollButtons.Size = new Size(ca_HeaderCollButtons.ClientControls.Length * bsize.Width, bsize.Height);
      sc_ScannerHeader.Size = ClientSize;
    }

    void ScannerHeaderColl_CollChanged(object sender, EventArgs args)
    {
      // Replaces the grid's rows whenever the list content changes, including changes made through
      // another editor, because the event is static.
      pag_ScannerHeaderColl.PropertyObjArray = ScannerHeaderColl.ScannerHeaderAvailable;
    }

    /// <summary>
    /// A grey cross on the save button and a tooltip line tell whether the list is saved.
    /// </summary>
    void ScannerHeaderColl_DataChangedChanged(object sender, EventArgs args)
    {
      string s = bt_SaveCollFile_ToolTip;
      if (ScannerHeaderColl.DataChanged)
      {
        s += "\n'" + CollName + "' is NOT saved yet.";
        // The red cross is converted to a bitmap of the save icon's size and its saturation is set
        // to zero before it is laid over the plain icon.
        bt_SaveCollFile.Image = bt_SaveCollFile_Image.Overlay(Icons.PreDef.OverlayCrossRed.ToBitmap(ToolStripMenuItemIconSize).ToBitmap(bt_SaveCollFile_Image.Size.Stretch(1f)).TransformSaturation(0));
      }
      else
      {
        // A list that is unchanged and empty gets no second tooltip line.
        if (ScannerHeaderColl.Length > 0) s += "\n'" + CollName + "' is saved.";
        bt_SaveCollFile.Image = bt_SaveCollFile_Image;
      }
      ToolTip.SetToolTip(bt_SaveCollFile, s);
    }

    void bt_AddCurrentToColl_Click(object sender, EventArgs e)
    {
      try
      {
        // The record being edited. The list receives a clone, so later edits in the grid leave the
        // listed entry unchanged.
        ScannerHeader sh = ScannerHeader;
        if (sh == null || !sh.IsValid)
        {
          ExceptionRequest("Data not added, scanner data need a product name and a frame size.");
          return;
        }
        // Reaching this line requires a record for which IsValid is true. Otherwise the user gets
        // a message and nothing is added.
        ScannerHeaderColl.Add(sh.Clone() as ScannerHeader);
        ProgressStatusRequest("Scanner '" + sh + "' added to '" + CollName + "'.");
      }
      catch (Exception ex) { ExceptionRequest(GetType().Name + ".bt_AddCurrentToColl_Click: Exception adding scanner data.", ex); }
    }

    void bt_DelSelectedFromColl_Click(object sender, EventArgs e)
    {
      try
      {
        ScannerHeader[] shs = pag_ScannerHeaderColl.PropertyObjRowSelected as ScannerHeader[];
        // A missing or empty selection ends with a status message instead of a call to Remove.
        if (shs == null || shs.Length == 0)
        {
          ProgressStatusRequest("No scanner data are selected for removal.");
          return;
        }
        ScannerHeaderColl.Remove(shs);
        // The count word and the plural suffix both come from the number of removed records.
        ProgressStatusRequest(shs.Length.ToLongString().CapitalizeFirst() + " scanner data set" + shs.Length.IsPlural("s") + " removed from '" + CollName + "'.");
      }
      catch (Exception ex) { ExceptionRequest(GetType().Name + ".bt_DelSelectedFromColl_Click: Exception removing scanner data.", ex); }
    }

    void pag_ScannerHeaderColl_DataGridView_DoubleClick(object sender, EventArgs e)
    {
      try
      {
        // A hit outside the data rows gives a negative row index, and the range check below
        // ignores it, as it does rows beyond the list.
        DataGridView.HitTestInfo hti = pag_ScannerHeaderColl.HitTestMouse();
        ScannerHeader[] shs = ~ScannerHeaderColl.ScannerHeaderAvailable;
        // The list shows the entries in list order, so the row is the index into the list.
        if (hti.RowIndex >= 0 && hti.RowIndex < shs.Length) ScannerHeader = shs[hti.RowIndex].Clone() as ScannerHeader;
      }
      catch (Exception ex) { ExceptionRequest(GetType().Name + ".pag_ScannerHeaderColl_DataGridView_DoubleClick: Exception copying scanner data.", ex); }
    }

    void bt_OpenCollFile_Click(object sender, EventArgs e)
    {
      // The path manager supplies the extension, filter and last directory. Reading them on each
      // click picks up a directory changed elsewhere.
      var pm = ScannerHeaderColl.PathManager;
      if (ScannerHeaderCollFileSelectionDialog_ == null)
        ScannerHeaderCollFileSelectionDialog_ = new OpenFileDialog() { DefaultExt = pm.Ext, CheckFileExists = true, Title = "Load '" + CollName + "'" };
      OpenFileDialog ofd = ScannerHeaderCollFileSelectionDialog_;
      ofd.InitialDirectory = pm.Directory;
      ofd.Filter = pm.Filter;
      // Cancelling the dialog leaves the list untouched.
      if (ofd.ShowDialog() != DialogResult.OK) return;
      try
      {
        // Repaints the control where the closed dialog covered it before the possibly slow load
        // starts.
        Update();
        // The directory is remembered and the count reported only when Access returns true. A
        // false result changes neither.
        if (ScannerHeaderColl.Access(ofd.FileName))
        {
          pm.Directory = Path.GetDirectoryName(ofd.FileName);
          ProgressStatusRequest(ScannerHeaderColl.Length.ToLongString().CapitalizeFirst() + " scanner data records loaded from '" + ofd.FileName + "'.");
        }
      }
      catch (Exception ex) { ExceptionRequest("Exception loading '" + CollName + "' from '" + ofd.FileName + "'.", ex); }
    }

    void bt_SaveCollFile_Click(object sender, EventArgs e)
    {
      var pm = ScannerHeaderColl.PathManager;
      if (ScannerHeaderCollFileSaveDialog_ == null)
        ScannerHeaderCollFileSaveDialog_ = new SaveFileDialog() { DefaultExt = pm.Ext, Title = "Save '" + CollName + "'" };
      SaveFileDialog sfd = ScannerHeaderCollFileSaveDialog_;
      sfd.InitialDirectory = pm.Directory;
      sfd.Filter = pm.Filter;
      // Suggests the list's last file name, or its default database name when none is known, so
      // repeated saves default to the same file.
      sfd.FileName = ScannerHeaderColl.LastKnownFileName != string.Empty ? ScannerHeaderColl.LastKnownFileName : ScannerHeaderColl.DataBaseNameDefault;
      if (sfd.ShowDialog() != DialogResult.OK) return;
      try
      {
        Update();
        // Unlike opening, a successful save does not write the chosen folder back to the path
        // manager.
        if (ScannerHeaderColl.Save(sfd.FileName)) ProgressStatusRequest("'" + CollName + "' saved to '" + sfd.FileName + "'.");
      }
      catch (Exception ex) { ExceptionRequest("Exception saving '" + CollName + "' to '" + sfd.FileName + "'.", ex); }
    }
  }
}
