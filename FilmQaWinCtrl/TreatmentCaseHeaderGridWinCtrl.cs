/*
 * Edits one current treatment case header in a property grid and shows the static
 * TreatmentCaseHeaderColl in an array grid below it, both inside one split container. Buttons,
 * context menus, double clicks and drag and drop move records between the editor and the
 * collection. The collection's Added, Removed and DataChangedChanged events refresh the grid and
 * the save button in every instance, because the collection is shared. Loading, saving and merging
 * go through static file dialogs set up from the collection's PathManager. A Replacing handler
 * attached for a single Add decides what happens when a record's Guid is already in the list.
 * IRecurSerializable stores layout and flags under numbered keys.
 */
using BasicsWinCtrl;
using Basics;
using Resources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// The current header is held by pg_CaseHeader.PropertyObj. The list of headers is the static
  /// TreatmentCaseHeaderColl, so every instance of this control edits the same list.
  /// </summary>
  public class TreatmentCaseHeaderGridWinCtrl : BaseControl, IRecurSerializable
  {
    /// <summary>
    /// Used as the visible label and in every tooltip and status message. It is a const, so
    /// bt_SaveCollFile_ToolTip can be built from it at compile time.
    /// </summary>
    public const string CollName = "Case list";
    /// <summary>
    /// Caps the number of distinct values gathered for one history submenu. The gathering loop
    /// stops after 16 distinct strings, even if the collection holds more headers.
    /// </summary>
    const int HistoryLengthMax = 16;
    /// <summary>
    /// These names are looked up by reflection on TreatmentCaseHeader to get display names and to
    /// find grid rows. They must match real property names.
    /// </summary>
    const string TreatmentHeader_Id_Name = "Id";
    const string TreatmentCaseHeader_Guid_Name = "Guid";
    const string TreatmentCaseHeader_FileName_Name = "LastKnownFileName";
    /// <summary>
    /// Created lazily and shared by all instances. The last selected FileName therefore carries
    /// over from one use to the next.
    /// </summary>
    static OpenFileDialog TreatmentCaseHeaderCollFileSelectionDialog_ = null;
    static public OpenFileDialog TreatmentCaseHeaderCollFileSelectionDialog
    {
      // DefaultExt is set only when the dialog is created. Every later access resets the checks,
      // title, folder and filter from the current PathManager. This lets a directory change made
      // after a load show up the next time the dialog opens.
      get {
        var pm = TreatmentCaseHeaderColl.PathManager;
        if (TreatmentCaseHeaderCollFileSelectionDialog_ == null)
        {
          TreatmentCaseHeaderCollFileSelectionDialog_ = new OpenFileDialog();
          TreatmentCaseHeaderCollFileSelectionDialog_.DefaultExt = pm.Ext;
        }
        TreatmentCaseHeaderCollFileSelectionDialog_.CheckFileExists = true;
        TreatmentCaseHeaderCollFileSelectionDialog_.Multiselect = true;
        TreatmentCaseHeaderCollFileSelectionDialog_.Title = "Load treatment case";
        TreatmentCaseHeaderCollFileSelectionDialog_.InitialDirectory = pm.Directory;
        TreatmentCaseHeaderCollFileSelectionDialog_.Filter = pm.Filter;
        return TreatmentCaseHeaderCollFileSelectionDialog_;
      }
    }

    static SaveFileDialog SaveTreatmentCaseHeaderCollFileDialog_ = null;
    /// <summary>
    /// InitialDirectory and FileName are filled in only when the dialog is created. Later calls
    /// refresh only Title and Filter, so the dialog keeps whatever folder and name the user last
    /// chose.
    /// </summary>
    static public SaveFileDialog SaveTreatmentCaseHeaderCollFileDialog { get {
        var pm = TreatmentCaseHeaderColl.PathManager;
        if (SaveTreatmentCaseHeaderCollFileDialog_ == null)
        {
          SaveTreatmentCaseHeaderCollFileDialog_ = new SaveFileDialog();
          SaveTreatmentCaseHeaderCollFileDialog_.InitialDirectory = pm.Directory;
          // The first suggested name is the collection's last known file if there is one, else the
          // default base name "FilmQACaseColl".
          if (TreatmentCaseHeaderColl.LastKnownFileName != string.Empty) SaveTreatmentCaseHeaderCollFileDialog_.FileName = TreatmentCaseHeaderColl.LastKnownFileName;
          else SaveTreatmentCaseHeaderCollFileDialog_.FileName = "FilmQACaseColl";
        }
        SaveTreatmentCaseHeaderCollFileDialog_.Title = "Save 'Case list'";
        SaveTreatmentCaseHeaderCollFileDialog_.Filter = pm.Filter;
        return SaveTreatmentCaseHeaderCollFileDialog_;
      } }
    /// <summary>
    /// Bitmaps of these icons are kept as base images. The image-update methods draw overlays on
    /// these originals each time, so crosses never pile up on an already overlaid image.
    /// </summary>
    static Icon TreatmentCaseHeaderIcon = Icons.PreDef.Radiation;
    Image bt_SaveCollFile_Image;
    Image bt_ShowCaseHeader_Image;
    static Icon TreatmentCaseHeaderCollIcon = Icons.PreDef.RadiationMultiple;
    Image bt_ShowCaseHeaderColl_Image;
    /// <summary>
    /// Passes null, which the main overload replaces with a fresh ExceptionCollector.
    /// </summary>
    public static bool TreatmentCaseHeaderCollFileSaveDialog(Control sender)
    {
      return TreatmentCaseHeaderCollFileSaveDialog(sender, (ExceptionCollector)null);
    }
    /// <summary>
    /// Writes a status text into the host form if it is a FormFromControl, then shows the save
    /// dialog. On OK it saves the collection to the chosen file. It returns true only when Save
    /// finishes without an exception; Cancel or a caught exception returns false. FindForm is
    /// called on sender before anything else, so callers pass a live control.
    /// </summary>
    public static bool TreatmentCaseHeaderCollFileSaveDialog(Control sender, ExceptionCollector ec)
    {
      if (ec == null) ec = new ExceptionCollector();
      Form frm = sender.FindForm();
      if (frm is FormFromControl) (frm as FormFromControl).StatusLabel_Text = "Accessing file dialog ...";
      SaveFileDialog sfd = SaveTreatmentCaseHeaderCollFileDialog;
      {
        if (sfd.ShowDialog() == DialogResult.OK)
          try { if (sender != null) sender.Update();
            TreatmentCaseHeaderColl.Save(sfd.FileName);
            return true;
          }
          catch (Exception e) { ec.ExceptionRequest("TreatmentObjectContainerWinCtrl.TreatmentCaseHeaderCollFileSaveDialog: Exception savinge treatment header collection.", e); }
      }
      return false;
    }
    static InputDialog TreatmentHeaderSelectionDialog_;
    /// <summary>
    /// Builds one shared modal dialog around a TreatmentHeaderGridWinCtrl, with its editor shown
    /// and its collection hidden. Later calls reuse it. Each call copies settings from sender,
    /// shows the dialog, and returns the chosen TreatmentHeader, or null for any result other than
    /// OK.
    /// </summary>
    static TreatmentHeader TreatmentHeaderSelectionDialog(Control sender)
    {
      TreatmentHeaderGridWinCtrl thwc = null;
      DialogResult dr;
      if (TreatmentHeaderSelectionDialog_ == null)
      {
        var frm = sender.FindForm();
        thwc = new TreatmentHeaderGridWinCtrl();
        thwc.ShowTreatmentHeaderEditor = true;
        thwc.ShowTreatmentHeaderColl = false;
        TreatmentHeaderSelectionDialog_ = new InputDialog(thwc);
        TreatmentHeaderSelectionDialog_.FormBorderStyle = FormBorderStyle.SizableToolWindow;
        // The size comes from the owning form's size through Stretch(0.95f), and the dialog takes
        // the form's icon. Without a form a fixed 300 by 200 is used.
        if (frm != null)
        {
          TreatmentHeaderSelectionDialog_.Size = frm.Size.Stretch(0.95f);
          TreatmentHeaderSelectionDialog_.Icon = frm.Icon;
        }
        else TreatmentHeaderSelectionDialog_.Size = new Size(300, 200);
      }
      TreatmentHeaderSelectionDialog_.CopyFrom(sender);
      // Read back from the dialog on every call, because thwc is assigned only in the branch that
      // creates the dialog.
      thwc = TreatmentHeaderSelectionDialog_.InputWinCtrl.ClientControl as TreatmentHeaderGridWinCtrl;
      dr = TreatmentHeaderSelectionDialog_.ShowDialog();
      if (dr != DialogResult.OK) return null;
      return thwc.TreatmentHeader;
    }
		/// <summary>
		/// Builds the buttons, the two button bars, both grids, the split container and the hidden
		/// Id combo box, and wires all events. It ends by giving the editor a placeholder header
		/// and the collection grid the current records.
		/// </summary>
		public TreatmentCaseHeaderGridWinCtrl()
		{
      // All buttons are 36 by 36 pixels with 2-pixel image padding. UpdateControl uses the same 36
      // when it sizes the bars.
      var bsize = new Size(36, 36);
      var p = new Padding(2, 2, 2, 2);
      bt_AddCurrentToColl = new ButtonWinCtrl(Icons.PreDef.Plus);
      bt_AddCurrentToColl.ImagePadding = p;
      bt_AddCurrentToColl.Size = bsize;
      bt_DelSelectedFromColl = new ButtonWinCtrl(Icons.PreDef.Minus);
      bt_DelSelectedFromColl.ImagePadding = p;
      bt_DelSelectedFromColl.Size = bsize;
      bt_RenewTreatmentCaseHeader = new ButtonWinCtrl(Icons.PreDef.New1);
      bt_RenewTreatmentCaseHeader.ImagePadding = p;
      bt_RenewTreatmentCaseHeader.Size = bsize;
      bt_OpenCollFile = new ButtonWinCtrl(Icons.PreDef.FolderOpen);
      bt_OpenCollFile.ImagePadding = p;
      bt_OpenCollFile.Size = bsize;
      bt_SaveCollFile_Image = Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize);
      bt_SaveCollFile = new ButtonWinCtrl(bt_SaveCollFile_Image);
      bt_SaveCollFile.ImagePadding = p;
      bt_SaveCollFile.Size = bsize;
      bt_NewColl = new ButtonWinCtrl(Icons.PreDef.New1);
      bt_NewColl.ImagePadding = p;
      bt_NewColl.Size = bsize;
      bt_ShowCaseHeader_Image = TreatmentCaseHeaderIcon.ToBitmap(ToolStripMenuItemIconSize);
      bt_ShowCaseHeader = new ButtonWinCtrl(bt_ShowCaseHeader_Image);
      bt_ShowCaseHeader.ImagePadding = p;
      bt_ShowCaseHeader.Size = bsize;
      bt_ShowCaseHeaderColl_Image = TreatmentCaseHeaderCollIcon.ToBitmap(ToolStripMenuItemIconSize);
      bt_ShowCaseHeaderColl = new ButtonWinCtrl(bt_ShowCaseHeaderColl_Image);
      bt_ShowCaseHeaderColl.ImagePadding = p;
      bt_ShowCaseHeaderColl.Size = bsize;
      // The show-collection toggle sits on the editor's bar and the show-editor toggle sits on the
      // collection's bar. A hidden panel can therefore be shown again from the panel that is still
      // visible.
      ca_HeaderButtons = new ControlArrayWinCtrl(Orientation.Horizontal, bt_RenewTreatmentCaseHeader, bt_AddCurrentToColl, bt_ShowCaseHeaderColl) { SizeAutoAdapt = true, dX = 0, dY=0, dXYconst = true };
      ca_HeaderCollButtons = new ControlArrayWinCtrl(Orientation.Horizontal, bt_NewColl, bt_DelSelectedFromColl, bt_OpenCollFile, bt_SaveCollFile, bt_ShowCaseHeader) { SizeAutoAdapt = true, dX = 0, dY=0, dXYconst = true };
      // Each grid is built around its button bar. ShowButtonBars later attaches or detaches these
      // bars through LabelCounterControl.
      pg_CaseHeader = new PropertyGridWinCtrl(ca_HeaderButtons);
      pg_CaseHeader.Label.Text = "Current case data";
      pg_CaseHeader.LabelCounterWinCtrl_AssignLabelHeight = false;
      pg_CaseHeader.LabelCounterWinCtrl_dY = 2;
      pg_CaseHeader.AllowDrop = true;
      pg_CaseHeader.DataGridView.AllowUserToOrderColumns = false;
      pag_CaseHeaderColl = new PropertyArrayGridWinCtrl(ca_HeaderCollButtons);
      pag_CaseHeaderColl.Label.Text = CollName;
      pag_CaseHeaderColl.LabelCounterWinCtrl_AssignLabelHeight = false;
      pag_CaseHeaderColl.LabelCounterWinCtrl_dY = 2;
      // The editor is Panel1 and the collection is Panel2. ShowTreatmentCaseHeaderEditor and
      // ShowTreatmentCaseHeaderColl rely on this when they set HidePanel1 and HidePanel2.
      sc_CaseHeader = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Horizontal, pg_CaseHeader, pag_CaseHeaderColl);
      // The combo box starts hidden and is a direct child of this control. The editor grid's
      // MouseMove handler places it over the Id value cell and shows it.
      cb_HeaderSelector = new ComboBox();
      cb_HeaderSelector.DropDownStyle = ComboBoxStyle.DropDownList;
      cb_HeaderSelector.Visible = false;
      Controls_Add(cb_HeaderSelector);
      Controls_Add(sc_CaseHeader);
      ToolTip.SetToolTip(bt_AddCurrentToColl, "Adds current case data to '" + CollName + "'");
      ToolTip.SetToolTip(bt_OpenCollFile, "Opens '" + CollName + "' from file");
      ToolTip.SetToolTip(bt_NewColl, "Starts new '" + CollName + "' (clears current list)");
      ToolTip.SetToolTip(bt_DelSelectedFromColl, "Removes selected case data from '" + CollName + "'.\nDoes not delete any case data saved on disk.");
      ToolTip.SetToolTip(bt_RenewTreatmentCaseHeader, "Renews case data origination information");
      ToolTip.SetToolTip(bt_ShowCaseHeader, "Shows or hides case data editor");
      ToolTip.SetToolTip(bt_ShowCaseHeaderColl, "Shows or hides '" + CollName + "'");
      ToolTip.SetToolTip(pag_CaseHeaderColl.Label, "Double click data row to copy to current case data set");
      ToolTip.SetToolTip(pg_CaseHeader.Label, "Enter case data, then copy to '" + CollName + "' using '+' button");
      // Called once by hand so the save button's image and tooltip match the collection's saved
      // state before any change event fires.
      TreatmentCaseHeaderColl_DataChangedChanged(this, EventArgs.Empty);
      Load += new EventHandler(UpdateControl);
      SizeChanged += new EventHandler(UpdateControl);
      ForeColorChanged += new EventHandler(UpdateColor);
      BackColorChanged += new EventHandler(UpdateColor);
      SystemColorsChanged += new EventHandler(UpdateColor);
      FontChanged += new EventHandler(UpdateFont);
      FontLabelChanged += new EventHandler(UpdateFont);
      bt_OpenCollFile.Click += new System.EventHandler(bt_OpenCollFile_Click);
      bt_SaveCollFile.Click += new System.EventHandler(bt_SaveCollFile_Click);
      bt_NewColl.Click += new System.EventHandler(bt_NewColl_Click);
      bt_DelSelectedFromColl.Click += new System.EventHandler(bt_DelSelectedFromColl_Click);
      bt_ShowCaseHeader.Click += new System.EventHandler(bt_ShowCaseHeader_Click);
      bt_ShowCaseHeaderColl.Click += new System.EventHandler(bt_ShowCaseHeaderColl_Click);
      bt_AddCurrentToColl.Click += new EventHandler(bt_AddCurrentToColl_Click);
      bt_RenewTreatmentCaseHeader.Click += new System.EventHandler(bt_RenewTreatmentCaseHeader_Click);
      cb_HeaderSelector.SelectedIndexChanged += new EventHandler(cb_HeaderSelector_SelectedIndexChanged);
      pg_CaseHeader.DragEnter += new System.Windows.Forms.DragEventHandler(pg_CaseHeader_DragEnter);
      pg_CaseHeader.DragDrop += new System.Windows.Forms.DragEventHandler(pg_CaseHeader_DragDrop);
      pg_CaseHeader.MouseDown += new System.Windows.Forms.MouseEventHandler(pg_CaseHeader_MouseDown_StartDraging);
      pg_CaseHeader.DataGridView.MouseMove += new System.Windows.Forms.MouseEventHandler(pg_CaseHeader_DataGridView_MouseMove);
      pag_CaseHeaderColl.DataGridView.DoubleClick += new EventHandler(pag_HeaderColl_DataGridView_DoubleClick);
      pag_CaseHeaderColl.Label.Click += new EventHandler(pag_CaseHeaderColl_Label_Click);
      pag_CaseHeaderColl.DataGridView.Click += new EventHandler(pag_CaseHeaderColl_DataGridView_Click);
      pg_CaseHeader.Label.Click += new EventHandler(pg_CaseHeader_Label_Click);
      pg_CaseHeader.DataGridView.Click += new EventHandler(pg_CaseHeader_DataGridView_Click);
      // When the hovered cell holds the display name of the Id property, the tooltip becomes that
      // property's description plus hints for picking a patient.
      pg_CaseHeader.ToolTipChanging += (sender, args) =>
      {
        var val = args.Cell.Value;
        if (val is string)
        {
          if ((val as string).CompareTo(typeof(TreatmentCaseHeader).GetPropertyDisplayName(TreatmentHeader_Id_Name)) == 0)
          {
            args.ToolTipText = typeof(TreatmentCaseHeader).GetPropertyDescription(TreatmentHeader_Id_Name)
              + "\n'Right click' to select from list of recent patients\nDouble click to display selection dialog";
          }
        }
      };
      // These handlers are attached to the static collection. An add or removal made anywhere
      // therefore refreshes this instance's grid and status line.
      TreatmentCaseHeaderColl.Added += (object sender, TreatmentCaseHeaderEventArgs args) =>
      {
        ProgressStatusRequest("Added case data " + TreatmentCaseHeader_ToString(args.TreatmentCaseHeader) + " to '" + CollName + "'");
        pag_CaseHeaderColl.PropertyObjArray = TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable;
      };
      TreatmentCaseHeaderColl.Removed += (object sender, TreatmentCaseHeaderArrayEventArgs args) =>
      {
        // One removed record is named in the message; any other count is reported as a number.
        if (args.TreatmentCaseHeaderArray.Length == 1) ProgressStatusRequest("Removed case data " + TreatmentCaseHeader_ToString(args.TreatmentCaseHeaderArray[0]) + " from '" + CollName + "'");
        else ProgressStatusRequest("Removed " + args.TreatmentCaseHeaderArray.Length.ToLongString() + " case data sets from '" + CollName + "'");
        pag_CaseHeaderColl.PropertyObjArray = TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable;
      };
      TreatmentCaseHeaderColl.DataChangedChanged += TreatmentCaseHeaderColl_DataChangedChanged;
      pag_CaseHeaderColl.ContextMenuStrip_Opening += pag_HeaderColl_ContextMenuStrip_Opening;
      pg_CaseHeader.ContextMenuStrip_Opening += pg_Header_ContextMenuStrip_Opening;
      UpdateFont();
      UpdateColor();
      bt_ShowCaseHeader_ImageUpdate();
      bt_ShowCaseHeaderColl_ImageUpdate();
      pg_CaseHeader.PropertyFormatterFromValue = PropertyFormatterFromValue;
      pag_CaseHeaderColl.PropertyFormatterFromValue = PropertyFormatterFromValue;
      // The editor starts with the TreatmentCaseHeader.Null placeholder. The collection grid is
      // given a copy of the available records made with ToArray.
      pg_CaseHeader.PropertyObjAssign(typeof(TreatmentCaseHeader), FilmQaWinCtrl.TreatmentCaseHeader.Null);
      pag_CaseHeaderColl.PropertyObjArrayAssign(typeof(TreatmentCaseHeader), TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable.ToArray());
      // Must run after the editor has an object, because it reads TreatmentCaseHeader.Id.
      UpdateHeaderSelector();
		}
    #region IRecurSerializable Members
    /// <summary>
    /// Keys are the prefix plus "_" and a number: 1 to 3 for the child controls, 11 and 12 for the
    /// flags. For example, prefix "Ctrl" gives "Ctrl_1" through "Ctrl_12". SetObjectData must read
    /// the same keys, so a new value needs a new number in both methods.
    /// </summary>
    public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    { prefix += "_";
      pg_CaseHeader.GetObjectData(prefix + 1, info, context);
      pag_CaseHeaderColl.GetObjectData(prefix + 2, info, context);
      sc_CaseHeader.GetObjectData(prefix + 3, info, context);
      info.AddValue(prefix + 11, MergeCollectionsWhenLoading);
      info.AddValue(prefix + 12, ShowButtonBars_);
    }
    /// <summary>
    /// Layout is suspended while the grids and splitter restore, so the control lays itself out
    /// once. ShowButtonBars is set through its property, not the field, so the bar attachment is
    /// rebuilt.
    /// </summary>
    public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    { prefix += "_";
      SuspendLayout();
      pg_CaseHeader.SetObjectData(prefix + 1, info, context);
      pag_CaseHeaderColl.SetObjectData(prefix + 2, info, context);
      sc_CaseHeader.SetObjectData(prefix + 3, info, context);
      MergeCollectionsWhenLoading = info.GetBoolean(prefix + 11);
      ShowButtonBars = info.GetBoolean(prefix + 12);
      ResumeLayout(); 
    }
    #endregion   
    /// <summary>
    /// When true, loading skips the prompt about discarding changes and merges the file's records
    /// into the current ones. It is toggled from the collection grid's context menu and stored
    /// under key 12's neighbour, 11.
    /// </summary>
    public bool MergeCollectionsWhenLoading = false;
    /// <summary>
    /// The getter returns null if the grid holds something that is not a TreatmentCaseHeader. The
    /// setter turns null into the Null placeholder, so the grid always has an object. It raises
    /// TreatmentCaseHeaderChanged on every assignment, even when the same object is assigned again.
    /// </summary>
    public TreatmentCaseHeader TreatmentCaseHeader { 
      get { return pg_CaseHeader.PropertyObj as TreatmentCaseHeader; } 
      set {
        if (value == null) value = FilmQaWinCtrl.TreatmentCaseHeader.Null; 
        pg_CaseHeader.PropertyObj = value;
        if (TreatmentCaseHeaderChanged != null) TreatmentCaseHeaderChanged(this, EventArgs.Empty);
      } 
    }
    public event EventHandler TreatmentCaseHeaderChanged;
    /// <summary>
    /// Maps to Panel1 not being hidden. No event fires when the value does not change. The toggle
    /// button's image is refreshed by its click handler, not by this setter.
    /// </summary>
    public bool ShowTreatmentCaseHeaderEditor { 
      get { return !sc_CaseHeader.HidePanel1; } 
      set {
        if (sc_CaseHeader.HidePanel1 == !value) return; 
        sc_CaseHeader.HidePanel1 = !value; 
        if (ShowTreatmentCaseHeaderEditorChanged != null) ShowTreatmentCaseHeaderEditorChanged(this, EventArgs.Empty);
      } 
    }
    public event EventHandler ShowTreatmentCaseHeaderEditorChanged;
    /// <summary>
    /// The same pattern for Panel2, which holds the collection grid.
    /// </summary>
    public bool ShowTreatmentCaseHeaderColl {
      get { return !sc_CaseHeader.HidePanel2; } 
      set {
        if (sc_CaseHeader.HidePanel2 == !value) return; 
        sc_CaseHeader.HidePanel2 = !value; 
        if (ShowTreatmentCaseHeaderCollChanged != null) ShowTreatmentCaseHeaderCollChanged(this, EventArgs.Empty);
      } 
    }
    public event EventHandler ShowTreatmentCaseHeaderCollChanged;
    /// <summary>
    /// When true, both bars lose their border and are attached to their grids as label counter
    /// controls. When false, they are detached, and clicking a label or an empty area opens them in
    /// a floating dialog instead. The change event is raised after InvokeSmart has been given the
    /// work.
    /// </summary>
    public bool ShowButtonBars { get { return ShowButtonBars_; } 
      set {
        if (ShowButtonBars_ == value) return;
        ShowButtonBars_ = value;
        InvokeSmart((s, e) =>
        {
          if (ShowButtonBars_)
          {
            ca_HeaderButtons.BorderStyle = BorderStyle.None;
            ca_HeaderCollButtons.BorderStyle = BorderStyle.None;
            pag_CaseHeaderColl.LabelCounterControl = ca_HeaderCollButtons;
            pg_CaseHeader.LabelCounterControl = ca_HeaderButtons;
          }
          else
          {
            pag_CaseHeaderColl.LabelCounterControl = null;
            pg_CaseHeader.LabelCounterControl = null;
          }
        });
        if (ShowButtonBarsChanged != null) ShowButtonBarsChanged(this, EventArgs.Empty);
      }
    }
    public event EventHandler ShowButtonBarsChanged;
    /// <summary>
    /// The DoB property is shown as a short date. Its value is cast straight to DateTime, so DoB
    /// must hold a DateTime. All other properties go to the shared formatter.
    /// </summary>
    protected virtual string PropertyFormatterFromValue(Type PropertyType, string PropertyName, object ValueFrom)
    { 
      if (PropertyName == "DoB") return (((DateTime)ValueFrom)).ToShortDateString();
      return BasicsWinCtrl.ClassExtensions.FormatterToString(PropertyType, PropertyName, ValueFrom);
  	}
    void UpdateControl(object sender, EventArgs args) { UpdateControl(); }
    /// <summary>
    /// Runs on Load and on SizeChanged. Each bar's width is the button count times (36 + dX) minus
    /// one dX. For the three-button header bar that is 108 + 2*dX. The split container then fills
    /// the client area.
    /// </summary>
    void UpdateControl() 
    {
      var bsize = new Size(36, 36);
      ca_HeaderButtons.Size = new Size(ca_HeaderButtons.ClientControls.Length * (bsize.Width + dX) - dX, bsize.Height);
      ca_HeaderCollButtons.Size = new Size(ca_HeaderCollButtons.ClientControls.Length * (bsize.Width + dX) - dX, bsize.Height);
      sc_CaseHeader.Size = ClientSize;
    }
    void UpdateColor(object sender, EventArgs args) { UpdateColor(); }
    void UpdateColor() { 
    }
    void UpdateFont(object sender, EventArgs args) { UpdateFont(); }
    /// <summary>
    /// Only these two buttons take FontLabel.
    /// </summary>
    void UpdateFont() { 
      bt_OpenCollFile.Font = FontLabel;
      bt_AddCurrentToColl.Font = FontLabel;
    }
    bool ShowButtonBars_ = true;
    /// <summary>
    /// Guard for UpdateHeaderSelector. Clearing, refilling and selecting in the combo box fire
    /// SelectedIndexChanged, and this flag makes that handler ignore those calls instead of writing
    /// into the current header.
    /// </summary>
    bool UpdateHeaderSelectorActive = false;
    /// <summary>
    /// Fills the combo box with the available TreatmentHeaders and selects the current Id. If the
    /// Id is not in the list, it is inserted at the top and selected, so the combo box always shows
    /// the current Id. In this class it runs only from the constructor, so the list reflects
    /// TreatmentHeaderColl at that moment.
    /// </summary>
    void UpdateHeaderSelector()
    { if (UpdateHeaderSelectorActive) return;
      UpdateHeaderSelectorActive = true;
      try
      { cb_HeaderSelector.Items.Clear();
        TreatmentHeader[] ths = TreatmentHeaderColl.TreatmentHeaderAvailable;
        cb_HeaderSelector.Items.AddRange(ths);
        var pos = cb_HeaderSelector.Items.IndexOf(TreatmentCaseHeader.Id);
        if (pos < 0)
        { pos = 0;
          cb_HeaderSelector.Items.Insert(0, TreatmentCaseHeader.Id);
        }
        cb_HeaderSelector.SelectedIndex = pos;
      }
      finally { UpdateHeaderSelectorActive = false; }
    }
    /// <summary>
    /// The image is rebuilt from the stored base image each time. A shown editor gets the plain
    /// image; a hidden one gets the red-cross overlay passed through TransformSaturation(0).
    /// </summary>
    void bt_ShowCaseHeader_ImageUpdate()
    {
      if (ShowTreatmentCaseHeaderEditor) 
        bt_ShowCaseHeader.Image = bt_ShowCaseHeader_Image;
      else
        bt_ShowCaseHeader.Image = bt_ShowCaseHeader_Image.Overlay(Icons.PreDef.OverlayCrossRed.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(0));
    }
    void bt_ShowCaseHeaderColl_ImageUpdate()
    {
      if (ShowTreatmentCaseHeaderColl)
        bt_ShowCaseHeaderColl.Image = bt_ShowCaseHeaderColl_Image;
      else
        bt_ShowCaseHeaderColl.Image = bt_ShowCaseHeaderColl_Image.Overlay(Icons.PreDef.OverlayCrossRed.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(0));
    }
    /// <summary>
    /// Only when the bars are not attached to the grids. The bar then opens in a modal floating
    /// dialog at the mouse position.
    /// </summary>
    void pag_CaseHeaderColl_FloatButtons()
    {  
      if(!ShowButtonBars)  new ControlToFloatDialog(ca_HeaderCollButtons, 2, Control.MousePosition, ContentAlignment.MiddleCenter).ShowDialog();
    }
    void pg_CaseHeader_FloatButtons()
    {
      if (!ShowButtonBars) new ControlToFloatDialog(ca_HeaderButtons, 2, Control.MousePosition, ContentAlignment.MiddleCenter).ShowDialog();
    }
    /// <summary>
    /// Produces "LastName, FirstName - Site on &lt;short date&gt; &lt;short time&gt;" from
    /// LastChange. It reads th.Id directly, so th and its Id must not be null.
    /// </summary>
    public static string TreatmentCaseHeader_ToString(TreatmentCaseHeader th)
    { return th.Id.PatientLastName + ", " + th.Id.PatientFirstName 
        + " - " + th.Site + " on " + th.LastChange.ToShortDateString() + " " + th.LastChange.ToShortTimeString();
    }
    /// <summary>
    /// Attaches the caller's conflict handler only for this one Add and always removes it in
    /// finally. Each caller's override policy therefore applies only to its own record, even if Add
    /// throws. After an exception the grid is reloaded so it matches the collection again.
    /// </summary>
    void TreatmentCaseHeaderCollAdd(TreatmentCaseHeader th, TreatmentCaseHeaderReplaceEventHandler Replacing)
    {
      TreatmentCaseHeaderColl.Replacing += Replacing;
      try
      {
        TreatmentCaseHeaderColl.Add(th);
      }
      catch (Exception e)
      {
        ExceptionRequest(".TreatmentCaseHeaderColl_Add: Exception adding treatment header '" + th + "'.", e);
        pag_CaseHeaderColl.PropertyObjArray = TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable;
      }
      finally { TreatmentCaseHeaderColl.Replacing -= Replacing; }
    }
    /// <summary>
    /// The full type name is the named data format looked for in drag and drop.
    /// </summary>
    public static readonly string DataFormats_TreatmentCaseHeader = typeof(TreatmentCaseHeader).FullName;
    /// <summary>
    /// Refuses to save an empty collection. Otherwise it shows the save dialog. The status message
    /// is built from LastKnownFileName after the save, split into file name and folder.
    /// </summary>
    bool TreatmentCaseHeaderCollFileSave(bool Browse)
    {
      if (TreatmentCaseHeaderColl.Length == 0)
      { ExceptionRequest("'" + CollName.CapitalizeFirst() + "' is empty and does not need to be saved.");
        return false; }
      var saved = TreatmentCaseHeaderCollFileSaveDialog(this);
      if (saved) ProgressStatusRequest("'" + Path.GetFileNameWithoutExtension(TreatmentCaseHeaderColl.LastKnownFileName) 
        + "' case data collection saved to foleder '" + Path.GetDirectoryName(TreatmentCaseHeaderColl.LastKnownFileName) + "'.");
      else ProgressStatusRequest("'" + CollName.CapitalizeFirst() + "' was NOT saved.");
      return saved;
    }
    /// <summary>
    /// Unless merging, it asks before discarding unsaved changes, defaulting to Cancel. It then
    /// picks a file name, optionally through the open dialog, and loads it. The loaded file's
    /// folder becomes the PathManager directory, so the next dialogs open there. It returns true
    /// after a load and grid refresh, and false on cancel or on a caught exception.
    /// </summary>
    bool TreatmentCaseHeaderCollFileLoad(bool Browse)
    {
      string FileName;
      if (TreatmentCaseHeaderColl.DataChanged && !MergeCollectionsWhenLoading)
      {
        if (MessageBox.Show("Current '" + CollName + "' includes changes.\n" +
          "Discard these changes?\n \n'Ok' to discard changes of current collection and continue loading procedure, \n'Cancel' to cancel loading procedure.",
     "Discard changes",
     MessageBoxButtons.OKCancel,
      MessageBoxIcon.Warning,
      MessageBoxDefaultButton.Button2,
      MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Cancel) return false;
      }
      // Starts from the collection's last known file, or from the default name inside the
      // PathManager's path.
      FileName = TreatmentCaseHeaderColl.LastKnownFileName;
      if (FileName == string.Empty) FileName = TreatmentCaseHeaderColl.PathManager.Path("FilmQACaseColl");
      if (Browse)
      {
        ProgressStatusRequest("Accessing file dialog ...");
        OpenFileDialog ofd = TreatmentCaseHeaderCollFileSelectionDialog;
        // The name is filled in only while the dialog has none; after that the user's previous
        // choice is kept. Only ofd.FileName is read, so one file is loaded even if several are
        // selected.
        if (ofd.FileName == string.Empty) ofd.FileName = FileName;
        if (ofd.ShowDialog() != DialogResult.OK) return false;
        // Refresh repaints the control where the dialog was before the possibly slow load begins.
        FileName = ofd.FileName; this.Refresh();
      }
      try
      {
        // Taken before Access so that, when merging, the records shown before the load can be put
        // back.
        var chold = TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable;
        ProgressStatusRequest("Loading ...");
        TreatmentCaseHeaderColl.Access(FileName);
        TreatmentCaseHeaderColl.PathManager.Directory = Path.GetDirectoryName(FileName);
        ProgressStatusRequest(TreatmentCaseHeaderColl.Length.ToLongString().CapitalizeFirst() 
          + " case data records loaded from '" + FileName  + "'.");
        var chnew = TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable;
        if (MergeCollectionsWhenLoading)
        {
          // The old records are made current again and the file's records are merged into them.
          TreatmentCaseHeaderColl.Clear();
          // The previous records are re-added from last to first, using the overload with a second
          // argument of true.
          for (int i = chold.Length - 1; i >= 0; i--)
            TreatmentCaseHeaderColl.Add(chold[i], true);
          TreatmentCaseHeaderCollMergeData(chnew);
        }
        pag_CaseHeaderColl.PropertyObjArray = TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable;
        return true;
      }
      catch (Exception e)
      {
        ExceptionRequest("Exception loading treatment header from '" + FileName + "'.", e);
      }
      return false;
    }
    /// <summary>
    /// Refuses when the list is already empty. If there are unsaved changes it asks first,
    /// defaulting to Cancel. It then clears the list and reloads the grid.
    /// </summary>
    bool TreatmentCaseHeaderCollNew()
    {
      if (TreatmentCaseHeaderColl.Length == 0)
      {
        ExceptionRequest("'" + CollName + "' is already empty");
        return false;
      }
      if (TreatmentCaseHeaderColl.DataChanged)
      {
        if (MessageBox.Show("Current '" + CollName + "' includes changes.\nDiscard these changes?\n \n'Ok' to discard changes of current '" + CollName + "' and start a new list, \n'Cancel' to cancel procedure.",
         "Discard changes",
         MessageBoxButtons.OKCancel,
          MessageBoxIcon.Warning,
          MessageBoxDefaultButton.Button2,
          MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Cancel)
        {
          return false;
        }
      }
      TreatmentCaseHeaderColl.Clear();
      pag_CaseHeaderColl.PropertyObjArray = TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable;
      return true;
    }
    /// <summary>
    /// Adds each given record through TreatmentCaseHeaderCollAdd. The Replacing callback settles
    /// Guid conflicts from the sticky SkipAll and OverrideAll flags, or else asks the user. One
    /// multi-button dialog is built at the first conflict that needs a question and is reused. A
    /// progress bar is used only when there is more than one record.
    /// </summary>
    void TreatmentCaseHeaderCollMergeData(TreatmentCaseHeader[]th_merge)
    {
      if (th_merge.Length == 0) return;
      var pea = new ProgressEventArgs("Merging ...", 0, th_merge.Length);
      // With a single record only the status text is shown. For example, 5 records give a bar from
      // 0 to 5.
      pea.UseProgressBar = th_merge.Length > 1;
      ProgressStatusRequest(pea);
      InputMultiButtonDialog dlg = null;
      bool SkipAll = false;
      bool OverrideAll = false;
      bool Cancelled = false;
      int Ovveriden = 0, Skipped = 0, Copied = 0;
      for (int i = 0; i < th_merge.Length; i++)
      {
        TreatmentCaseHeaderCollAdd(th_merge[i], (s, e) =>
        {
          if (SkipAll) { e.Replace = false; Skipped++; }
          else if (OverrideAll) { e.Replace = true; Ovveriden++; }
          else
          {
            if (dlg == null)
            {
              dlg = new InputMultiButtonDialog(null, string.Empty, new string[] { "Override", "Override all", "Skip", "Skip all", "Cancel" });
              dlg.Text = "Merging case data";
              // The width fits five buttons, each counted as ButtonSize.Width plus dX plus the
              // dialog's horizontal padding, with a floor of 100. For example, a button width of
              // 80 with the other two terms adding up to 12 gives 5 * 92 = 460.
              dlg.Size = dlg.SizeFromClientWidth(Math.Max(100, 5 * (dlg.InputMultiButtonWinCtrl.ButtonSize.Width + dlg.InputMultiButtonWinCtrl.dX + dlg.Padding.Horizontal)));
              dlg.InputMultiButtonWinCtrl.ButtonWidthMaximize = true;
              // Each button records its choice in the shared flags and counters and closes the
              // dialog. "Override all" and "Skip all" set one sticky flag and clear the other, so
              // later conflicts are settled without asking.
              dlg.InputMultiButtonWinCtrl.ButtonClick += (ss, ee) =>
              {
                switch ((ss as Button).Text)
                {
                  case "Cancel": Cancelled = true; e.Replace = false; break;
                  case "Override": e.Replace = true; Ovveriden++; break;
                  case "Override all": e.Replace = true; Ovveriden++; OverrideAll = true; SkipAll = false; break;
                  case "Skip": e.Replace = false; Skipped++; break;
                  case "Skip all": e.Replace = false; Skipped++; OverrideAll = false; SkipAll = true; break;
                }
                dlg.Close();
              };
            }
            // The text and tooltips are rewritten at every conflict, so the dialog always names
            // the record read from the file and the record already in the list.
            dlg.InputMultiButtonWinCtrl.Text = "Case data with guid = '" + e.TreatmentCaseHeaderExcisting.Guid.ToString() + "' already exist.\n\n"
            + " Read from file:  " + TreatmentCaseHeader_ToString(e.TreatmentCaseHeaderNew) + ",\n"
            + " Existing in list:  " + TreatmentCaseHeader_ToString(e.TreatmentCaseHeaderExcisting) + ".\n";
            dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Override"), "Overrides existing data in '" + CollName
              + "', takes " + TreatmentCaseHeader_ToString(e.TreatmentCaseHeaderNew) + ".");
            dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Override all"), "Overrides always existing data in '" + CollName
              + "', takes read data.");
            dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Skip"), "Skips read data set and keeps existing data in '" + CollName
              + "', takes " + TreatmentCaseHeader_ToString(e.TreatmentCaseHeaderExcisting) + ".");
            dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Skip all"), "Skips always read data and keeps existing data in '" + CollName + "'.");
            dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Cancel"), "Cancels data merging process.");
            // ShowDialog blocks inside the Replacing callback until a button closes the dialog, so
            // Add waits for the answer.
            dlg.CenterToForm(FindForm());
            dlg.ShowDialog();
          }
        });
        // Counted for every record passed to Add, including ones that were then skipped or
        // overridden.
        Copied++;
        // Checked after Add returns. The record whose dialog was cancelled has already been
        // counted, and the records after it are not added.
        if (Cancelled) break;
      }
      string rep = "Copied: " + Copied.ToString() + ", skipped: " + Skipped.ToString() + ", overriden: " + Ovveriden.ToString() + ".";
      if (Cancelled) ProgressStatusRequest(CollName + " merging cancelled. " + rep);
      else ProgressStatusRequest(CollName + "s merged. " + rep);
    }
    /// <summary>
    /// Builds one menu item per distinct formatted value of the property, taken from the collection
    /// in order and sorted. Read-only properties give an empty array. Clicking an item writes its
    /// text back into the current header through SetPropertyValue, then reassigns
    /// TreatmentCaseHeader so the grid refreshes and the change event fires.
    /// </summary>
    public ToolStripMenuItem[] ToolStripMenuItem_RecentTreatmentProperty(string PropertyName)
    { 
      if (typeof(TreatmentCaseHeader).GetPropertyReadOnlyFlag(true, PropertyName)) return new ToolStripMenuItem[0];

      EventHandler EvH = (s, e) =>
        {
          var obj = pg_CaseHeader.PropertyObj as TreatmentCaseHeader;
          if (obj != null)
          {
            try
            {
              typeof(TreatmentCaseHeader).SetPropertyValue(PropertyName, (s as ToolStripMenuItem).Text, obj);
              TreatmentCaseHeader = obj;
            } 
            catch (Exception ex) { ExceptionRequest("TreatmentCaseHeaderGridWinCtrl.ToolStripMenuItem_RecentTreatmentProperty: Exception assigning case data '" + obj + "'.", ex); }
          }
          else ExceptionRequest("TreatmentCaseHeaderGridWinCtrl.ToolStripMenuItem_RecentSubstanceLoad: Treatment header object not assigned.");
        };
      var ths = TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable;
      string str; 
      var sl = new ArrayList();
      // Stops at 16 distinct strings or at the end of the array. The items are therefore the first
      // 16 distinct values in collection order, sorted only afterwards. Values are compared as
      // formatted text, so two headers with the same Site give a single item.
      for (int i = 0; sl.Count < HistoryLengthMax && i < ths.Length; i++)
      {
        // The editor's formatter is used here, so DoB appears as a short date string, and that
        // text is what a click writes back.
        str = pg_CaseHeader.PropertyFormatterFromValue(typeof(TreatmentCaseHeader), PropertyName,
            typeof(TreatmentCaseHeader).GetPropertyValue(PropertyName, ths[i]));
        if (sl.IndexOf(str) < 0) sl.Add(str);
      }
      sl.Sort();
      var tsis = new ToolStripMenuItem[sl.Count];
      for (int i = 0; i < sl.Count; i++) tsis[i] = ToolStripMenuItemNew(sl[i] as string, EvH);
      return tsis;
    }
    public int AddMenuItem_RecentTreatmentProperty(ToolStripItemCollection tsic, string MenuItemText, string PropertyName) 
    { return AddMenuItem_RecentTreatmentProperty(tsic, MenuItemText, PropertyName, tsic.Count); }
    public int AddMenuItem_RecentTreatmentProperty(ToolStripItemCollection tsic, string PropertyName) 
    { return AddMenuItem_RecentTreatmentProperty(tsic, null, PropertyName, tsic.Count); }
    /// <summary>
    /// Null or empty text becomes "'&lt;display name&gt;' history". pos is clamped to the range 0
    /// to Count; for example, pos 10 on a 4-item collection becomes 4. Nothing is added for the Id
    /// property, when there is no current header, or when there is no history. The return value is
    /// the number of items inserted, 0 or 1.
    /// </summary>
    public int AddMenuItem_RecentTreatmentProperty(ToolStripItemCollection tsic, string MenuItemText, string PropertyName, int pos)
    { if (MenuItemText == null) MenuItemText = string.Empty;
      if (MenuItemText.Length == 0) MenuItemText = "'" + typeof(TreatmentHeader).GetPropertyDisplayName(PropertyName).CapitalizeFirst() + "' history";
      var cnt0 = tsic.Count;
      pos = Math.Max(0, Math.Min(tsic.Count, pos)); 
      var cs =pg_CaseHeader.PropertyObj as TreatmentCaseHeader;
      if (cs != null && PropertyName != TreatmentHeader_Id_Name)
      {
        var tsm = ToolStripMenuItem_RecentTreatmentProperty(PropertyName);
        if (tsm.Length > 0)
        {
          var tsmp = ToolStripMenuItemNew(MenuItemText);
          tsmp.DropDownItems.AddRange(tsm);
          tsic.Insert(pos, tsmp);
        }
      }
      return tsic.Count - cnt0;
    }
    /// <summary>
    /// Inserts one checked toggle item for the button bars at pos and returns how many items were
    /// added.
    /// </summary>
    public int AddMenuItem_ButtonBar(ToolStripItemCollection tsic, int pos)
    { var cnt0 = tsic.Count;
      tsic.Insert(pos++, ToolStripMenuItemNew("Show button bars", (ss, ee) => { ShowButtonBars = !ShowButtonBars; }, ShowButtonBars));
      return tsic.Count - cnt0;
    }
    /// <summary>
    /// The same strip is handed to both grids, so each grid's Opening handler adds its own items to
    /// the shared strip when it opens.
    /// </summary>
    public override ContextMenuStrip ContextMenuStrip { get { return base.ContextMenuStrip; } 
      set { base.ContextMenuStrip = value;
        pg_CaseHeader.ContextMenuStrip = value;
        pag_CaseHeaderColl.ContextMenuStrip = value;
      } }
    /// <summary>
    /// Raised after this control has inserted its own items, so subscribers see the full menu and
    /// may extend it or set Cancel.
    /// </summary>
    public event System.ComponentModel.CancelEventHandler ContextMenuStrip_TreatmentCaseHeader_Opening;
    public event System.ComponentModel.CancelEventHandler ContextMenuStrip_TreatmentCaseHeaderColl_Opening;
    /// <summary>
    /// Puts the bar and merge toggles after the first separator from the top. If the mouse is over
    /// a row, it reads that row's Guid cell, finds the record, and inserts copy, remove and file
    /// commands at the very top. A Guid with no matching record makes Query(...)[0] throw, which
    /// the catch reports. The menu is cancelled when it ends up with no items.
    /// </summary>
    void pag_HeaderColl_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs args)
    { try 
      { var ts = (sender as ContextMenuStrip).Items;
        DataGridView.HitTestInfo hti = pag_CaseHeaderColl.HitTest(pag_CaseHeaderColl.PointToClient(Control.MousePosition));
        // Insertion starts just after the index returned by SeparatorIndexFromTop(1).
        var pos = ts.SeparatorIndexFromTop(1) + 1;
        AddMenuItem_ButtonBar(ts, pos++);
        ts.Insert(pos++, ToolStripMenuItemNew("Merge '" + CollName + "' when loading from file", (s, e) => { MergeCollectionsWhenLoading = !MergeCollectionsWhenLoading; }, MergeCollectionsWhenLoading));
        // pos is reset to 0, so the row-specific commands go above everything already in the
        // strip.
        pos = 0;
        if (hti.RowIndex >= 0)
        { var Guid = (System.Guid)pag_CaseHeaderColl.PropertyFormatterFromString(typeof(System.Guid), TreatmentCaseHeader_Guid_Name,
                       pag_CaseHeaderColl.DataGridView.Rows[hti.RowIndex].Cells[typeof(TreatmentCaseHeader).GetPropertyDisplayName(TreatmentCaseHeader_Guid_Name)].Value as string);
          var tch = TreatmentCaseHeaderColl.Query(thx => thx.Guid == Guid)[0];
          // Assigns the stored instance itself, unlike the double-click path, which assigns its
          // Clone().
          ts.Insert(pos++, ToolStripMenuItemNew("Copy " + tch + " to current case data", (ss, ee) => { TreatmentCaseHeader = tch; }));
          ts.Insert(pos++, ToolStripMenuItemNew("Remove " + tch + " from '" + CollName + "'", (ss, ee) =>
          {
            if (MessageBox.Show("Remove case data " + tch + " from '" + CollName + "'" + 
              "\n\n'Ok' to delete\n'Cancel' to cancel process", "Delete case data", 
              MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                      != DialogResult.OK)
            {
              ProgressStatusRequest("No case data are removed.");
            }
            else
            { TreatmentCaseHeaderColl.Remove(tch.Guid);
              ProgressStatusRequest("Case data " + tch + " removed from '" + CollName + "'");
            }
          }));
          ts.SeparatorAdd(pos++);
          ts.Insert(pos++, ToolStripMenuItemNew("Open '" + CollName + "'", (ss, ee) => { TreatmentCaseHeaderCollFileLoad(true); }));
          ts.Insert(pos++, ToolStripMenuItemNew("Save '" + CollName + "'", (ss, ee) => { TreatmentCaseHeaderCollFileSave(false); }));
          ts.Insert(pos++, ToolStripMenuItemNew("Save '" + CollName + "' as ...", (ss, ee) => { TreatmentCaseHeaderCollFileSave(true); }));
          ts.Insert(pos++, ToolStripMenuItemNew("Close '" + CollName + "'", (ss, ee) => { TreatmentCaseHeaderCollNew(); }));
          ts.SeparatorAdd(pos++);
        }
        if (ContextMenuStrip_TreatmentCaseHeaderColl_Opening != null)
          ContextMenuStrip_TreatmentCaseHeaderColl_Opening(sender, args);
        args.Cancel = ts.Count == 0;
      }
      catch (Exception e) { ExceptionRequest("TreatmentCaseHeaderGridWinCtrl.pag_HeaderColl_ContextMenuStrip_Opening: Exception opening context menu.", e); }
    }
    /// <summary>
    /// Adds the bar toggle after the first separator. When the mouse is on a value cell, it adds a
    /// history submenu for that property, a new-Guid command on the Guid row, or a clear-name
    /// command on the file-name row when a name is set. Add and Renew commands always go near the
    /// top, and an empty strip is cancelled.
    /// </summary>
    void pg_Header_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs args)
    { try 
      { var ts = (sender as ContextMenuStrip).Items;
        DataGridView.HitTestInfo hti = pg_CaseHeader.HitTestMouse();
        var pos = ts.SeparatorIndexFromTop(1) + 1;
        AddMenuItem_ButtonBar(ts, pos++);
        pos = 0;
        if (hti.RowIndex >= 0 && hti.ColumnIndex == pg_CaseHeader.PropertyValueColumnIndex)
        { var PropertyDisplayName = pg_CaseHeader.DataGridView.Rows[hti.RowIndex].Cells[pg_CaseHeader.PropertyNameColumnIndex].Value as string;
          var pos2 = AddMenuItem_RecentTreatmentProperty(ts, "'" + PropertyDisplayName + "' history", 
            typeof(TreatmentCaseHeader).GetPropertyNameFromDisplayName(PropertyDisplayName, pg_CaseHeader.PropertyNames), pos);
          // pos2 is 0 or 1. When a submenu was added, pos moves past it and a separator follows.
          if (pos2 > 0) { pos += pos2; ts.SeparatorAdd(pos++); }
          if (PropertyDisplayName == typeof(TreatmentCaseHeader).GetPropertyDisplayName(TreatmentCaseHeader_Guid_Name))
          {
            ts.Insert(pos++, ToolStripMenuItemNew("New '" + PropertyDisplayName + "'", (ss, ee) => 
            { var tch = TreatmentCaseHeader; tch.Guid = System.Guid.NewGuid(); 
              TreatmentCaseHeader = tch;}));
            ts.SeparatorAdd(pos++);
          }
          else if (PropertyDisplayName == typeof(TreatmentCaseHeader).GetPropertyDisplayName(TreatmentCaseHeader_FileName_Name))
          {
            var tch = TreatmentCaseHeader;
            if (tch.LastKnownFileName != string.Empty)
            {
              // Offered only when a file name is set. It clears the name on the current object and
              // reassigns it so the grid shows the change.
              ts.Insert(pos++, ToolStripMenuItemNew("Clear file name", (ss, ee) => { tch.LastKnownFileName = string.Empty; TreatmentCaseHeader = tch; }));
              ts.SeparatorAdd(pos++);
            }
          }
        }
        ts.Insert(pos++, ToolStripMenuItemNew("Add to '" + CollName + "'", (ss,ee)=>{ bt_AddCurrentToColl_Click(ss,ee); } ));
        ts.Insert(pos++, ToolStripMenuItemNew("Renew origination '" + CollName + "'", (ss,ee)=>{ bt_RenewTreatmentCaseHeader_Click(ss,ee); } ));
        ts.SeparatorAdd(pos++);
        if (ContextMenuStrip_TreatmentCaseHeader_Opening != null)
          ContextMenuStrip_TreatmentCaseHeader_Opening(sender, args);
        args.Cancel = ts.Count == 0;
      }
      catch (Exception e) { ExceptionRequest("TreatmentCaseHeaderGridWinCtrl.pg_Header_ContextMenuStrip_Opening: Exception opening context menu.", e); }
    }

    /// <summary>
    /// Rebuilds the save button's tooltip and image from the collection's state. Unsaved changes
    /// give the cross overlay, scaled to the image size; a saved state gives the plain image. For
    /// example, 3 unsaved records give "Saves 'Case list' to file\n'Case list' is NOT saved yet.";
    /// an empty list adds "is empty" instead.
    /// </summary>
    void TreatmentCaseHeaderColl_DataChangedChanged(object sender, EventArgs args)
    { string s = bt_SaveCollFile_ToolTip;
      if (TreatmentCaseHeaderColl.DataChanged) { if (TreatmentCaseHeaderColl.Length > 0) s += "\n'" + CollName.CapitalizeFirst() + "' is NOT saved yet.";
        bt_SaveCollFile.Image = bt_SaveCollFile_Image.Overlay(Icons.PreDef.OverlayCrossRed.ToBitmap(ToolStripMenuItemIconSize).ToBitmap(bt_SaveCollFile_Image.Size.Stretch(1f)).TransformSaturation(0));
      }
      else { if (TreatmentCaseHeaderColl.Length > 0) s += "\n'" + CollName.CapitalizeFirst() + "' is saved.";
        bt_SaveCollFile.Image = bt_SaveCollFile_Image;
      }
      if (TreatmentCaseHeaderColl.Length == 0) s += "\n'" + CollName.CapitalizeFirst() + "' is empty."; 
      ToolTip.SetToolTip(bt_SaveCollFile, s);
    }
    const string bt_SaveCollFile_ToolTip = "Saves '" + CollName + "' to file";    
    /// <summary>
    /// Maps the clicked row to its Guid through the Guid column's text. The record is copied into
    /// the editor only when exactly one record matches, and the editor gets the Clone() result
    /// rather than the stored instance.
    /// </summary>
    void pag_HeaderColl_DataGridView_DoubleClick(object sender, EventArgs e)
    { try 
      { DataGridView.HitTestInfo hti = pag_CaseHeaderColl.HitTestMouse();
        if (hti.RowIndex >= 0)
        { var Guid = (System.Guid)pag_CaseHeaderColl.PropertyFormatterFromString(typeof(System.Guid), TreatmentCaseHeader_Guid_Name,
                       pag_CaseHeaderColl.DataGridView.Rows[hti.RowIndex].Cells
                         [typeof(TreatmentCaseHeader).GetPropertyDisplayName(TreatmentCaseHeader_Guid_Name)].Value as string);
          TreatmentCaseHeader[] ths = TreatmentCaseHeaderColl.Query(thx => thx.Guid == Guid);
          if (ths.Length == 1) TreatmentCaseHeader = ths[0].Clone() as TreatmentCaseHeader;
        }
      }
      catch (Exception ex) { ExceptionRequest("TreatmentCaseHeaderGridWinCtrl.pag_HeaderColl_DataGridView_DoubleClick: Exception copying case header.", ex); }
    }
    void bt_OpenCollFile_Click(object sender, EventArgs e) { TreatmentCaseHeaderCollFileLoad(true); }
    void bt_SaveCollFile_Click(object sender, EventArgs e) { TreatmentCaseHeaderCollFileSave(true); }
    void bt_NewColl_Click(object sender, EventArgs e) { TreatmentCaseHeaderCollNew(); }
    /// <summary>
    /// Asks for confirmation only when the collection has unsaved changes; a saved collection loses
    /// rows without a prompt. The records are removed by Guid, and the Removed event refreshes the
    /// grid. Messages name a single record or give the count.
    /// </summary>
    void bt_DelSelectedFromColl_Click(object sender, EventArgs e)
    { TreatmentCaseHeader[] ths = pag_CaseHeaderColl.PropertyObjRowSelected as TreatmentCaseHeader[];
      if (ths.Length == 0)
      {
        ProgressStatusRequest("No case data are selected for removal.");
        return;
      }
      string msg;
      if (TreatmentCaseHeaderColl.DataChanged)
      { msg = "Remove " + ths.Length.ToLongString() + " case data sets from collection."; 
        if (ths.Length == 1) msg = "Remove case data " + ths[0] + " from collection";
        if (MessageBox.Show(msg + "\n\n'Ok' to delete\n'Cancel' to cancel process", "Delete case data", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                        != DialogResult.OK)
        {
          ProgressStatusRequest("No case data are removed.");
          return;
        }
      }
      TreatmentCaseHeaderColl.RemoveRange(ths.Guids());
      msg = ths.Length.ToLongString().CapitalizeFirst() + " case data sets are removed from collection."; 
      if (ths.Length == 1) msg = "Case data " + ths[0] + " removed from collection";
      ProgressStatusRequest(msg);
    }
    void bt_ShowCaseHeader_Click(object sender, EventArgs e) { ShowTreatmentCaseHeaderEditor = !ShowTreatmentCaseHeaderEditor; bt_ShowCaseHeader_ImageUpdate(); }
    void bt_ShowCaseHeaderColl_Click(object sender, EventArgs e) { ShowTreatmentCaseHeaderColl = !ShowTreatmentCaseHeaderColl; bt_ShowCaseHeaderColl_ImageUpdate(); }
    void bt_AddCurrentToColl_Click(object sender, EventArgs e)
    { var tch= pg_CaseHeader.PropertyObj as TreatmentCaseHeader;
      try 
      { if ( tch.Id.Id == "N/A" && tch.Site == "none" && tch.Physician == "N/A" && tch.Physicist == "N/A" && tch.Facility == "N/A") 
        {
          ExceptionRequest("Data not added, case data not yet assigned."); return; }
        // Origin is reset on the editor object before cloning, so both the stored copy and the
        // editor carry the same origin.
        tch.Origin = ObjectBase.Origin_Default;
        // On a Guid conflict the user is asked only if the existing record differs by CompareTo.
        // An identical record is kept and reported.
        TreatmentCaseHeaderCollAdd(tch.Clone() as TreatmentCaseHeader, (ss, ee) =>
        {
          if (ee.TreatmentCaseHeaderExcisting.CompareTo(tch) != 0)
          {
            ee.Replace = MessageBox.Show("Case data with guid = \n'" + tch.Guid.ToString() + "'\n already exists \n"
              + TreatmentCaseHeader_ToString(ee.TreatmentCaseHeaderExcisting) + ".\n" +
              "\n'Ok' to override existing data set\n'Cancel' to to cancel copy process", "Override case data",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.OK;
          }
          else
          {
            ProgressStatusRequest("Same case data " + TreatmentCaseHeader_ToString(tch) + " already exists in collection.");
            ee.Replace = false;
          }
        });
        // Reassigned so the editor shows the new Origin and TreatmentCaseHeaderChanged fires.
        TreatmentCaseHeader = tch;
      }
      catch (Exception ex) { ExceptionRequest("TreatmentCaseHeaderGridWinCtrl.bt_AddCurrentToColl_Click: Exception adding treatment header " + tch + ".", ex); }
    }
    /// <summary>
    /// With no current header a new one is created; otherwise only its Origin is reset. The
    /// assignment refreshes the grid and raises the change event.
    /// </summary>
    void bt_RenewTreatmentCaseHeader_Click(object sender, EventArgs e)
    { TreatmentCaseHeader th = pg_CaseHeader.PropertyObj as TreatmentCaseHeader;
      try
      { if (th == null) th = new TreatmentCaseHeader();
        else th.Origin = ObjectBase.Origin_Default;
        TreatmentCaseHeader = th;
      }
      catch (Exception ex) { ExceptionRequest("TreatmentCaseHeaderGridWinCtrl.bt_NewCurrentToColl_Click: Exception creating treatment header.", ex); }
    }
    /// <summary>
    /// When the mouse is over the Id row's value cell, the combo box takes the cell's size and is
    /// centred on it vertically. For example, a 30-pixel cell and a 21-pixel combo give an offset
    /// of (30 - 21) / 2 = 4. Max(0, ...) keeps a taller combo from going above the top edge.
    /// Anywhere else the combo box is hidden.
    /// </summary>
    void pg_CaseHeader_DataGridView_MouseMove(object sender, EventArgs e)
    { DataGridView.HitTestInfo dghti = pg_CaseHeader.HitTestMouse();
      int pvci = pg_CaseHeader.PropertyValueColumnIndex;
      if (dghti.ColumnIndex == pvci && cb_HeaderSelector.Items.Count > 0)
      { int pri_Id = pg_CaseHeader.PropertyRowIndex(TreatmentHeader_Id_Name);
        if (dghti.RowIndex == pri_Id) // TreatmentHeader
        { DataGridViewCell dgtc = pg_CaseHeader.DataGridView.Rows[pri_Id].Cells[pvci];
          cb_HeaderSelector.Size = dgtc.Size;
          cb_HeaderSelector.Location = new Point(dghti.ColumnX, Math.Max(0, dghti.RowY + (dgtc.Size.Height - cb_HeaderSelector.Height) / 2));
          cb_HeaderSelector.Visible = true;
          return;
        }
      }
      cb_HeaderSelector.Visible = false;
    }
    void pg_CaseHeader_DataGridView_MouseLeave(object sender, EventArgs e)
    { cb_HeaderSelector.Visible = false; }
    void pag_CaseHeaderColl_Label_Click(object sender, EventArgs e)
    { pag_CaseHeaderColl_FloatButtons(); }
    void pag_CaseHeaderColl_DataGridView_Click(object sender, EventArgs e)
    { DataGridView.HitTestInfo hti = pag_CaseHeaderColl.HitTestMouse();
      // The bar floats when the click hits no cell at all, with both indices negative as in the
      // blank area below the rows, or when it hits the counter column.
      if (!(hti.RowIndex >= 0 || hti.ColumnIndex >= 0) || hti.ColumnIndex == pag_CaseHeaderColl.CounterColumnIndex)
        pag_CaseHeaderColl_FloatButtons();
    } 
    void pg_CaseHeader_Label_Click(object sender, EventArgs e)
    { pg_CaseHeader_FloatButtons(); }
    void pg_CaseHeader_DataGridView_Click(object sender, EventArgs e)
    { DataGridView.HitTestInfo hti = pg_CaseHeader.HitTestMouse();
      // Clicks in the value column are left alone so that editing a value does not pop up the
      // floating bar.
      if (hti.ColumnIndex != pg_CaseHeader.PropertyValueColumnIndex)
        pg_CaseHeader_FloatButtons();
    }
    /// <summary>
    /// Ignores changes made by UpdateHeaderSelector. A user choice becomes the current Id, and the
    /// object is written straight to the grid, so TreatmentCaseHeaderChanged is not raised.
    /// </summary>
    void cb_HeaderSelector_SelectedIndexChanged(object sender, EventArgs e)
    { if (UpdateHeaderSelectorActive) return;
      var tch = pg_CaseHeader.PropertyObj as TreatmentCaseHeader;
      tch.Id = cb_HeaderSelector.Items[cb_HeaderSelector.SelectedIndex] as TreatmentHeader;
      pg_CaseHeader.PropertyObj = tch;
    }
    ButtonWinCtrl bt_OpenCollFile;
    ButtonWinCtrl bt_SaveCollFile;
    ButtonWinCtrl bt_NewColl;
    ButtonWinCtrl bt_ShowCaseHeader;
    ButtonWinCtrl bt_ShowCaseHeaderColl;
    ButtonWinCtrl bt_AddCurrentToColl;
    ButtonWinCtrl bt_DelSelectedFromColl;
    ButtonWinCtrl bt_RenewTreatmentCaseHeader;
    ControlArrayWinCtrl ca_HeaderButtons;
    ControlArrayWinCtrl ca_HeaderCollButtons;
    PropertyGridWinCtrl pg_CaseHeader;
    PropertyArrayGridWinCtrl pag_CaseHeaderColl;
    SplitContainerWinCtrl sc_CaseHeader;
    ComboBox cb_HeaderSelector;
    /// <summary>
    /// The drop point, converted with this control's PointToClient, must lie inside
    /// pg_CaseHeader.ClientRectangle shrunk by one pixel. The header is taken from the named
    /// serialized format first, then from the typed object. If neither holds the type, the status
    /// line lists the formats that were offered.
    /// </summary>
    void pg_CaseHeader_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
    { try
      { if (pg_CaseHeader.ClientRectangle.Deflate(1).Contains(PointToClient(new Point(e.X, e.Y))))
        { if (e.Data.GetDataPresent(typeof(TreatmentCaseHeader)))
          { var tch = RecurSerializableDrawing.GetRecurSerializable(e.Data, DataFormats_TreatmentCaseHeader) as TreatmentCaseHeader;
            if (tch == null) tch = e.Data.GetData(typeof(TreatmentCaseHeader)) as TreatmentCaseHeader;
            if (tch == null)
            { ExceptionRequest("pg_Header_DragDrop: Unable to retrieve 'TreatmentCaseHeader' data.");
              return;
            }
            TreatmentCaseHeader = tch;
            return;
          }
          ProgressStatusRequest("Unable to copy data, available formats: '" + e.Data.GetFormats().Concat("', '") + "'");
        }
      }
      catch (Exception ex) { ExceptionRequest("pg_Header_DragDrop: Exception copying drag and drop data.", ex); }
    }
    /// <summary>
    /// Allows a copy when either the typed object or the named format is present. Otherwise Effect
    /// is left as it was, and the drop is not offered.
    /// </summary>
    void pg_CaseHeader_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
    { try
      { if (e.Data.GetDataPresent(typeof(TreatmentCaseHeader)) || e.Data.GetDataPresent(DataFormats_TreatmentCaseHeader))
        { e.Effect = DragDropEffects.Copy; return;
        }
      }
      catch (Exception ex) { ExceptionRequest("pg_Header_DragEnter: Exception verifying drag and drop data types.", ex); }
    }
    void pg_CaseHeader_MouseDown_StartDraging(object sender, MouseEventArgs e)
    { if (AllowDrag && e.Button == MouseButtons.Left && e.Clicks == 1)
      { try
        {
        }
        catch (Exception ex) { ExceptionRequest("BitmapManagedWinCtrl_MouseDown_StartDraging: Exception starting to drag data.", ex); }
      }
    }

  }
}
