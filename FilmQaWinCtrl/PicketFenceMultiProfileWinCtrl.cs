/*
 * Shows the profiles of several picket fence analyses overlaid in one chart, with two check lists
 * that choose which images and which profile paths are drawn, and a grid of beam positions below.
 * Setting PicketFenceData refills the check lists and then marks es_Update invalid. Every option
 * setter and every check-list change also ends in InvalidateData. The ValidationEvent of es_Update
 * then calls UpdateData, which rebuilds all chart series and grid columns in one pass and applies
 * them through InvokeSmart. Options are kept in fields, shown on buttons by UpdateButtons, and
 * saved and restored by GetObjectData and SetObjectData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;
using Steema.TeeChart;
using Steema.TeeChart.Drawing;
using Steema.TeeChart.Styles;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using SplitContainer = System.Windows.Forms.SplitContainer;


namespace FilmQaWinCtrl
{
   //******************************************************************************************************************************
   /// <summary>Control for comparison of profile data of a picket fence analysis.</summary>
	public class PicketFenceMultiProfileWinCtrl : BaseControl, IPicketFenceDataArrayRef, IRecurSerializable, IPausable,
																 IGraphicsContentControl, IGraphicsContent, ITableContent, IAxisUnitMode
	{
    /// <summary>
    /// GetObjectData stores this under key 10. SetObjectData reads the axis unit mode at key 26
    /// only when the stored version is at least 1.
    /// </summary>
    private const         int    ClassVersion             = 1;
    /// <summary>
    /// Chart title while nothing is plotted. UpdateData replaces it with a count of images and
    /// profiles, and UpdateData_ClearAll restores it.
    /// </summary>
    private const         string txt_ChartLabelPrefix     = "beam comparison profile";
    /// <summary>
    /// Prefix of the path check list labels; the third path, for example, is labeled 'path 3'.
    /// </summary>
    private const         string txt_CheckListPathLabel   = "path ";

    /// <summary>
    /// Each event below is raised by the property setter of the same name, and only after the value
    /// really changed and InvalidateData was called.
    /// </summary>
    public event EventHandler PicketFenceDataChanged;

    public event EventHandler AxisUnitModeChanged;

    public event EventHandler ChartColorModeChanged;

    public event EventHandler OffsetCompensationModeChanged;

    public event EventHandler NormalizeProfileDataChanged;

    public event EventHandler ShowDetectedExtremaChanged;

    public event EventHandler PreserveImageFlagsChanged;

    public event EventHandler AlwaysAllImageFlagsChanged;

    public event EventHandler PreservePathFlagsChanged;

    public event EventHandler AlwaysAllPathFlagsChanged;

    public event EventHandler GridBeamPosChanged;

    public event EventHandler GridBeamDiffPosSameImageChanged;

    public event EventHandler GridBeamDiffPosRefImageChanged;

    public event EventHandler GridAllAverageChanged;



    /// <summary>
    /// Layout: unc_Profile sits above a second split that holds bc_Panel (both check lists) and
    /// ung_Statistics. The option buttons live in the chart and grid button bars.
    /// </summary>
    UnitNumberChartWinCtrl unc_Profile;
    CheckBoxListWinCtrl    cbl_Images;
    CheckBoxListWinCtrl    cbl_Path;
    UnitNumberGridWinCtrl  ung_Statistics;
    BaseControl            bc_Panel;
    SplitContainerWinCtrl  sc_ProfileAndSplitter;
    SplitContainerWinCtrl  sc_PanelAndStatistics;
    ButtonWinCtrl          bt_ChartColorMode;
    ButtonWinCtrl          bt_NormalizeProfileData;
    ButtonWinCtrl          bt_OffsetCompensationMode;
    ButtonWinCtrl          bt_GridBeamPos;
    ButtonWinCtrl          bt_GridBeamDiffPosSameImage;
    ButtonWinCtrl          bt_GridBeamDiffPosRefImage;
    ButtonWinCtrl          bt_GridAllAverage;

    /// <summary>
    /// Backing fields of the public properties. Each setter compares the new value with these and
    /// returns early when it is unchanged, so change events fire only on real changes.
    /// </summary>
    AxisUnitModes          AxisUnitMode_ = default (AxisUnitModes);
    bool                   PreserveImageFlags_ = true;
    bool                   PreservePathFlags_  = true;
    bool                   AlwaysAllPathFlags_ = false;
    bool                   AlwaysAllImageFlags_ = false;
		/// <summary>
		/// Check flags remembered across refills of the check lists. With preservation on, these
		/// start values make the first fill check only the first two images and the first path, and
		/// leave every other entry unchecked.
		/// </summary>
		bool[]                 Images_Flags_old = new[] {true, true};
		bool[]                 Path_Flags_old = new[] {true};
    ChartColorModes        ChartColorMode_  = ChartColorModes.SameImageSameColor;
    OffsetCompensationModes OffsetCompensationMode_ = OffsetCompensationModes.IsoCenter;
    bool                    NormalizeProfileData_ = true;
    bool                    ShowDetectedExtrema_ = true;
    bool                    GridBeamPos_ = true;
    bool                    GridBeamDiffPosSameImage_ = true;
    bool                    GridBeamDiffPosRefImage_ = true;
    bool                    GridAllAverage_  = true;
    /// <summary>
    /// The PicketFenceData setter compares this by reference.
    /// </summary>
    PicketFenceData[]       PicketFenceData_;
    /// <summary>
    /// Tooltips for the grid columns, in the same group order as the headers given to
    /// DataSource_Set: absolute positions, neighbour differences, then differences to the reference
    /// image.
    /// </summary>
    string[]                ung_Statistics_HeaderToolTips;
    /// <summary>
    /// The constructor passes this to es_Update.ValidationPeriod_ms once. Changing the field later
    /// does not reach es_Update.
    /// </summary>
    int                     Update_ValidationPeriod_ms = 233;

    /// <summary>
    /// Drives the deferred rebuild. InvalidateData marks it, its ValidationEvent runs UpdateData,
    /// and Pause toggles its Enabled flag.
    /// </summary>
    EventSynchronizer es_Update;

    /// <summary>
    /// Palette of twelve series colors. UpdateData picks from it by index modulo 12, so a 13th
    /// color slot reuses Blue.
    /// </summary>
    static Color[] ColorsUserDef = 
    			new[] {
      					Color.Blue, Color.Red, Color.Green, Color.Cyan, Color.Purple, Color.Yellow, Color.Black,
      					Color.Goldenrod, Color.Brown, Color.Orange, Color.Olive, Color.Gray};


    /// <summary>
    /// Builds the control tree and wires the events, then creates es_Update. UpdateUnitsWatched and
    /// UpdateButtons run last so the watched units and the button icons match the field defaults.
    /// </summary>
    public PicketFenceMultiProfileWinCtrl ()
		{
      //----------------------------------------------------------------------------------
      ToolTip_Active = true;



      //----------------------------------------------------------------------------------
      cbl_Images = new CheckBoxListWinCtrl ();
      cbl_Images.Label.Text = "images";
      // Automatic height is off because bc_Panel_UpdateControl sizes both check lists by hand.
      cbl_Images.HeightAutoAdapt = false;
      cbl_Images.OfferFlagSingleSelectionMode = true;

      cbl_Path = new CheckBoxListWinCtrl ();
      cbl_Path.Label.Text = "profiles";
      cbl_Path.HeightAutoAdapt = false;
      cbl_Path.OfferFlagSingleSelectionMode = true;

      bc_Panel = new BaseControl ();
      bc_Panel.Controls_Add (cbl_Images);
      bc_Panel.Controls_Add (cbl_Path);

      //----------------------------------------------------------------------------------
      bt_GridBeamPos  = new ButtonWinCtrl (Resources.Icons.PreDef.Empty);
      // The four grid buttons are toggles (PushButtonMode false). Their Click lambdas below flip
      // the matching Grid property, whose setter redraws the icon.
      bt_GridBeamPos.ImagePadding = ButtonImagePadding;
      bt_GridBeamPos.PushButtonMode = false;
      bt_GridBeamDiffPosRefImage = new ButtonWinCtrl (Resources.Icons.PreDef.Empty);
      bt_GridBeamDiffPosRefImage.ImagePadding = ButtonImagePadding;
      bt_GridBeamDiffPosRefImage.PushButtonMode = false;
      bt_GridBeamDiffPosSameImage = new ButtonWinCtrl (Resources.Icons.PreDef.Empty);
      bt_GridBeamDiffPosSameImage.ImagePadding = ButtonImagePadding;
      bt_GridBeamDiffPosSameImage.PushButtonMode = false;
      bt_GridAllAverage  = new ButtonWinCtrl (Resources.Icons.PreDef.Empty);
      bt_GridAllAverage.ImagePadding = ButtonImagePadding;
      bt_GridAllAverage.PushButtonMode = false;

      ung_Statistics = new UnitNumberGridWinCtrl ();
      ung_Statistics.NumberFormatButtons = true;
      ung_Statistics.ColumnHeadersVisible = true;
      ung_Statistics.ColumnWithText = true;
      ung_Statistics.ReadOnly = true;
      ung_Statistics.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
      ung_Statistics.NumberWithUnit = false;
      // Automatic sizing is off because the split container gives the grid its size.
      ung_Statistics.SizeAutoAdapt = false;
      ung_Statistics.Label.Text = "garden fence analysis";
      ung_Statistics.ColumnWithText = true;
      // Puts the four grid option buttons at the front of the grid label's button row.
      ung_Statistics.LabelCounterButton_Insert (0, bt_GridBeamPos, bt_GridBeamDiffPosSameImage,
                                                   bt_GridBeamDiffPosRefImage, bt_GridAllAverage);

      sc_PanelAndStatistics = new SplitContainerWinCtrl (SplitContainerWinCtrl.PanelOrientation.Vertical,
                                            						 bc_Panel, ung_Statistics);
      // The check-list panel gets 20 % of this split and the grid gets the rest.
      sc_PanelAndStatistics.SplitRatio = 0.20f;


      //----------------------------------------------------------------------------------
      bt_ChartColorMode = new ButtonWinCtrl (Resources.Icons.PreDef.Empty);
      bt_ChartColorMode.ImagePadding = ButtonImagePadding;
      bt_ChartColorMode.PushButtonMode = false;

      bt_NormalizeProfileData = new ButtonWinCtrl (Resources.Icons.PreDef.Empty);
      bt_NormalizeProfileData.ImagePadding = ButtonImagePadding;
      bt_NormalizeProfileData.PushButtonMode = false;

      bt_OffsetCompensationMode = new ButtonWinCtrl (Resources.Icons.PreDef.Empty);
      bt_OffsetCompensationMode.ImagePadding = ButtonImagePadding;
      bt_OffsetCompensationMode.PushButtonMode = false;

      unc_Profile = new UnitNumberChartWinCtrl ();
      unc_Profile.LabelChart.Text = txt_ChartLabelPrefix;
      unc_Profile.DisplayMode = UnitNumberChartWinCtrl.DisplayModes.RightAxisCoverPlotView;
      unc_Profile.TitleModeChart = UnitNumberChartWinCtrl.TitleModes.ChartTitle;
      // Adds the offset, normalize and color mode buttons at the front of the chart's own button
      // bar, ahead of its existing buttons.
      unc_Profile.ButtonBarWinCtrl.ClientControls = unc_Profile.ButtonBarWinCtrl.ClientControls.InsertRange (
																			0, bt_OffsetCompensationMode, bt_NormalizeProfileData, bt_ChartColorMode);

      sc_ProfileAndSplitter = new SplitContainerWinCtrl (SplitContainerWinCtrl.PanelOrientation.Horizontal,
                                            							unc_Profile, sc_PanelAndStatistics);
      // The chart gets 60 % of the outer split. Both split ratios are saved under keys 20 and 21.
      sc_ProfileAndSplitter.SplitRatio = 0.60f;

      // Only the outer split container is a direct child; UpdateControl stretches it over the
      // client area.
      Controls_Add (sc_ProfileAndSplitter);


      //----------------------------------------------------------------------------------
      cbl_Images.ContextMenuStrip_Opening += cbl_Images_ContextMenuStrip_Opening;
      cbl_Path.ContextMenuStrip_Opening += cbl_Path_ContextMenuStrip_Opening;
      unc_Profile.ContextMenuStrip_Chart_Opening += unc_Profile_ContextMenuStrip_Chart_Opening;
      ung_Statistics.ContextMenuStrip_Opening += ung_Statistics_ContextMenuStrip_Opening;

      // Both buttons get menus that are rebuilt from the enum values on every opening. Their Click
      // handlers show these menus at the mouse position.
      bt_ChartColorMode.ContextMenuStrip = ContextMenuStripNew (bt_ChartColorMode_ContextMenuStrip_Opening);
      bt_OffsetCompensationMode.ContextMenuStrip = ContextMenuStripNew (bt_OffsetCompensationMode_ContextMenuStrip_Opening);

      Load         += this_Load;
      // A size change only redoes the layout and does not rebuild the data.
      SizeChanged  += UpdateControl;
      Disposed     += this_Disposed;

      UnitsWatchedChanged         += this_UnitsWatchedChanged;
      UnitsWatchedStandardChanged += this_UnitsWatchedChanged;
      AxisUnitModeChanged         += this_AxisUnitModeChanged;

      // The check lists inside bc_Panel are laid out by hand whenever the panel is resized.
      bc_Panel.SizeChanged += bc_Panel_UpdateControl;
      // Both lists share the same handlers, and a single check and a change of the whole flag
      // array both end in InvalidateData.
      cbl_Images.FlagCheck += cbl_XXX_FlagCheck;
      cbl_Images.FlagsChanged	+= cbl_XXX_FlagsChanged;
      cbl_Path.FlagCheck		 += cbl_XXX_FlagCheck;
      cbl_Path.FlagsChanged	 += cbl_XXX_FlagsChanged;
      bt_ChartColorMode.Click				 += bt_ChartColorMode_Click;
      bt_OffsetCompensationMode.Click += bt_OffsetCompensationMode_Click;
      bt_NormalizeProfileData.Click	 += bt_NormalizeProfileData_Click;
      // A click flips the property. Its setter updates the button icon and invalidates the data,
      // so the grid gains or loses that column group at the next rebuild.
      bt_GridBeamPos.Click           += (ss,ee) => GridBeamPos = !GridBeamPos;
      bt_GridBeamDiffPosRefImage.Click += (ss,ee) => GridBeamDiffPosRefImage = !GridBeamDiffPosRefImage;
      bt_GridBeamDiffPosSameImage.Click += (ss,ee) => GridBeamDiffPosSameImage = !GridBeamDiffPosSameImage;
      bt_GridAllAverage.Click        += (ss,ee) => GridAllAverage = !GridAllAverage;

      ung_Statistics.HeaderToolTipTextChanged += ung_Statistics_HeaderToolTipTextChanged;

			//--- transfer of data from background to forground way ------------------------
      es_Update                   = new EventSynchronizer ();
      // es_Update starts enabled only if the control is enabled; Pause later flips this flag.
      es_Update.Enabled           = Enabled;
      es_Update.EnableOnInvalidation = false;
      es_Update.ValidationPeriod_ms = Update_ValidationPeriod_ms;
      // Each validation of es_Update calls UpdateData through es_Update_ValidationEvent.
      es_Update.ValidationEvent   += es_Update_ValidationEvent;
      es_Update.Owner             = this;
      ExceptionInvoker_Add (es_Update);

      
      //----------------------------------------------------------------------------------
      UpdateUnitsWatched ();
      UpdateButtons ();
		}
		//==================================================================================



    //==================================================================================
    // class serialization

    public virtual void GetObjectData (string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // Chart and grid state are stored under keys 0 and 1, the version under 10, and the options
      // and split ratios under 11 to 26, all below this prefix.
      prefix += "_";
      unc_Profile.GetObjectData (prefix + 0, info, context);
      ung_Statistics.GetObjectData (prefix + 1, info, context);

      info.AddValue (prefix + 10, ClassVersion);

      // PreserveImageFlags is written here and again at key 22. SetObjectData reads both, so the
      // value read from key 22 is the one that remains.
      info.AddValue (prefix + 11, PreserveImageFlags);
      info.AddValue (prefix + 12, (int) ChartColorMode_);
      info.AddValue (prefix + 13, (int) OffsetCompensationMode_);
      info.AddValue (prefix + 14, NormalizeProfileData_);
      info.AddValue (prefix + 15, ShowDetectedExtrema_);

      info.AddValue (prefix + 16, GridBeamPos_);
      info.AddValue (prefix + 17, GridBeamDiffPosSameImage_);
      info.AddValue (prefix + 18, GridBeamDiffPosRefImage_);
      info.AddValue (prefix + 19, GridAllAverage_);

      // Split ratios are stored as floats and read back with GetSingle.
      info.AddValue (prefix + 20, sc_ProfileAndSplitter.SplitRatio);
      info.AddValue (prefix + 21, sc_PanelAndStatistics.SplitRatio);

      info.AddValue (prefix + 22, PreserveImageFlags);
      info.AddValue (prefix + 23, PreservePathFlags);
      info.AddValue (prefix + 24, AlwaysAllImageFlags);
      info.AddValue (prefix + 25, AlwaysAllPathFlags);

      // Stored as an int. It is read back only when the stored version is at least 1.
      info.AddValue (prefix + 26, (int) AxisUnitMode_);
    }
    //----------------------------------------------------------------------------------
    bool SetObjectDataActive = false;
    /// <summary>
    /// Restores state in the same key order that GetObjectData writes. Each property setter
    /// invalidates the data when its value changes, and a final InvalidateData follows once the
    /// control is loaded.
    /// </summary>
    public virtual void SetObjectData (string prefix, ISerializationInfo info, IStreamingContext context)
    {
      if (SetObjectDataActive)
        return;
      SetObjectDataActive = true;
      try
      {
        prefix += "_";
        unc_Profile.SetObjectData (prefix + 0, info, context);
        ung_Statistics.SetObjectData (prefix + 1, info, context);
        // The version read here decides further down whether key 26 is read at all.
        var ClassVersion_ = info.GetInt32 (prefix + 10);

        PreserveImageFlags = info.GetBoolean (prefix + 11);
        ChartColorMode = (ChartColorModes) info.GetInt32 (prefix + 12);
        OffsetCompensationMode = (OffsetCompensationModes) info.GetInt32 (prefix + 13);
        NormalizeProfileData = info.GetBoolean (prefix + 14);
        ShowDetectedExtrema = info.GetBoolean (prefix + 15);

        GridBeamPos = info.GetBoolean (prefix + 16);
        GridBeamDiffPosSameImage = info.GetBoolean (prefix + 17);
        GridBeamDiffPosRefImage = info.GetBoolean (prefix + 18);
        GridAllAverage = info.GetBoolean (prefix + 19);

        sc_ProfileAndSplitter.SplitRatio = info.GetSingle (prefix + 20);
        sc_PanelAndStatistics.SplitRatio = info.GetSingle (prefix + 21);

        // Order matters. If both flags were stored as true, setting AlwaysAllImageFlags afterwards
        // clears PreserveImageFlags again, so the result is Preserve false and AlwaysAll true.
        PreserveImageFlags = info.GetBoolean (prefix + 22);
        PreservePathFlags = info.GetBoolean (prefix + 23);
        AlwaysAllImageFlags = info.GetBoolean (prefix + 24);
        AlwaysAllPathFlags = info.GetBoolean (prefix + 25);

        // Data with a version below 1 gets the default axis mode instead of reading key 26.
        AxisUnitMode = (ClassVersion_ >= 1) ? (AxisUnitModes) info.GetInt32 (prefix + 26) : default (AxisUnitModes);
      }
      finally
      {
        SetObjectDataActive = false;
      }
      // The setters only invalidate on real changes. This call forces a rebuild even when every
      // restored value equals the current one, but only after the control has loaded.
      if (Loaded)
        InvalidateData ();
    }
    //----------------------------------------------------------------------------------
    public void DrawContentToBitmap (Bitmap Bitmap, Rectangle BitmapTargetBound)
    {
      // Graphics export covers only the profile chart; the grid's values go out through
      // TableContent.
      unc_Profile.DrawContentToBitmap (Bitmap, BitmapTargetBound);
    }
    //----------------------------------------------------------------------------------
    public Size ContentSize
    {
      get { return unc_Profile.ContentSize; } 
    }
    //----------------------------------------------------------------------------------
    public Size SizeFromContentSize (Size ContentSize)
    {
      // Size computation is delegated to the chart as well, matching DrawContentToBitmap.
      return unc_Profile.SizeFromContentSize (ContentSize);
    }
    //----------------------------------------------------------------------------------
    public string[][] TableContent 
    { 
      get { return ung_Statistics.TableContent; } 
    }
    //==================================================================================
    public PicketFenceData[] PicketFenceData
    {
      get { return PicketFenceData_; } 
      // The comparison is by reference. Assigning the same array instance again, even with changed
      // contents, neither refills the check lists nor rebuilds the data.
      set { if (PicketFenceData_ == value)  return;
            PicketFenceData_ = value; 
            // The check lists are refilled before the invalidation, so the next UpdateData reads
            // flags that match the new data.
            UpdateCheckBoxLists ();
            InvalidateData ();
            PicketFenceDataChanged?.Invoke (this, EventArgs.Empty);
          }
    }
    //----------------------------------------------------------------------------------
    bool UpdateCheckBoxListsActive	= false;
    /// <summary>
    /// Rebuilds both check lists from PicketFenceData: one image entry per element, and path
    /// entries up to the largest path count among them. Flags come from the remembered flags when
    /// preservation is on, or become all true when AlwaysAll is on. Otherwise no flags are assigned
    /// here.
    /// </summary>
    void UpdateCheckBoxLists ()
    {
      //--- guard against reentrancy ---
      if (UpdateCheckBoxListsActive)
        return;
      UpdateCheckBoxListsActive = true;
      try
      {
        try
        {
          //--- keep current flags if the underlying array has a length ---
          if (cbl_Images.Flags.LengthSafe () > 0)  Images_Flags_old = cbl_Images.Flags;
          // Current flags are remembered before Clear. An empty flag array keeps the earlier
          // remembered flags, so a selection survives a pass through empty data.
          if (cbl_Path.Flags.LengthSafe () > 0)    Path_Flags_old = cbl_Path.Flags;

          var pfda = PicketFenceData;

          //--- clear check lists ---
          cbl_Images.Clear ();
          cbl_Path.Clear ();

          //--- fill check lists ---
          if (!pfda.IsNullOrEmpty ())
          {
            //--- images ---
            cbl_Images.Labels = pfda.Convert ((pfdx, ix) =>  (new StringWithObject <PicketFenceData> (
                                                               "image " + (ix+1).ToString () + " '" +
                                                                pfdx.BitmapManagedName, pfdx)).ToString () + "'");
            //--- path ---
            var pathCnt = pfda.Convert (pfdx => pfdx.ProfilePath.LengthSafe ()).Max ();
            // The path count is the maximum over all images; images with 3 and 5 profile paths,
            // for example, give the labels 'path 1' to 'path 5'.
            cbl_Path.Labels = new string[pathCnt].Assign (ix => txt_CheckListPathLabel + (ix+1));

            //--- set flags saved before ---
            if  (PreserveImageFlags && (Images_Flags_old.LengthSafe () > 0))
                 cbl_Images.Flags = new bool[cbl_Images.Labels.LengthSafe ()].Assign (ix => (ix < Images_Flags_old.Length)
                                                                                           ? Images_Flags_old[ix] : false); 

            else if (AlwaysAllImageFlags)
                 cbl_Images.Flags = new bool[cbl_Images.Labels.LengthSafe ()].AssignConst (true);


            // Preservation takes priority over AlwaysAll. Old flags are copied by index, and
            // positions beyond them stay unchecked, e.g. old {true,false} with three new paths
            // gives {true,false,false}; images are treated the same way above.
            if  (PreservePathFlags && (Path_Flags_old.LengthSafe () > 0))
                 cbl_Path.Flags = new bool[cbl_Path.Labels.LengthSafe ()].Assign (ix => (ix < Path_Flags_old.Length)
                                                                                              ? Path_Flags_old[ix] : false); 

            else if (AlwaysAllPathFlags)
                 cbl_Path.Flags = new bool[cbl_Path.Labels.LengthSafe ()].AssignConst (true);
          }
        }
        catch (Exception exc)
        {
          // A failure while assigning flags is reported through ExceptionRequest, and the finally
          // block still releases the reentrancy guard.
          ExceptionRequest (GetType ()?.ToString () + ".UpdateCheckBoxLists: Exception assigning check flags.", exc);
        }
      }
      finally
      {
        UpdateCheckBoxListsActive = false;
      }
    }
    //==================================================================================
    void InvalidateData ()
    {
      // This only marks es_Update. The rebuild happens later in es_Update_ValidationEvent, or at
      // once through UpdateDataNow.
      es_Update.Invalidate ();
    }
    //----------------------------------------------------------------------------------
    void UpdateData ()
    {
      // Rebuilds the chart series and grid columns from the checked images and paths. Everything
      // is cleared first, and with null or empty data the method stops there, leaving an empty
      // chart that carries only the title prefix.
      try
      { 
        var pfda = PicketFenceData;

        //--- clear ---
        UpdateData_ClearAll ();
        // Series are collected below with DataSource_Value and applied in one step by
        // DataSource_Update inside the final InvokeSmart.
        unc_Profile.DataSource_Clear ();

        //--- fill ---
        if (!pfda.IsNullOrEmpty ())
        {
          // All chart x values and all grid values are converted to the unit of the current
          // AxisUnitMode.
          var DisplayUnit = UnitSystem [AxisUnitMode.ToUnitId ()];
          var imgIndexArray    = cbl_Images.FlagsCheckedIndexArray;
          // From here on pfda holds only the checked images. imgIndexArray maps a position in it
          // back to the original image, e.g. checking images 1 and 3 gives {0,2} and series labels
          // that say 'img 3'.
          pfda                 = pfda.Filter (imgIndexArray);
          // pathIndexArray lists the checked paths in the same way and filters every image's
          // Profiles below.
          var pathIndexArray   = cbl_Path.FlagsCheckedIndexArray;

          // The y unit and axis titles follow NormalizeProfileData: the reduced unit for [0,1]
          // scaling, and the color channel unit for raw values.
          unc_Profile.DataSource_Label ("Picket fence comparison profile", 
                                        DisplayUnit, 
                                        NormalizeProfileData ? UnitSystem [UnitId.Reduced] : UnitSystem [UnitId.ColorChannel],
                                        "horizontal position",
                                        NormalizeProfileData ? "normalized profile" : "color profile",
                                        "pos",
                                        NormalizeProfileData ? "norm" : "col");

          // One reference range and one resolution serve every image: the range runs from 0 to the
          // widest checked image, and the resolution is the largest horizontal dpi among them.
          var ReferenceRange = new RangeScalar (0, pfda.MaximumValue (pfdx => pfdx.BitmapManagedSize.Width));
          var ResolutionDpi  = pfda.MaximumValue (pfdx => pfdx.BitmapManagedResolutionDpi.X).ToFloat ();

          var colors      = ColorsUserDef;
          // Pointer styles and colors are collected alongside the series added below. The style
          // list starts with one Nothing entry before them.
          var pStyles     = new List <PointerStyles> ();
          pStyles.Add (PointerStyles.Nothing);
          var colors_ud   = new List <Color> ();

          //--- calculate mean iso center position of all images ---
          double sum_x = 0;
          double sum_y = 0;
          // Mean machine iso center over the checked images; iso center X values of 100 and 104,
          // for example, give 102.
          for (int i_pfd=0; i_pfd<pfda.Length; i_pfd++)
          {
              sum_x              += pfda[i_pfd].IsoCenterMachine.X;
              sum_y              += pfda[i_pfd].IsoCenterMachine.Y;
          }
          var IsoCenterMachine = new PointF ((sum_x / pfda.Length.Max (1)).ToFloat (), (sum_y / pfda.Length.Max (1)).ToFloat ());

          //--- determine image offset ---
          var offsetCompMode = OffsetCompensationMode;
          // One horizontal shift per checked image, added to every x value of that image. A new
          // array starts at zero, so OffsetCompensationModes.None, which has no case below, leaves
          // every shift at 0.
          var ImageOffset_X  = new float [pfda.Length];
          switch (offsetCompMode)
          {
            // Moves each image so its iso center X lands on the mean; with a mean of 102, images
            // at 100 and 104 get shifts of +2 and -2.
            case OffsetCompensationModes.IsoCenter            : ImageOffset_X.Assign (ix => IsoCenterMachine.X - pfda[ix].IsoCenterMachine.X);
                                                                break;
            // Takes the X of the first line at the image's iso center height and aligns every
            // image to the average of these values. An image without lines enters that average
            // with 0.
            case OffsetCompensationModes.LeftBeam             : var LeftBeam_X     = pfda.Convert (pfdx => (pfdx.Lines.LengthSafe () > 0) ? pfdx.Lines[0].XfromY (pfdx.IsoCenterMachine.Y) : 0d);
                                                                var LeftBeam_X_Ave = LeftBeam_X.Statistics ().Ave;
																																ImageOffset_X.Assign (ix => (LeftBeam_X_Ave - LeftBeam_X[ix]).ToFloat ());
                                                                break;
            // Same as the left beam case, using the last line of each image.
            case OffsetCompensationModes.RightBeam            : var RightBeam_X     = pfda.Convert (pfdx => (pfdx.Lines.LengthSafe () > 0) ? pfdx.Lines[pfdx.Lines.Length-1].XfromY (pfdx.IsoCenterMachine.Y) : 0d);
                                                                var RightBeam_X_Ave = RightBeam_X.Statistics ().Ave;
																																ImageOffset_X.Assign (ix => (RightBeam_X_Ave - RightBeam_X[ix]).ToFloat ());
                                                                break;
            // Per image, finds the line whose X at the image's iso center height lies nearest to
            // the mean iso center X, by maximizing the negated distance, and returns that X.
            case OffsetCompensationModes.BeamNearIsoCenter    : double ClosestLineIndex (PicketFenceData pfdx)
                                                                {
                                                                  if (pfdx.Lines.LengthSafe () > 0)
  																																	return pfdx.Lines.Maximum (lx => -Math.Abs (IsoCenterMachine.X - lx.XfromY (pfdx.IsoCenterMachine.Y))).XfromY (pfdx.IsoCenterMachine.Y);
                                                                  else
                                                                    return 0;
                                                                }

                                                                // These center beam positions are then aligned to
                                                                // their average, just like the left and right beam
                                                                // modes.
                                                                var CenterBeam_X     = pfda.Convert (pfdx => ClosestLineIndex (pfdx));
                                                                var CenterBeam_X_Ave = CenterBeam_X.Statistics ().Ave;
                                                                ImageOffset_X.Assign (ix => (CenterBeam_X_Ave - CenterBeam_X[ix]).ToFloat ());
                                                                break;
          }
          // Any NaN shift is replaced by 0, so one bad image cannot turn every x value of its
          // series into NaN.
          ImageOffset_X = ImageOffset_X.Convert (fx => float.IsNaN (fx) ? 0 : fx);

          //--- set data ---
          var cInd = 0;
          var colCnt = 0;
          for (int i_pfd=0; i_pfd<pfda.Length; i_pfd++)
          {
            // Profiles of this image restricted to the checked paths. Here i indexes the filtered
            // array, and pathIndexArray[i] gives the original path.
            var ArrayLocalMinMaxArray = pfda[i_pfd].Profiles.Filter (pathIndexArray);
            for (int i = 0; i < ArrayLocalMinMaxArray.Length; i++)
            {
              // A profile without x values gets no series, and also no color or pointer entry, so
              // the series, color and style lists stay in step.
              if (ArrayLocalMinMaxArray[i].x.LengthSafe () > 0)
              {
                var y_arr = ArrayLocalMinMaxArray[i].y;
                // Scales a CloneSmart of y into [0,1] using the range of y itself.
                if (NormalizeProfileData)
                  y_arr =	y_arr.ToRange ().ScaleTo01 (y_arr.CloneSmart ());

                // The series name combines the original image and path numbers, e.g. 'img 3 path
                // 2'. Each x is shifted by the image offset before it is converted to the axis
                // unit.
                unc_Profile.DataSource_Value ("img " + (imgIndexArray[i_pfd]+1) + " path " + (pathIndexArray[i]+1), 
                                              ArrayLocalMinMaxArray[i].x.Convert (dx=>
                                              BasicsWinCtrl.ClassExtensions.ToAxisUnitValue (AxisUnitMode, dx + ImageOffset_X [i_pfd], 
                                                                                             ResolutionDpi, ReferenceRange)),
                                              y_arr, false, 2, DashStyle.Solid);

                pStyles.Add (PointerStyles.Nothing);
                // Color index by mode: the filtered path index for SameProfileSameColor, the
                // filtered image index for SameImageSameColor, and a running count otherwise; in
                // the running count the 13th series wraps to the first palette color.
                switch (ChartColorMode)
                {
                  case ChartColorModes.SameProfileSameColor : cInd      = i;
                                                              break;
                  case ChartColorModes.SameImageSameColor   : cInd      = i_pfd;
                                                              break;
                  default                                   : cInd      = colCnt++;
                                                              break;
                }
                colors_ud.Add (colors[cInd % colors.Length]);
              }
            }
          }

          // The running count restarts here. In DifferentColors mode the n-th extrema series
          // therefore takes the color of the n-th profile series, as long as every drawn profile
          // has extrema data.
          colCnt = 0;
          if (ShowDetectedExtrema)
          {
            for (int i_pfd=0; i_pfd<pfda.Length; i_pfd++)
            {
              var mmda = pfda[i_pfd].Profiles.Filter (pathIndexArray);
              // Images with UseDarkColor show their MinData and all others show their MaxData. The
              // series name says 'min' or 'max' to match.
              var useDarkColor = pfda[i_pfd].UseDarkColor;
              var useColorStr = useDarkColor ? "min" : "max";
              for (int i = 0; i < mmda.Length; i++)
              {
                if (mmda[i].x.LengthSafe () > 0)
                {
                  var mmd = useDarkColor ? mmda[i].MinData : mmda[i].MaxData;
                  if (mmd != null)
                  {
                    // Extrema x values get the same image shift and unit conversion as their
                    // profile, so the points sit on its curve.
                    var x = mmd.Convert (mmdx => BasicsWinCtrl.ClassExtensions.ToAxisUnitValue (AxisUnitMode, mmdx.x + ImageOffset_X [i_pfd], 
                                                                                                ResolutionDpi, ReferenceRange));
                    var y = mmd.Convert (mmdx => mmdx.y);
                    // Extrema y values are scaled with the range of the whole profile y, not their
                    // own range, so they follow the same scaling as the normalized profile curve.
                    if (NormalizeProfileData)
                      y =	mmda[i].y.ToRange ().ScaleTo01 (y.CloneSmart ());
   
                    unc_Profile.DataSource_Value ("img " + (imgIndexArray[i_pfd]+1) + " " + useColorStr + " " + (pathIndexArray[i]+1), 
                                                  x,
                                                  y,
                                                  true);

                    pStyles.Add ((PointerStyles) (-1));
                    switch (ChartColorMode)
                    {
                      case ChartColorModes.SameProfileSameColor : cInd      = i;
                                                                  break;
                      case ChartColorModes.SameImageSameColor   : cInd      = i_pfd;
                                                                  break;
                      default                                   : cInd      = colCnt++;
                                                                  break;
                    }
                    colors_ud.Add (colors[cInd % colors.Length]);
                  }
                }
              }
            }
          }

         // Colors and pointer styles are handed over as one array each, once every series is
         // known.
         unc_Profile.ColorsUserDef  = colors_ud.ToArray ();
         unc_Profile.PointerStyles  = pStyles.ToArray ();
         unc_Profile.PointerMode    = UnitNumberChartWinCtrl.PointerModes.WithLine;


          // The title counts the checked images and paths, e.g. 'beam comparison profile - 2
          // images, 1 profile'.
          unc_Profile.LabelChart.Text = "beam comparison profile - " + imgIndexArray.LengthSafe () + " image" + "s".If (imgIndexArray.LengthSafe () != 1) + ", " + 
                                                                        pathIndexArray.LengthSafe () + " profile" + "s".If (pathIndexArray.LengthSafe () != 1);
          // ------------------------------------------------------

          var lst_HeadersAbsBeam     = new List <string>();
          // Grid columns form three groups, and each group has header, tooltip, unit and value
          // lists: absolute positions, differences to the neighbour beam within an image, and
          // differences to the first checked image.
          var lst_HeadersRelBeam     = new List <string>();
          var lst_HeadersDiffBeam    = new List <string>();
          var lst_HeadersAbsBeamTip  = new List <string>();
          var lst_HeadersRelBeamTip  = new List <string>();
          var lst_HeadersDiffBeamTip = new List <string> ();
          var lst_UnitsAbsBeam       = new List <IUnit> ();
          var lst_UnitsRelBeam       = new List <IUnit> ();
          var lst_UnitsDiffBeam      = new List <IUnit> ();
          var lst_ValuesAbsBeam      = new List <double[]>();
          var lst_ValuesRelBeam      = new List <double[]> ();
          var lst_ValuesDiffBeam     = new List <double[]> ();
          // The largest line count over the checked images sets the length of the sum arrays and
          // the number of beam labels in the grid.
          var LineLengthMax          = pfda.MaximumValue (pfdx => pfdx.Lines.LengthSafe ());
          // Positions of the first checked image, which serve as the reference for the difference
          // group.
          double[] ValuesAbsBeam0    = null;
          double[] ValuesBeamPos; 
          // Running sums over the images; they are scaled to averages after the loop.
          double[] ValuesAbsBeamAve  = new double[LineLengthMax];
          double[] ValuesRelBeamAve  = new double[LineLengthMax];
          double[] ValuesDiffBeamAve = new double[LineLengthMax];
          for (int i_pfd=0; i_pfd<pfda.Length; i_pfd++)
          {
            var lines                        = pfda[i_pfd].Lines;
            var imgOffsetX                   = ImageOffset_X [i_pfd];
            // IsoCenterMachine now holds this image's own iso center instead of the mean, so each
            // beam is read at the image's own iso center height.
            IsoCenterMachine                 = pfda[i_pfd].IsoCenterMachine;
            // Position per line: the X at iso center height plus the image shift, converted to the
            // axis unit.
            ValuesBeamPos                    = lines.Convert (lx => BasicsWinCtrl.ClassExtensions.ToAxisUnitValue (AxisUnitMode, (lx.XfromY (IsoCenterMachine.Y) + imgOffsetX),
                                                                                                                ResolutionDpi, ReferenceRange));
            if (i_pfd == 0)
              ValuesAbsBeam0                 = ValuesBeamPos;

            if (GridBeamPos)
            {           
              lst_HeadersAbsBeamTip.Add("Absolute beam positions at image " + (imgIndexArray[i_pfd]+1) + ".");
              lst_HeadersAbsBeam.Add("pos @ img " + (imgIndexArray[i_pfd] + 1));

              lst_UnitsAbsBeam.Add (DisplayUnit);
              lst_ValuesAbsBeam.Add(ValuesBeamPos);
              // Adds this image's positions to the running sum; [10,20] and [12,22], for example,
              // sum to [22,42] and later average to [11,21].
              ValuesAbsBeamAve = ValuesAbsBeamAve.Add (ValuesBeamPos);
            }

            if (GridBeamDiffPosSameImage)
            {
              // Difference to the previous beam. The first beam is compared with itself and gets
              // 0, e.g. positions 10, 20, 31 give 0, 10, 11.
              var ValuesRelBeamPos = new double [ValuesBeamPos.Length].Assign (ix => ValuesBeamPos[ix]-ValuesBeamPos[Math.Max (0, ix-1)]);
              lst_HeadersRelBeamTip.Add ("Difference between neighbor beams in image " + (imgIndexArray[i_pfd]+1) + ".");
              lst_HeadersRelBeam.Add ("Δ @ img " + (imgIndexArray[i_pfd]+1));

              lst_UnitsRelBeam.Add (DisplayUnit);
              lst_ValuesRelBeam.Add(ValuesRelBeamPos);
              ValuesRelBeamAve = ValuesRelBeamAve.Add (ValuesRelBeamPos);

            }

            // The arrays are compared by reference. Only the first image's array is
            // ValuesAbsBeam0, so that image gets no difference column.
            if (GridBeamDiffPosRefImage && (ValuesAbsBeam0 != ValuesBeamPos))
            {
              // Beams beyond the reference image's line count get NaN; an image with 12 lines
              // against a reference with 10 has its last two entries NaN.
              var ValuesDiffBeamPos = new double [ValuesBeamPos.Length].Assign (ix => (ix < ValuesAbsBeam0.Length) 
                                                                                                         ? ValuesBeamPos[ix]-ValuesAbsBeam0[ix]
                                                                                                         : double.NaN);
              lst_HeadersDiffBeamTip.Add("Difference between beam in image " + (imgIndexArray[i_pfd] + 1) + 
                                         " and same beam (same beam index) in reference image " + (imgIndexArray[0]+1) + ".");
              // The header names both original image numbers, e.g. 'Δ img 5 - 2' when images 2 and
              // 5 are checked.
              lst_HeadersDiffBeam.Add ("Δ img " + (imgIndexArray[i_pfd] + 1) + " - " + (imgIndexArray[0] + 1));

              lst_UnitsDiffBeam.Add (DisplayUnit);
              lst_ValuesDiffBeam.Add (ValuesDiffBeamPos);
              ValuesDiffBeamAve = ValuesDiffBeamAve.Add (ValuesDiffBeamPos);
            }
          }

          // Average columns are appended at the end of each shown group. Each sum is divided by
          // that group's own column count.
          if (GridAllAverage)
          { 
            if (GridBeamPos)
            {
              // Max(1) keeps the divisor at least 1 when the list is empty.
              ValuesAbsBeamAve = ValuesAbsBeamAve.Scale (1d/lst_ValuesAbsBeam.Count.Max (1));
              lst_HeadersAbsBeamTip.Add ("Average absolute beam positions.");
              lst_HeadersAbsBeam.Add("average pos");
              lst_UnitsAbsBeam.Add (DisplayUnit);
              lst_ValuesAbsBeam.Add(ValuesAbsBeamAve);
            }

            if (GridBeamDiffPosSameImage)
            {
              ValuesRelBeamAve = ValuesRelBeamAve.Scale (1d/lst_ValuesRelBeam.Count.Max (1));
              lst_HeadersRelBeamTip.Add ("Average difference between neighbor beams.");
              lst_HeadersRelBeam.Add ("average Δ");

              lst_UnitsRelBeam.Add (DisplayUnit);
              lst_ValuesRelBeam.Add(ValuesRelBeamAve);
            }

            if (GridBeamDiffPosRefImage && (imgIndexArray.LengthSafe () > 0))
            {
              // The divisor is the number of difference columns, which is one fewer than the
              // checked images; three images give two columns and a divisor of 2. With a single
              // image there are no difference columns, and the sum keeps its initial zeros.
              ValuesDiffBeamAve = ValuesDiffBeamAve.Scale (1d/lst_ValuesDiffBeam.Count.Max (1));
              lst_HeadersDiffBeamTip.Add("Average difference between beam with respect to " +
                                         "reference image " + (imgIndexArray[0]+1) + ".");
              lst_HeadersDiffBeam.Add("average Δ vs img " + (imgIndexArray[0]+1));

              lst_UnitsDiffBeam.Add (DisplayUnit);
              lst_ValuesDiffBeam.Add (ValuesDiffBeamAve);
            }
          }

          // ------------------------------------------------------

          InvokeSmart (delegate	(object ss, EventArgs ee)
                              { 
                                // Applies everything in one InvokeSmart call, after all chart and
                                // grid values have been computed above.
                                try
                                {
                                  //--- datasource for grid ---
                                  ung_Statistics.DataSource_Clear ();

                                  //--- datasource for chart (for reference line plot) ---
                                  unc_Profile.DataSource_Update ();

                                  // Tooltips are joined in the same group order as the headers,
                                  // units and values, so ung_Statistics_HeaderToolTipTextChanged
                                  // can index them by data column.
                                  ung_Statistics_HeaderToolTips = lst_HeadersAbsBeamTip.ToArray ().Append (lst_HeadersRelBeamTip.ToArray ())
                                                                                                  .Append (lst_HeadersDiffBeamTip.ToArray ());
                                  ung_Statistics.DataSource_Set (lst_HeadersAbsBeam.ToArray ().Append (lst_HeadersRelBeam.ToArray ())
                                                                                               .Append (lst_HeadersDiffBeam.ToArray ()), 
                                                                 lst_UnitsAbsBeam.ToArray ().Append (lst_UnitsRelBeam.ToArray ())
                                                                                            .Append (lst_UnitsDiffBeam.ToArray ()),
                                                                 lst_ValuesAbsBeam.ToArray ().Append (lst_ValuesRelBeam.ToArray ())
                                                                                             .Append (lst_ValuesDiffBeam.ToArray ()));
                                  // Labels entries 0 to LineLengthMax-1 as 'beam 1' onward.
                                  for (int i=0; i < LineLengthMax; i++) 
                                    ung_Statistics.ColumnWithText_set (i, "beam " + (i+1).ToString ());
                                }
                                catch (Exception exc)
                                {
                                   ExceptionRequest (GetType ()?.ToString () + ".UpdateData.InvokeSmart: " +
																	 "Exception updating table and chart.", exc);
                                }
                              });
        }
      }
      catch (Exception exc)
      {
        // A failure while building the data is reported here. If it happens after
        // UpdateData_ClearAll, the chart and grid stay cleared.
        ExceptionRequest (GetType ()?.ToString () + ".UpdateData: Exception generating table and chart data.", exc);
      }
    }
		//----------------------------------------------------------------------------------
		void UpdateData_ClearAll ()
		{
      // Empties the chart series and the grid and restores the plain title, all in one InvokeSmart
      // call.
      InvokeSmart (delegate (object s, EventArgs e)
	                     {
	                       unc_Profile.DataSource_ValueClear ();
	                       unc_Profile.LabelChart.Text     = txt_ChartLabelPrefix;
	                       ung_Statistics.DataSource_Clear ();
	                     });
		}
    //----------------------------------------------------------------------------------
    bool UpdateDataNowActive = false;
    /// <summary>
    /// Runs the rebuild at once on the caller's thread. It first cancels any pending invalidation
    /// so es_Update does not repeat the work, and a nested call returns at once.
    /// </summary>
    public void UpdateDataNow ()
    {
      if (UpdateDataNowActive)
        return;
      UpdateDataNowActive = true;
      try
      {
        es_Update.CancelInvalidation ();
        UpdateData ();
      }
      finally
      {
        UpdateDataNowActive = false;
      }
    }
    //==================================================================================
    public bool Pause
    { get { return !es_Update.Enabled; }
      // Pause is the inverse of es_Update.Enabled. Pausing disables the object that triggers every
      // rebuild except UpdateDataNow.
      set { var NewEnabled = !value;
            es_Update.Enabled = NewEnabled;
          }
    }
    //----------------------------------------------------------------------------------
    public event EventHandler PauseChanged
    { add    { es_Update.EnabledChanged += value; }
      // Handlers are attached to es_Update.EnabledChanged directly rather than kept by this
      // control.
      remove { es_Update.EnabledChanged -= value; }
    }
    //==================================================================================
    public AxisUnitModes AxisUnitMode
    { get { return AxisUnitMode_; }
      // A new axis mode updates the watched units before invalidating. The control also handles
      // its own AxisUnitModeChanged event and calls InvalidateData a second time.
      set { if (AxisUnitMode_ == value)  return;
            AxisUnitMode_ = value;
            UpdateUnitsWatched ();
            InvalidateData ();
            AxisUnitModeChanged?.Invoke (this, EventArgs.Empty);
          }
    }
    //----------------------------------------------------------------------------------
    void UpdateUnitsWatched ()
    {
      // Watches the unit of the current axis mode and the color channel unit that raw profiles
      // use.
      UnitsWatched = new IUnitId[] {AxisUnitMode_.ToUnitId(), UnitId.ColorChannel};
    }
    //==================================================================================
    public ControlArrayWinCtrl ButtonBarChartWinCtrl
    {
      get { return unc_Profile.ButtonBarWinCtrl; }
    }
    //----------------------------------------------------------------------------------
    public ControlArrayWinCtrl ButtonBarGridWinCtrl
    {
      get { return ung_Statistics.ButtonBarWinCtrl; }
    }
    //==================================================================================
    public enum ChartColorModes { SameProfileSameColor, SameImageSameColor, DifferentColors }
    /// <summary>
    /// A color mode only changes colors, but it still needs a full rebuild because colors are
    /// assigned while the series are added.
    /// </summary>
    public ChartColorModes ChartColorMode
    { get { return ChartColorMode_; }
      set { if (ChartColorMode_ == value)  return;
            ChartColorMode_ = value;
            UpdateButtons ();
            InvalidateData ();
            ChartColorModeChanged?.Invoke (this, EventArgs.Empty);
          }
    }
    //==================================================================================
    public enum OffsetCompensationModes { None=-1, IsoCenter, LeftBeam, BeamNearIsoCenter, RightBeam }
    /// <summary>
    /// None has no case in the switch in UpdateData, so with it every image shift stays 0.
    /// </summary>
    public OffsetCompensationModes OffsetCompensationMode
    { get { return OffsetCompensationMode_; }
      set { if (OffsetCompensationMode_ == value)  return;
            OffsetCompensationMode_ = value;
            UpdateButtons ();
            InvalidateData ();
            OffsetCompensationModeChanged?.Invoke (this, EventArgs.Empty);
          }
    }
    //==================================================================================
    public bool NormalizeProfileData
    { get { return NormalizeProfileData_; }
      // Switches y between [0,1] scaling and raw color channel values; the button icon and the
      // chart menu text follow this flag.
      set { if (NormalizeProfileData_ == value)  return;
            NormalizeProfileData_ = value;
            UpdateButtons ();
            InvalidateData ();
            NormalizeProfileDataChanged?.Invoke (this, EventArgs.Empty);
          }
    }
    //==================================================================================
    public bool ShowDetectedExtrema
    { get { return ShowDetectedExtrema_; }
      // Turns on or off the second series pass in UpdateData, which plots the MinData or MaxData
      // points of each profile.
      set { if (ShowDetectedExtrema_ == value)  return;
            ShowDetectedExtrema_ = value;
            UpdateButtons ();
            InvalidateData ();
            ShowDetectedExtremaChanged?.Invoke (this, EventArgs.Empty);
          }
    }
    //----------------------------------------------------------------------------------
    public int AddMenuItems_ShowDetectedExtrema (ToolStripItemCollection tsic, int pos)
    {
      // Clamps pos into [0, Count], inserts one toggle item there and returns the number of items
      // added, which is 1.
      var lenA = tsic.Count;
      pos      = Math.Max (0, Math.Min (lenA, pos));
      tsic.Insert (pos++, ToolStripMenuItemNew (Resources.Icons.PreDef.ChartSymbols.ToBitmap (ToolStripMenuItemIconSize),
                                               "Show detected extrema", 
                                               (ss,ee) => ShowDetectedExtrema = !ShowDetectedExtrema,
                                               ShowDetectedExtrema,
                                               true,
                                               "Flag indicating whether position of the extrema used to detect the beam lines are shown."));
		  return tsic.Count - lenA;
		}
    //==================================================================================
    public bool PreserveImageFlags
    { get { return PreserveImageFlags_; }
      // Turning preservation on turns AlwaysAll off, while turning it off leaves AlwaysAll as it
      // is. The change affects the next refill of the check lists.
      set { if (PreserveImageFlags_ == value)  return;
            PreserveImageFlags_ = value;
            if (PreserveImageFlags_ && AlwaysAllImageFlags)
              AlwaysAllImageFlags = false;
            InvalidateData ();
            PreserveImageFlagsChanged?.Invoke (this, EventArgs.Empty);
          }
    }
    //==================================================================================
    public bool AlwaysAllImageFlags
    { get { return AlwaysAllImageFlags_; }
      // Turning AlwaysAll on turns preservation off and checks every current image at once.
      // Turning it off leaves the flags unchanged.
      set { if (AlwaysAllImageFlags_ == value)  return;
            AlwaysAllImageFlags_ = value;
            if (AlwaysAllImageFlags)
            { if (PreserveImageFlags_)
                PreserveImageFlags = false;
              if (cbl_Images.Labels.LengthSafe () > 0)
                cbl_Images.Flags = new bool[cbl_Images.Labels.LengthSafe ()].AssignConst (true);
            }
            InvalidateData ();
            AlwaysAllImageFlagsChanged?.Invoke (this, EventArgs.Empty);
          }
    }
    //==================================================================================
    public bool PreservePathFlags
    { get { return PreservePathFlags_; }
      // Same rules as PreserveImageFlags, applied to the path list.
      set { if (PreservePathFlags_ == value)  return;
            PreservePathFlags_ = value;
            if (PreservePathFlags_ && AlwaysAllPathFlags)
              AlwaysAllPathFlags = false;
            InvalidateData ();
            PreservePathFlagsChanged?.Invoke (this, EventArgs.Empty);
          }
    }
    //==================================================================================
    public bool AlwaysAllPathFlags
    { get { return AlwaysAllPathFlags_; }
      // Same rules as AlwaysAllImageFlags: turning it on clears path preservation and checks every
      // current path.
      set { if (AlwaysAllPathFlags_ == value)  return;
            AlwaysAllPathFlags_ = value;
            if (AlwaysAllPathFlags)
            { if (PreservePathFlags_)
              PreservePathFlags = false;
              if (cbl_Path.Labels.LengthSafe () > 0)
                cbl_Path.Flags = new bool[cbl_Path.Labels.LengthSafe ()].AssignConst (true);
            }
            InvalidateData ();
            AlwaysAllPathFlagsChanged?.Invoke (this, EventArgs.Empty);
          }
    }

    /// <summary>
    /// Each of the four grid properties shows or hides one column group in UpdateData and redraws
    /// its button.
    /// </summary>
    public bool GridBeamPos
    {
      get { return GridBeamPos_; }
      set
      {
        if (GridBeamPos_ == value)
          return;
        GridBeamPos_ = value;
        UpdateButtons();
        InvalidateData();
        GridBeamPosChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public bool GridBeamDiffPosSameImage
    {
      get { return GridBeamDiffPosSameImage_; }
      set
      {
        if (GridBeamDiffPosSameImage_ == value)
          return;
        GridBeamDiffPosSameImage_ = value;
        UpdateButtons();
        InvalidateData();
        GridBeamDiffPosSameImageChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public bool GridBeamDiffPosRefImage
    {
      get { return GridBeamDiffPosRefImage_; }
      set
      {
        if (GridBeamDiffPosRefImage_ == value)
          return;
        GridBeamDiffPosRefImage_ = value;
        UpdateButtons();
        InvalidateData();
        GridBeamDiffPosRefImageChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Appends an average column to each shown group.
    /// </summary>
    public bool GridAllAverage
    {
      get { return GridAllAverage_; }
      set
      {
        if (GridAllAverage_ == value)
          return;
        GridAllAverage_ = value;
        UpdateButtons();
        InvalidateData();
        GridAllAverageChanged?.Invoke(this, EventArgs.Empty);
      }
    }


    //==================================================================================
    public UnitNumberChartWinCtrl UnitNumberChartWinCtrl 
    {
      get { return unc_Profile; }
    }
    //----------------------------------------------------------------------------------
    void UpdateButtons ()
    {
			// All icons and tooltips are built first and then assigned in a single InvokeSmart
			// call.
			var img_ChartColorMode = ChartColorMode.ToImage (ComboBoxItemIconSize);
      var txt_ChartColorMode = "Color selection mode\nClick to change color mode.\n\n" +
                               "Selected: " + ChartColorMode.DisplayName ().CapitalizeFirst ();

      var img_OffsetCompensationMode = OffsetCompensationMode.ToImage (ComboBoxItemIconSize);
      var txt_OffsetCompensationMode = "Image offset compensation\nClick to change how the offset between images is compensated.\n\n" +
                                       "Selected: " + OffsetCompensationMode.DisplayName ().CapitalizeFirst ();


			var img_NormalizeProfileData = (NormalizeProfileData ? Resources.Icons.PreDef.ProfileMinMaxNormalized : Resources.Icons.PreDef.ProfileMinMax).ToBitmap (ComboBoxItemIconSize);
      var txt_NormalizeProfileData = "Normalize profile function values to [0,1]\n" +
                                     "Click to toggle between normalized data and color channel value data.\n\n" +
                                     "Selected: " + (NormalizeProfileData ? "Normalized data" : "Color channel data");


      // Each grid group button shows a red delete overlay while its group is off.
      var img_GridBeamPos          = Resources.Icons.PreDef.PicketFenceGrayWithPoints.ToBitmap (ComboBoxItemIconSize).
                                                     Overlay (   (!GridBeamPos ? Resources.Icons.PreDef.OverlayDeleteRed 
                                                                               : Resources.Icons.PreDef.Empty)
                                                                              .ToBitmap (ComboBoxItemIconSize));
      var txt_GridBeamPos          = "Add absolute beam positions to grid\nClick to " + (GridBeamPos ? "delete" : "add") +
                                     " absolute beam positions.\n\n" + "Selected: " + (GridBeamPos ? "Added" : "None");

      var img_GridBeamDiffPosRefImage = Resources.Icons.PreDef.DocDoubleDelta.ToBitmap (ComboBoxItemIconSize).Overlay (
                                                                (!GridBeamDiffPosRefImage ? Resources.Icons.PreDef.OverlayDeleteRed
                                                                                          : Resources.Icons.PreDef.Empty)
                                                                                         .ToBitmap (ComboBoxItemIconSize));
      var txt_GridBeamDiffPosRefImage = "Add differential beam positions to grid\nClick to " + (GridBeamDiffPosRefImage ? "delete" : "add") +
                                        " differential beam positions with respect to first image.\n\n" +
                                        "Selected: " + (GridBeamDiffPosRefImage ? "Added" : "None");
                                        
      var img_GridBeamDiffPosSameImage = Resources.Icons.PreDef.PicketFenceDelta.ToBitmap (ComboBoxItemIconSize).Overlay (
                                                                     (!GridBeamDiffPosSameImage ? Resources.Icons.PreDef.OverlayDeleteRed
                                                                                                : Resources.Icons.PreDef.Empty)
                                                                                                .ToBitmap (ComboBoxItemIconSize));
      var txt_GridBeamDiffPosSameImage = "Add relative beam positions to grid\nClick to " + (GridBeamDiffPosSameImage ? "delete" : "add") +
                                        " relative beam positions with respect to neigbor beam.\n\n" +
                                        "Selected: " + (GridBeamDiffPosSameImage ? "Added" : "None");

      // The average button is drawn fully desaturated while averages are off.
      var img_GridAllAverage       = Resources.Icons.PreDef.Average.ToBitmap (ComboBoxItemIconSize).
                                                                     TransformSaturation (GridAllAverage ? 1.0f : 0f);
      var txt_GridAllAverage       = "Add average values\nClick to " + (GridAllAverage ? "delete" : "add") +
                                     " average.\n\n" + "Selected: " + (GridAllAverage ? "Added" : "None");
			InvokeSmart	 ( delegate 	(object ss, EventArgs ee)
															{	bt_GridAllAverage.Image              = img_GridAllAverage;
                                bt_GridAllAverage.ToolTip_Caption    = txt_GridAllAverage;

                                bt_GridBeamPos.Image                 = img_GridBeamPos;
                                bt_GridBeamPos.ToolTip_Caption       = txt_GridBeamPos;
                                bt_GridBeamDiffPosRefImage.Image     = img_GridBeamDiffPosRefImage;
                                bt_GridBeamDiffPosRefImage.ToolTip_Caption = txt_GridBeamDiffPosRefImage;
                                bt_GridBeamDiffPosSameImage.Image    = img_GridBeamDiffPosSameImage;
                                bt_GridBeamDiffPosSameImage.ToolTip_Caption = txt_GridBeamDiffPosSameImage;


                                bt_ChartColorMode.Image              = img_ChartColorMode;
                                bt_ChartColorMode.ToolTip_Caption    = txt_ChartColorMode;
                                bt_OffsetCompensationMode.Image      = img_OffsetCompensationMode;
                                bt_OffsetCompensationMode.ToolTip_Caption = txt_OffsetCompensationMode;
                                bt_NormalizeProfileData.Image        = img_NormalizeProfileData;
                                bt_NormalizeProfileData.ToolTip_Caption = txt_NormalizeProfileData;
                              }
					  		 );
    }
    //==================================================================================
    void UpdateControl ()
    {
      // Sets the size of the grid label buttons and stretches the outer split container over the
      // client area.
      ung_Statistics.LabelCounterButtonSize = IconSize.Small;
      sc_ProfileAndSplitter.Size = ClientSize;
    }
    //----------------------------------------------------------------------------------
    void UpdateControl (object s, EventArgs e)
    {
      UpdateControl ();
    }
    //----------------------------------------------------------------------------------
    void bc_Panel_UpdateControl ()
    {
      // Places the two check lists inside bc_Panel. They are stacked, images on top, when both fit
      // fully in the height; otherwise they sit side by side with the path list on the right.
      var panelR = bc_Panel.ClientRectangle;
      // Width needed for a path label with five digits, plus two caret widths.
      var pathWidth = (Graphics.MeasureString ("path 00000", cbl_Path.Font).Width + 2*SystemInformation.CaretWidth).ToIntMax ();
      var n_a_h  = cbl_Path.Height_AllItemsVisible;
      var n_in_h = cbl_Images.Height_AllItemsVisible;
      // Stacked case: height is shared in proportion to each list's full height. For lists of 100
      // and 50 in a 300 high panel, the path list gets a third of the height minus dY, and the
      // images get the rest.
      if (n_in_h+n_a_h <= panelR.Height)
      {
        var x_a_y = (float)n_a_h/(n_in_h+n_a_h).Max (1);
        cbl_Path.Size     = new Size (panelR.Width, (((float)panelR.Height-dY) * x_a_y).ToInt ());
        cbl_Images.Size   = new Size (panelR.Width, (panelR.Height-(cbl_Path.Height+dY)));

        cbl_Images.Location = panelR.TopLeft ();
        cbl_Path.Location   = new Point (panelR.Left, panelR.Bottom-cbl_Path.Height);
      }
      else
      {
        // Side-by-side case: the path width is the measured label width, capped at half of the
        // width minus dX, but never below 16 % of the panel width; a 500 wide panel, for example,
        // gives at least 80.
        cbl_Path.Size     = new Size (Math.Max (Math.Min (pathWidth, (panelR.Width - dX) / 2), (0.16f * panelR.Width).ToInt ()), panelR.Height);
        cbl_Images.Size   = new Size (panelR.Width-(cbl_Path.Width+dX), panelR.Height);

        cbl_Images.Location = panelR.TopLeft ();
        cbl_Path.Location   = new Point (panelR.Right-cbl_Path.Width, panelR.Top);
      }
    }
    //----------------------------------------------------------------------------------
    void bc_Panel_UpdateControl (object s, EventArgs e)
    {
      bc_Panel_UpdateControl ();
    }
    //----------------------------------------------------------------------------------
    void this_Load (object sender, EventArgs e)
    {
      // First layout once the control is loaded.
      UpdateControl ();
    }
    //----------------------------------------------------------------------------------
    void this_Disposed (object sender, EventArgs e)
    {
      // Disposes es_Update once and clears the field.
      if (es_Update != null)
      {
        if (!es_Update.Disposed)
          es_Update.Dispose ();
        es_Update = null;
      }
    }
    //----------------------------------------------------------------------------------
    void this_UnitsWatchedChanged (object sender, EventArgs e)
    {
    }
    void this_AxisUnitModeChanged (object sender, EventArgs e)
    {
      InvalidateData ();
    }
    //----------------------------------------------------------------------------------
    void es_Update_ValidationEvent (object sender, EventArgs e)
    {
      try
      {
        // Short delay before each rebuild. Any exception escaping UpdateData is swallowed here,
        // beyond those that UpdateData reports itself.
        Thread.Sleep (10);
        UpdateData ();
      }
      catch (Exception)
      {}
    }
    //----------------------------------------------------------------------------------
    void cbl_XXX_FlagsChanged	(object sender, EventArgs e)
    {
      // Flag changes made by UpdateCheckBoxLists are ignored here, because the PicketFenceData
      // setter invalidates right after the refill.
      if (!UpdateCheckBoxListsActive)
        InvalidateData ();
    }
    //----------------------------------------------------------------------------------
    void cbl_XXX_FlagCheck (object sender, CheckBoxListWinCtrl.ItemCheckEventArgs args) 
    {
      // A single check invalidates without a guard.
      InvalidateData ();
    }
    //----------------------------------------------------------------------------------
    void cbl_Path_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
    {
      var items = (sender as ContextMenuStrip).Items;
      // Removes the list's 'Reset' item if one is found, then appends the two selection modes for
      // paths as check items.
      int resetIdx = ToolStripItemIdxFromText ("Reset", items);
      if (resetIdx >= 0)
        items.RemoveAt (resetIdx);
      items.SeparatorAdd ();
      items.Add (ToolStripMenuItemNew ("Preserve selection when data change", 
                                      (ss,ee) => PreservePathFlags = !PreservePathFlags,
                                      PreservePathFlags));
      items.Add (ToolStripMenuItemNew ("Always select all",
                                      (ss,ee) => AlwaysAllPathFlags = !AlwaysAllPathFlags,
                                      AlwaysAllPathFlags));
    }
    //----------------------------------------------------------------------------------
    void cbl_Images_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
    {
      var items = (sender as ContextMenuStrip).Items;
      // Same menu change as for the path list, bound to the image selection modes.
      int resetIdx = ToolStripItemIdxFromText ("Reset", items);
      if (resetIdx >= 0)
        items.RemoveAt (resetIdx);
      items.SeparatorAdd ();
      items.Add (ToolStripMenuItemNew ("Preserve selection when data change", 
                                      (ss,ee) => PreserveImageFlags = !PreserveImageFlags,
                                      PreserveImageFlags));
      items.Add (ToolStripMenuItemNew ("Always select all",
                                      (ss,ee) => AlwaysAllImageFlags = !AlwaysAllImageFlags,
                                      AlwaysAllImageFlags));
    }
    //----------------------------------------------------------------------------------
    void unc_Profile_ContextMenuStrip_Chart_Opening (object sender, CancelEventArgs e)
    {
      var items      = (sender as ContextMenuStrip).Items;
	    // If the menu starts with a unit entry, the axis type submenu goes right after the first
	    // separator. Otherwise it goes to the top, followed by its own separator.
	    var hasUnitSys = items [0].Text.IndexOf ("unit") >= 0;
      var idx        = hasUnitSys ? items.SeparatorIndexFromTop (1) : 0;

      //--- insert ---
      items.Insert (idx++, ToolStripMenuItemNew (Resources.Icons.PreDef.AxisBottom.ToBitmap (ToolStripMenuItemIconSize), "Path axis type", 
                                                ((AxisUnitModes[]) Enum.GetValues (typeof(AxisUnitModes))).Convert (aumx => ToolStripMenuItemNew (aumx.DisplayName ().CapitalizeFirst (),
                                                                                                                                          (ss,ee) => AxisUnitMode = aumx,
                                                                                                                                          AxisUnitMode == aumx))));
      if (!hasUnitSys)
        items.SeparatorAdd (idx++);

      // The extrema toggle and the normalize item are inserted at the position of the 'Display
      // mode' item, so they come before it.
      idx = ToolStripItemIdxFromText ("Display mode", items);
      AddMenuItems_ShowDetectedExtrema (items, idx++);
      // This item offers the opposite of the current state, with a matching icon and text.
      items.Insert (idx++, ToolStripMenuItemNew ((NormalizeProfileData ? Resources.Icons.PreDef.ProfileMinMax : Resources.Icons.PreDef.ProfileMinMaxNormalized).ToBitmap (ToolStripMenuItemIconSize), 
                                                 NormalizeProfileData ? "Use analysis color as function values" : "Normalize function values", 
                                                 (ss,ee) => NormalizeProfileData = !NormalizeProfileData));
    }
    //----------------------------------------------------------------------------------
    void ung_Statistics_ContextMenuStrip_Opening (object sender, CancelEventArgs ca, UnitNumberGridWinCtrl.UnitNumberGridEventArgs unga)
    {
      // Same placement of the unit submenu as in the chart menu, titled 'Unit type' here. A choice
      // sets AxisUnitMode, which converts the chart and the grid together.
      var items      = (sender as ContextMenuStrip).Items;
	    var hasUnitSys = items [0].Text.IndexOf ("unit") >= 0;
      var idx        = hasUnitSys ? items.SeparatorIndexFromTop (1) : 0;

      //--- insert ---
      items.Insert (idx++, ToolStripMenuItemNew (Resources.Icons.PreDef.AxisBottom.ToBitmap (ToolStripMenuItemIconSize), "Unit type", 
                                                ((AxisUnitModes[]) Enum.GetValues (typeof(AxisUnitModes))).Convert (aumx => ToolStripMenuItemNew (aumx.DisplayName ().CapitalizeFirst (),
                                                                                                                                          (ss,ee) => AxisUnitMode = aumx,
                                                                                                                                          AxisUnitMode == aumx))));
      if (!hasUnitSys)
        items.SeparatorAdd (idx++);
    }
    //----------------------------------------------------------------------------------
    void bt_ChartColorMode_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
    { 
      // The menu is rebuilt on every opening, with one item per color mode and the current one
      // checked, followed by the extrema toggle.
      var items = (sender as ContextMenuStrip).Items;

      //--- remove items ---
      items.Clear ();

      //--- add items ---
      ((ChartColorModes[]) Enum.GetValues (typeof(ChartColorModes))).Convert (ccmx => ToolStripMenuItemNew (ccmx.ToImage (ToolStripMenuItemIconSize),
  																																												ccmx.DisplayName ().CapitalizeFirst (),
  																																												(ss,ee) => ChartColorMode = ccmx,
                                                                                                                            ChartColorMode == ccmx, true, ccmx.Description ())).AddTo (items);
      //----------------------------
      items.SeparatorAdd ();
      AddMenuItems_ShowDetectedExtrema (items, items.Count);
    }
    //----------------------------------------------------------------------------------
    void bt_OffsetCompensationMode_ContextMenuStrip_Opening (object sender, CancelEventArgs e)
    { 
      // One item per offset mode, including None, with the current one checked.
      var items = (sender as ContextMenuStrip).Items;

      //--- remove items ---
      items.Clear ();

      //--- insert items ---
      ((OffsetCompensationModes[]) Enum.GetValues (typeof (OffsetCompensationModes))).Convert (ocmx => ToolStripMenuItemNew (ocmx.ToImage (ToolStripMenuItemIconSize),
  																																													                            ocmx.DisplayName ().CapitalizeFirst (),
  																																													                            (ss,ee) => OffsetCompensationMode = ocmx,
                                                                                                                              OffsetCompensationMode == ocmx, true, ocmx.Description ())).AddTo (items);
    }
    //----------------------------------------------------------------------------------
    void bt_ChartColorMode_Click (object sender, EventArgs e)
    {
		  //--- open context menu ---
      bt_ChartColorMode.ContextMenuStrip.Show (Control.MousePosition.Add (ContextMenuStripOffset));
    }
    //----------------------------------------------------------------------------------
    void bt_OffsetCompensationMode_Click (object sender, EventArgs e)
    {
		  //--- open context menu ---
      bt_OffsetCompensationMode.ContextMenuStrip.Show (Control.MousePosition.Add (ContextMenuStripOffset));
    }
    //----------------------------------------------------------------------------------
    void bt_NormalizeProfileData_Click (object sender, EventArgs e)
    {
		  NormalizeProfileData = !NormalizeProfileData;
    }
    //----------------------------------------------------------------------------------
    void ung_Statistics_HeaderToolTipTextChanged (object sender, UnitNumberGridWinCtrl.UnitNumberGridEventArgs args)
    {
      // Columns before DataSource_FirstColumnIndex are not data columns. Subtracting it gives the
      // index into ung_Statistics_HeaderToolTips, and IndexValid skips any column outside that
      // array.
      var colIdx = args.Cell.ColumnIndex - ung_Statistics.DataSource_FirstColumnIndex;
      if (ung_Statistics_HeaderToolTips.IndexValid (colIdx))
        args.Cell.ToolTipText = ung_Statistics_HeaderToolTips[colIdx];
    }
    //==================================================================================
 	}
 	//**********************************************************************************
}
