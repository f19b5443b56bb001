/*
 * Provides an editor for MLC leaf-width data made of a clusters grid (leaf-pair count and width
 * per row), a user-interface item panel and an optional drawing panel. Assigning MlcData fills the
 * grid through UpdateData, repaints the drawing and raises MlcDataChanged. Edits in the grid flow
 * back through ung_LeafPairs_DataChanged, which expands the rows into single leaf widths on the
 * current MlcData. Button and context-menu actions (new, reset, sort, mirror, scale, load, paste)
 * assign a new MlcData so the setter refreshes everything. Layout is recomputed on load, on resize
 * and whenever ShowDrawing changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using Basics;
using Resources;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// User interface for MLC data
  /// </summary>
  public class MlcDataWinCtrl : BaseControl, IMlcDataRef, IRecurSerializable
  {
    #region Construction

    /// <summary>
    /// Grid with two columns, leaf-pair count and leaf width, one row per cluster of equal widths.
    /// </summary>
    UnitNumberGridWinCtrl ung_LeafPairs;
    UserInterfaceItemWinCtrl uii_Interface;
    BaseControl bc_Drawing;
    BaseControlLabelled bcl_Drawing;
    ButtonWinCtrl bt_Reset;
    ButtonWinCtrl bt_New;
    ButtonWinCtrl bt_Save;
    ButtonWinCtrl bt_Data;
    ButtonWinCtrl bt_Show;

    public MlcDataWinCtrl()
    {
      // Buttons start with empty icons; UpdateButtons at the end of the constructor assigns their
      // real images and tooltips.
      bt_New=new ButtonWinCtrl(Icons.PreDef.Empty)
        {PushButtonMode=false, ImagePadding=ButtonImagePadding};
      bt_Reset = new ButtonWinCtrl(Icons.PreDef.Empty)
      { PushButtonMode=false, ImagePadding = ButtonImagePadding };
      bt_Save = new ButtonWinCtrl(Icons.PreDef.Empty)
      { PushButtonMode=false, ImagePadding = ButtonImagePadding };
      bt_Data = new ButtonWinCtrl(Icons.PreDef.Empty)
      { PushButtonMode=false, ImagePadding = ButtonImagePadding };
      bt_Show = new ButtonWinCtrl(Icons.PreDef.Empty)
      { PushButtonMode=false, ImagePadding = ButtonImagePadding };

      ung_LeafPairs=new UnitNumberGridWinCtrl()
      {
        Label={Text="leaf pairs"},
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        AllowUserToChangeNumberOfRows=true,
        AllowUserToSortColumns=false
      };
      // The five buttons are put in front of the grid's existing button bar controls.
      ung_LeafPairs.ButtonBarWinCtrl.ClientControls=ung_LeafPairs.ButtonBarWinCtrl.ClientControls.InsertRange(0, new Control[]
        {bt_Data, bt_New, bt_Reset, bt_Save, bt_Show});

      ung_LeafPairs.DoubleBuffered=true;

      uii_Interface=new UserInterfaceItemWinCtrl("MLC") {SizeAutoAdapt=true};

      bc_Drawing=new BaseControl() { SizeAutoAdapt=true };
      bc_Drawing.DoubleBuffered=true;
      bc_Drawing.BackColor=Color.LightGray;

      bcl_Drawing=new BaseControlLabelled(bc_Drawing, "MLC design") {SizeAutoAdapt=true};


      Controls_Add(bc_Drawing);
      Controls_Add(uii_Interface);
      Controls_Add(ung_LeafPairs);

      Load+=this_Load;
      SizeChanged+=UpdateControl;
      bt_New.Click+=bt_New_Click;
      bt_Reset.Click+=bt_Reset_Click;
      bt_Show.Click+=bt_Show_Click;
      // Data and Save buttons only pop up their context menus near the mouse; the menu items are
      // rebuilt in the Opening handlers wired below.
      bt_Data.Click+=(ss, ee) => bt_Data.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));
      bt_Save.Click+=(ss, ee) => bt_Save.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));

      ung_LeafPairs.DataChanged+=ung_LeafPairs_DataChanged;

      bc_Drawing.Paint+=bc_Drawing_Paint;
      bc_Drawing.SizeChanged+=(ss, ee) => { bc_Drawing.Invalidate(); };

      bt_Data.ContextMenuStrip=ContextMenuStripNew(bt_Data_ContextMenuStrip_Opening);
      bt_Save.ContextMenuStrip=ContextMenuStripNew(bt_Save_ContextMenuStrip_Opening);

      ung_LeafPairs.ContextMenuStrip_Opening+=ung_LeafPairs_ContextMenuStrip_Opening;

      UpdateButtons();
      // Reset stays disabled until MlcData_Reset is assigned, since its setter is what enables the
      // button.
      bt_Reset.Enabled=false;
    } // MlcDataWinCtrl

    #endregion // Construction

    #region Serialization

    private const int ClassVersion = 1;

    /// <summary>
    /// Keys are prefix_0 for the grid state, prefix_10 for the version number and prefix_11 for
    /// ShowDrawing; SetObjectData reads the same keys.
    /// </summary>
    public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix+="_";
      ung_LeafPairs.GetObjectData(prefix+0, info, context);
      info.AddValue(prefix + 10, 1);
      info.AddValue(prefix + 11, ShowDrawing);
    } // GetObjectData

    public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Guard so a nested call during restoring returns at once; the finally block clears it even
      // when reading a key throws.
      if(SetObjectDataActive) return;
      SetObjectDataActive=true;
      try
      {
        prefix+="_";
        ung_LeafPairs.SetObjectData(prefix+0, info, context);
        int classVersion = info.GetInt32(prefix + 10);
        ShowDrawing=info.GetBoolean(prefix + 11);
      }
      finally { SetObjectDataActive=false; }

      // After restoring, the grid is rebuilt from the current MlcData, but only once the control
      // has loaded.
      if(Loaded) { UpdateData(); }
    } // SetObjectData
    private bool SetObjectDataActive = false;

    #endregion // Serialization

    #region Properties

    public MlcData MlcData
    {
      get { return MlcData_; }
      set
      {
        // Assigning the same instance does nothing, so no refresh or MlcDataChanged happens for
        // in-place changes to that instance.
        if(MlcData_==value) return;
        MlcData_=value;
        // A clone is taken only while no reset data exists, so the first assigned data stays the
        // reset point until MlcData_Reset is set directly.
        if(MlcData_Reset==null) MlcData_Reset=value.CloneSmart();
        UpdateData();
        MlcDataChanged?.Invoke(this, EventArgs.Empty);
      }
    } // MlcData
    MlcData MlcData_;
    public event EventHandler MlcDataChanged;

    public MlcData MlcData_Reset
    {
      get { return MlcData_Reset_; }
      set
      {
        MlcData_Reset_=value;
        // Reset is enabled exactly while reset data is present.
        bt_Reset.Enabled=MlcData_Reset!=null;
      }
    }
    MlcData MlcData_Reset_;

    public bool ShowDrawing { 
      get { return ShowDrawing_; }
      set 
      { 
        ShowDrawing_=value; 
        UpdateButtons();
        // Layout is rerun so the drawing panel is placed beside the grid or moved out of view.
        InvokeSmart(UpdateControl);
      }
    }
    bool ShowDrawing_ = true;

    #endregion // Properties

    #region Methods

    public string ToCSV()
    {
      return ToCSV("\t");
    }
    /// <summary>
    /// Hyphen is the separator between the label and the name; the first line is e.g. "MLC
    /// name&lt;tab&gt;N/A" without data, followed by the grid's own CSV.
    /// </summary>
    public string ToCSV(string Hyphen)
    {
      return "MLC name"+Hyphen+(this.MlcData!=null? this.MlcData.Name: "N/A")+ Environment.NewLine+ung_LeafPairs.CsvFromData();
    }

    void UpdateData()
    {
      MlcData mlcData = this.MlcData;
      uii_Interface.UserInterfaceItem=mlcData;
      // Each cluster supplies one count and one width, giving the two parallel column arrays
      // passed to the grid below.
      MlcData.LeafCluster[] leafClusters=mlcData.LeafWidthClusters_m;
      ung_LeafPairs.DataSource_Clear();
      ung_LeafPairs.DataSource_Set(new string[] { "Number of MLC pairs", "MLC width" },
        new IUnit[] { UnitSystem[UnitId.CounterIndex], UnitSystem[UnitId.Length] },
        false, new double[][] { leafClusters.Convert(lcx => (double)lcx.NumberOfLeafPairs),
          leafClusters.Convert(lcx => (double)lcx.LeafWidth_m)});
      bc_Drawing.Invalidate();
    } // UpdateData

    void UpdateButtons()
    {
      // Images and texts are prepared first and only assigned to the buttons inside InvokeSmart.
      Image img_New=Icons.PreDef.New1.ToBitmap(ComboBoxItemIconSize);
      string txt_New = "New template\nClick to start with a new empty data set.";
      Image img_Reset = Icons.PreDef.Undo.ToBitmap(ComboBoxItemIconSize);
      string txt_Reset = "Reset template data\nClick to reset template data to its initial settings.";
      Image img_Save = Icons.PreDef.DocDouble.ToBitmap(ComboBoxItemIconSize).Overlay(Icons.PreDef.OverlayDiskSave.ToBitmap(ComboBoxItemIconSize));
      string txt_Save = "Load, save, copy, paste \nClick to load or save MLC data to or from file or copy and paste.";
      Image img_Data = Icons.PreDef.Libra.ToBitmap(ComboBoxItemIconSize);
      string txt_Data = "Sort and mirror\nClick to select action.";
      // When the drawing is hidden, a red delete mark is overlaid at 65 percent size in the
      // bottom-left corner of the MLC icon.
      Image img_Show = Icons.PreDef.MLC.ToBitmap(ComboBoxItemIconSize).Overlay((ShowDrawing? Icons.PreDef.Empty: Icons.PreDef.DeleteRed).ToBitmap(ComboBoxItemIconSize), 0.65f, ContentAlignment.BottomLeft);
      string txt_Show = "Show or hide MLC scheme\nClick to start with a new empty data set.";

      InvokeSmart(delegate (object ss, EventArgs ee)
      {
        bt_New.Image = img_New;
        bt_New.ToolTip_Caption = txt_New;
        bt_Save.Image = img_Save;
        bt_Save.ToolTip_Caption = txt_Save;
        bt_Reset.Image = img_Reset;
        bt_Reset.ToolTip_Caption = txt_Reset;
        bt_Data.Image = img_Data;
        bt_Data.ToolTip_Caption = txt_Data;
        bt_Show.Image = img_Show;
        bt_Show.ToolTip_Caption = txt_Show;
      });
    } // UpdateButtons

    /// <summary>
    /// The interface panel is sized to the whole client area first; topCtrl is then read from its
    /// Bottom after that assignment, and grid and drawing share the height below it.
    /// </summary>
    void UpdateControl()
    {
      // Right plus 10 lies past the control's own width when Left is not negative, so the drawing
      // is parked out of view instead of being hidden.
      Point locDrawingFree = new Point(Right + 10,0);
      uii_Interface.Size=new Size(ClientRectangle.Width, ClientRectangle.Height);
      uii_Interface.Location=ClientRectangle.TopLeft();
      int topCtrl = uii_Interface.Bottom+dY;
      int right = ClientRectangle.Right;
      if(ShowDrawing)
      {
        // The drawing takes 20 percent of the client width at the right edge, e.g. 100 pixels of
        // 500, and the grid ends dX pixels left of it.
        bc_Drawing.Size=new Size((ClientRectangle.Width * 0.2f).ToInt(), ClientRectangle.Bottom-topCtrl);
        bc_Drawing.Location=new Point(right-bc_Drawing.Width, topCtrl);
        right=bc_Drawing.Left-dX;
      }
      else bc_Drawing.Location=locDrawingFree;
      ung_LeafPairs.Size=new Size(right-ClientRectangle.Left, ClientRectangle.Bottom-topCtrl);
      ung_LeafPairs.Location=new Point(ClientRectangle.Left, topCtrl);
    } // UpdateControl
    void UpdateControl(object s, EventArgs e) { UpdateControl(); }

    #endregion // Methods

    #region Context menus

    /// <summary>
    /// One lazily created dialog is shared by all instances; its input accepts zero to positive
    /// infinity and starts at 1.
    /// </summary>
    static InputDialog InputDialogScalefactor
    {
      get
      {
        if(InputDialogScalefactor_==null)
        {
          UnitNumberWinCtrl ctrl=new UnitNumberWinCtrl()
            { LabelText="scaling factor", SizeAutoAdapt=true, UnitId=UnitId.NoneSiOnly, ValueRange=RangeScalar.Zero2PosInf, Value=1 };
          InputDialogScalefactor_=new InputDialog(ctrl, "Enter factor all leaf width values are multiplied with.") 
            { Text="Scaling Factor", Icon=Resources.Icons.PreDef.MultiplyBlueSmall };
          // The width is four times the measured width of a digit string in the input font.
          InputDialogScalefactor_.ClientSize = new Size((4f*BaseControl.Graphics.MeasureString("123456790", ctrl.Font).Width).ToIntMax(), InputDialogScalefactor_.ClientSize.Height);
        }
        return InputDialogScalefactor_;
      }
    } // InputDialogScalefactor
    static InputDialog InputDialogScalefactor_;

    public void AddMenuItem_ScaleFactor(ToolStripItemCollection tsic, int pos)
    {
      // A negative position means append at the end of the collection.
      if(pos<0) pos=tsic.Count;
      tsic.Insert(pos++, ToolStripMenuItemNew(Icons.PreDef.MultiplyBlueSmall.ToBitmap(ToolStripMenuItemIconSize), "Scale leaf width by factor", delegate (object ss, EventArgs ee) 
      {
        InputDialog dlg=InputDialogScalefactor;
        dlg.CopyFrom(this);
        dlg.CenterToControl(this);
        if(dlg.ShowDialog()==DialogResult.OK)
        {
          // The value is read from the shared static dialog, the same one shown above.
          double Factor=(InputDialogScalefactor_.InputWinCtrl.ClientControl as UnitNumberWinCtrl).Value;
          // The input range includes zero, so non-positive factors are rejected here with an error
          // message.
          if(Factor>0)
          {
            // A new MlcData copy with scaled widths is assigned so the setter refreshes grid,
            // drawing and listeners; e.g. factor 2 turns 0.005 into 0.01.
            this.MlcData=new MlcData(this.MlcData) { LeafWidth_m=this.MlcData.LeafWidth_m.Convert(dx => {return dx*Factor;}) };
            ProgressStatusRequest("Leaf width multiplied by "+Factor.ToString()+".");
          }
          else ExceptionRequest("Leaf scaling factor = "+Factor.ToString()+" cannot be non-positive.");
        }
      }));
    } // AddMenuItem_ScaleFactor
    void ung_LeafPairs_ContextMenuStrip_Opening(object sender, CancelEventArgs ca, UnitNumberGridWinCtrl.UnitNumberGridEventArgs unga)
    {
      var tsic = (sender as ContextMenuStrip).Items;
      // The scaling entry goes after the second separator from the top, and only when the clicked
      // cell holds double values.
      int pos=tsic.SeparatorIndexFromTop(2);
      if(unga.Cell!=null && unga.Cell.ValueType==typeof(double))
      {
        tsic.SeparatorAdd(pos++);
        AddMenuItem_ScaleFactor(tsic, pos++);
      }
    } // ung_LeafPairs_ContextMenuStrip_Opening

    void bt_Data_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
    {
      var tsic = (sender as ContextMenuStrip).Items;
      // Items are rebuilt on every opening so their enabled state matches the current data.
      tsic.Clear();
      // Data counts as valid when it exists and has at least one leaf width; the sort and mirror
      // items are disabled otherwise.
      bool MlcDataValid=(this.MlcData!=null && this.MlcData.LeafWidth_m.LengthSafe()>0);
      // One sub-item per ListSortDirection value; the comparer multiplies CompareTo by 1 or -1, so
      // Descending turns 10, 5, 7 into 10, 7, 5.
      tsic.Add(ToolStripMenuItemNew(Icons.PreDef.SortAsc.ToBitmap(ToolStripMenuItemIconSize), "Sort leaf width", 
        ((ListSortDirection[])Enum.GetValues(typeof(ListSortDirection))).Convert(lsdx => ToolStripMenuItemNew(Icons.PreDef.Empty.ToBitmap(ToolStripMenuItemIconSize), lsdx.ToString(), 
          (ss, ee) => this.MlcData=new MlcData(this.MlcData) {LeafWidth_m=this.MlcData.LeafWidth_m.Sort(delegate (double d1, double d2) { return (lsdx==ListSortDirection.Ascending ? 1 : -1) * d1.CompareTo(d2); }), Icon=this.MlcData.Icon }, false, MlcDataValid))));
      tsic.SeparatorAdd();
      tsic.Add(ToolStripMenuItemNew(Icons.PreDef.Libra.ToBitmap(ToolStripMenuItemIconSize), "Make leaf width distribution symmetric", delegate (object ss, EventArgs ee)
      {
        // Every cluster except the last contributes half its pairs (integer division) on one side,
        // mirrored on the other; the last cluster is kept whole in the middle. Clusters (4 x 10, 6
        // x 5) give 10,10, six times 5, then 10,10; an odd count such as 5 keeps only 2 per side.
        MlcData.LeafCluster[] leafClusters=this.MlcData.LeafWidthClusters_m;
        List<double> widths=new List<double>();
        for(int i=0; i<leafClusters.Length-1; i++) widths.AddRange(new double[leafClusters[i].NumberOfLeafPairs/2].AssignConst(leafClusters[i].LeafWidth_m));
        double[] mirrored=widths.ToArray().Reverse();
        widths.AddRange(new double[leafClusters[leafClusters.Length-1].NumberOfLeafPairs].AssignConst(leafClusters[leafClusters.Length-1].LeafWidth_m));
        widths.AddRange(mirrored);
        // Icon is copied explicitly into the new instance along with the new widths.
        this.MlcData=new MlcData(this.MlcData) {LeafWidth_m=widths.ToArray(), Icon=this.MlcData.Icon };
      }, false, MlcDataValid));
      AddMenuItem_ScaleFactor(tsic, tsic.Count);
    } // bt_Data_ContextMenuStrip_Opening
    void bt_Save_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
    {
      var tsic=(sender as ContextMenuStrip).Items;
      tsic.Clear();
      // The full type name of MlcData serves as the clipboard format for copy and paste.
      string Format_MlcData=typeof(MlcData).FullName;
      tsic.Add(ToolStripMenuItemNew(Icons.PreDef.FolderOpen.ToBitmap(ToolStripBarIconSize), "Load from file", delegate (object sss, EventArgs eee)
      {
        OpenFileDialog dlg=FileDialogsFilmQa.MlcDataFileSelectionDialog;
        if(dlg.ShowDialog()==DialogResult.OK)
        {
          // Files hold an array of MlcData and only the first element is loaded; the as cast
          // yields null for any other content.
          MlcData[] mlcData=RecurSerializable.DeserializeFromFile(dlg.FileName) as MlcData[];
          if(mlcData.LengthSafe()>0)
          {
            this.MlcData=mlcData[0];
            ProgressStatusRequest("MLC data '"+this.MlcData.Name+"' loaded from '"+dlg.FileName+"'.");
          }
          else ProgressStatusRequest("Data loaded from '" + dlg.FileName + "' are not MLC data.");
        }
      }));
      tsic.Add(ToolStripMenuItemNew(Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize), "Save", delegate (object ss, EventArgs ee)
      {
        try
        {
          ProgressStatusRequest("Save MLC data file dialog started.");
          SaveFileDialog dlg=FileDialogsFilmQa.MlcDataFileSaveDialog;
          // The dialog title includes the data name when it is not empty.
          if(this.MlcData.Name!=string.Empty) dlg.Title="Save '"+this.MlcData.Name+"' data file"; else dlg.Title="Save MLC data file";
          if(dlg.ShowDialog()==DialogResult.OK)
          {
            Update();
            // Data is written as a one-element array, matching the loader, which reads element 0.
            RecurSerializable.SerializeToFile(dlg.FileName, new MlcData[] { MlcData });
            ProgressStatusRequest("MLC data saved to file '"+dlg.FileName+"'.");
          }
        }
        catch(Exception eex)
        {
          ExceptionRequest(GetType().Name+".bt_SaveCopy_ContextMenuStrip_Opening: Exception saving image file.", eex);
        }
      }));
      tsic.SeparatorAdd();
      tsic.Add(ToolStripMenuItemNew(Icons.PreDef.DocDouble.ToBitmap(ToolStripMenuItemIconSize), "Copy all", delegate (object ss, EventArgs ee)
      {
        DataObject data=new DataObject();
        // The clipboard gets the serialized bytes under the custom format and the CSV text for
        // other programs; passing true keeps the data after the application exits.
        data.SetData(Format_MlcData, RecurSerializable.SerializeToMem(MlcData));
        data.SetData(DataFormats.Text, this.ToCSV());
        Clipboard.SetDataObject(data, true);
      }));
      // Paste is enabled only when the clipboard holds data in the custom format; anything that
      // does not deserialize to MlcData is reported as an error.
      tsic.Add(ToolStripMenuItemNew(Icons.PreDef.Paste.ToBitmap(ToolStripMenuItemIconSize), "Paste MLC data", delegate (object ss, EventArgs ee)
      {
        try
        {
          byte[] bytes=Clipboard.GetData(Format_MlcData) as byte[];
          if(RecurSerializable.DeserializeFromMem(bytes) is MlcData newMlcData) MlcData=newMlcData;
          else ExceptionRequest("Clipboard data not convertible into MLC data.");
        }
        catch(Exception ee1) { ExceptionRequest(GetType().Name+".AddMenuItem_FileAndClipboard: Exception pasting palette data.", ee1); }
      }, false, Clipboard.ContainsData(Format_MlcData)));
    } // bt_Save_ContextMenuStrip_Opening

    #endregion // Context menus

    #region Handling of control events

    void this_Load(object sender, EventArgs e)
    {
      UpdateControl();
    }

    void bt_New_Click(object sender, EventArgs e)
    {
      // A new empty data set replaces the current one; the reset data is left untouched.
      MlcData=new MlcData();
    }
    void bt_Reset_Click(object sender, EventArgs e)
    {
      // A clone is assigned so later edits to the current data don't alter the stored reset data.
      MlcData=MlcData_Reset.CloneSmart();
    }
    void bt_Show_Click(object sender, EventArgs e)
    {
      ShowDrawing=!ShowDrawing;
    }

    /// <summary>
    /// Guard that makes a DataChanged raised while this handler runs return at once.
    /// </summary>
    bool ung_LeafPairs_DataChanged_Active = false;
    void ung_LeafPairs_DataChanged(object sender, EventArgs e)
    {
      if(ung_LeafPairs_DataChanged_Active) return;
      ung_LeafPairs_DataChanged_Active=true;
      try
      {
        // Pending grid edits are applied before the values are read back as two column arrays,
        // counts and widths.
        ung_LeafPairs.DataSource_Apply(UnitNumberGridWinCtrl.DataSource_ApplyMode.All);
        double[][] ddRowsLeafWidth=ung_LeafPairs.DataSource_Values;
        // Rows are converted only when both columns have the same number of entries.
        if(ddRowsLeafWidth[0].Length==ddRowsLeafWidth[1].Length)
        {
          List<double> leafWidths = new List<double>();
          int numClusters=ddRowsLeafWidth[0].Length;
          for(int i=0; i<numClusters; i++)
            leafWidths.AddRange(new double[Math.Min(ddRowsLeafWidth[0][i].ToInt(), 500)].AssignConst(ddRowsLeafWidth[1][i]));
          // Widths are written into the current instance, bypassing the MlcData setter, so the
          // grid isn't rebuilt and no MlcDataChanged is raised.
          MlcData.LeafWidth_m=leafWidths.ToArray();
          bc_Drawing.Invalidate();
        }
      }
      catch(Exception eex)
      {
        ExceptionRequest(GetType().Name+".ung_LeafPairs_DataChanged: Exception assigning MLC data.", eex);
      }
      finally { ung_LeafPairs_DataChanged_Active=false; }
    } // ung_LeafPairs_DataChanged


    /// <summary>
    /// Pens and brushes for the drawing are created once per control and reused on every paint.
    /// </summary>
    Pen PenEdge = Pens.Black;
    Brush BrushFill = new SolidBrush(Color.FromArgb(0xc4, Color.LightGreen));
    Brush BrushText = new SolidBrush(Color.Black);
    Pen PenCenter = new Pen(Color.Blue) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
    void bc_Drawing_Paint(object sender, PaintEventArgs e)
    {
      // The background rectangle is one pixel smaller than the client size so its border fits
      // inside the panel.
      Rectangle rectBack=bc_Drawing.ClientRectangle.TopLeft().ToRectangle(bc_Drawing.ClientSize.Deflate(1,1));
      e.Graphics.DrawRectangle(new Pen(ForeColor), rectBack);
      if(this.MlcData!=null && this.MlcData.LeafWidth_m.LengthSafe() > 0)
      {
        rectBack.Shrink(2);
        // The frame is shrunk by 2 more pixels, and the current leaf widths are drawn into it.
        MlcData.DrawMLC(e.Graphics, this.MlcData.LeafWidth_m, 0.3f*rectBack.Width, rectBack, FontLabel, PenEdge, null, BrushFill, PenCenter, BrushText);
      }
      else
      {
        // Without leaf widths, a crossed-out MLC icon of at most 32x32, reduced to fit the frame,
        // is drawn centred instead.
        IconSize iconSize=IconSize.Size32x32;
        Size iconSize1=iconSize.ToSize().Min(rectBack.Size);
        e.Graphics.DrawImage(Icons.PreDef.MLC.ToBitmap(iconSize).Overlay(Icons.PreDef.DeleteRed.ToBitmap(iconSize), 0.7f, ContentAlignment.MiddleCenter),
          rectBack.MiddleCenter().ToRectangle(iconSize1, ContentAlignment.MiddleCenter));
      }
    } // bc_Drawing_Paint
    #endregion // Handling of control events
  } // MlcDataWinCtrl
}
