/*
 * Hosts one chart that plots the profiles of a PicketFenceData object as one line per path,
 * optionally overlaid with detected minimum and maximum beam points as marker series. Changes to
 * the data, the axis unit mode, the normalization mode, the beam point mode or the watched units
 * all go through InvalidateData, which only calls Invalidate on the EventSynchronizer es_Update;
 * the chart is rebuilt later in es_Update_ValidationEvent by UpdateData. UpdateDataNow cancels
 * that pending invalidation and rebuilds at once. Two buttons and their context menus set the
 * display modes, and GetObjectData and SetObjectData store those modes together with the chart's
 * own settings.
 */
using System.Collections.Generic;
using System.Threading;
using Basics;
using BasicsWinCtrl;
using Numerics;
using DrawingFormsExtensions = BasicsWinCtrl.DrawingFormsExtensions;

namespace FilmQaWinCtrl
{
  /// <summary>
  /// Pause works by disabling the update synchronizer, so a paused control keeps its last chart
  /// until it is resumed and the next invalidation is validated.
  /// </summary>
  public class PicketFenceSingleProfileWinCtrl :
    BasicsWinCtrl.BaseControl, IPicketFenceDataRef,
    IRecurSerializable, IPausable,
    IGraphicsContentControl, IAxisUnitMode
  {
    #region Static

    private const int ClassVersion = 0;

    /// <summary>
    /// Initial chart title; once profiles are plotted, UpdateData replaces it with a title that
    /// includes the profile count.
    /// </summary>
    private const string txt_ChartLabelPrefix = "beam profile";

    #endregion

    #region Construction and Destruction

    public PicketFenceSingleProfileWinCtrl()
      : base()
    {
      bt_ProfileNormalizationMode = new ButtonWinCtrl()
      {
        ImagePadding = BaseControl.ButtonImagePadding,
        PushButtonMode = false
      };
      bt_ShowBeamPointMode = new ButtonWinCtrl()
      {
        ImagePadding = BaseControl.ButtonImagePadding,
        PushButtonMode = false
      };

      unc_Profile = new UnitNumberChartWinCtrl();
      unc_Profile.LabelChart.Text = txt_ChartLabelPrefix;
      unc_Profile.DisplayMode = UnitNumberChartWinCtrl.DisplayModes.Chart;
      unc_Profile.TitleModeChart = UnitNumberChartWinCtrl.TitleModes.LabelChart;
      // InsertRange at index 0 puts the beam point button first and the normalization button
      // second, ahead of the chart's existing bar controls.
      unc_Profile.ButtonBarWinCtrl.ClientControls = unc_Profile.ButtonBarWinCtrl.ClientControls
        .InsertRange(0, new System.Windows.Forms.Control[] { bt_ShowBeamPointMode, bt_ProfileNormalizationMode });
      Controls_Add(unc_Profile);
      // The chart menu gets a path axis submenu inserted each time it opens, while each button's
      // own menu is cleared and refilled from its enum values on every opening.
      unc_Profile.ContextMenuStrip_Chart_Opening +=
        new System.ComponentModel.CancelEventHandler(unc_Profile_ContextMenuStrip_Chart_Opening);
      bt_ShowBeamPointMode.ContextMenuStrip = ContextMenuStripNew(
        new System.ComponentModel.CancelEventHandler(bt_ShowBeamPointMode_ContextMenuStrip_Chart_Opening));
      bt_ProfileNormalizationMode.ContextMenuStrip = ContextMenuStripNew(
        new System.ComponentModel.CancelEventHandler(bt_ProfileNormalizationMode_ContextMenuStrip_Chart_Opening));

      Load += new System.EventHandler(this_Load);
      SizeChanged += UpdateControl;
      Disposed += new System.EventHandler(this_Disposed);
      // Both unit change events share one handler that schedules a redraw, because the axis values
      // and labels are taken from the unit system.
      UnitsWatchedChanged += new System.EventHandler(this_UnitsWatchedChanged);
      UnitsWatchedStandardChanged += new System.EventHandler(this_UnitsWatchedChanged);
      bt_ProfileNormalizationMode.Click += bt_ProfileNormalizationMode_Click;
      bt_ShowBeamPointMode.Click += bt_ShowBeamPointMode_Click;

      // Every redraw request goes through this synchronizer, with its validation period set to
      // Update_ValidationPeriod_ms (233 ms); its Enabled flag starts out equal to the control's
      // and later carries the Pause state.
      es_Update = new EventSynchronizer();
      es_Update.Enabled = Enabled;
      es_Update.EnableOnInvalidation = false;
      es_Update.ValidationPeriod_ms = Update_ValidationPeriod_ms;
      es_Update.ValidationEvent += es_Update_ValidationEvent;
      es_Update.Owner = this;
      ExceptionInvoker_Add(es_Update);

      // Brings the watched units and the button images and tooltips in line with the field
      // defaults (Position_mm, NormalizeByLeaf, Dynamic) before the first display.
      UpdateUnitsWatched();
      UpdateButtons();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Keys are prefix_0 for the chart's settings, prefix_10 for the class version, and prefix_11
    /// and prefix_12 for the two modes stored as ints; for prefix "P" the normalization mode goes
    /// under "P_11". SetObjectData must read exactly these keys.
    /// </summary>
    public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      unc_Profile.GetObjectData(prefix + 0.ToString(), info, context);
      info.AddValue(prefix + 10.ToString(), ClassVersion);
      info.AddValue(prefix + 11.ToString(), (int)ProfileNormalizationMode_);
      info.AddValue(prefix + 12.ToString(), (int)ShowBeamPointMode_);
    }

    /// <summary>
    /// Modes are assigned through their property setters, so an undefined stored int falls back to
    /// Raw or Dynamic and the buttons are refreshed. SetObjectDataActive makes a nested call return
    /// at once, and a redraw is requested only after the control has loaded.
    /// </summary>
    public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      if (SetObjectDataActive)
        return;
      SetObjectDataActive = true;
      try
      {
        prefix += "_";
        unc_Profile.SetObjectData(prefix + 0.ToString(), info, context);
        var ClassVersion = info.GetInt32(prefix + 10.ToString());
        ProfileNormalizationMode = (ProfileNormalizationModes)info.GetInt32(prefix + 11.ToString());
        ShowBeamPointMode = (ExtremaDetectionModes)info.GetInt32(prefix + 12.ToString());
      }
      finally
      {
        SetObjectDataActive = false;
      }

      if (Loaded)
      {
        InvalidateData();
      }
    }

    /// <summary>
    /// Drawing and size calculations are handed to the hosted chart, which UpdateControl sizes to
    /// fill the whole client area.
    /// </summary>
    public void DrawContentToBitmap(System.Drawing.Bitmap Bitmap, System.Drawing.Rectangle BitmapTargetBound)
    {
      unc_Profile.DrawContentToBitmap(Bitmap, BitmapTargetBound);
    }

    public System.Drawing.Size ContentSize
    {
      get
      {
        return unc_Profile.ContentSize;
      }
    }

    public System.Drawing.Size SizeFromContentSize(System.Drawing.Size ContentSize)
    {
      return unc_Profile.SizeFromContentSize(ContentSize);
    }

    #endregion

    #region Properties

    public PicketFenceData PicketFenceData
    {
      get
      {
        return PicketFenceData_;
      }
      set
      {
        // Assigning the same instance again does nothing, so changes made inside an existing
        // object are only shown after UpdateDataNow or some other invalidation.
        if (ReferenceEquals(PicketFenceData_, value))
          return;

        PicketFenceData_ = value;
        InvalidateData();
        if (PicketFenceDataChanged != null) PicketFenceDataChanged(this, System.EventArgs.Empty);
      }
    }
    #endregion

    #region Events

    public event System.EventHandler PicketFenceDataChanged;
    #endregion

    #region Win Form Designer generated code

    private UnitNumberChartWinCtrl unc_Profile;
    #endregion

    #region Pausable

    /// <summary>
    /// Paused is the inverse of the synchronizer's Enabled flag, and PauseChanged subscribes
    /// directly to its EnabledChanged event, so both views of the state stay the same.
    /// </summary>
    public bool Pause
    {
      get
      {
        return !es_Update.Enabled;
      }
      set
      {
        var Enabled = !value;
        es_Update.Enabled = Enabled;
      }
    }
    #endregion

    public event System.EventHandler PauseChanged
    {
      add
      {
        es_Update.EnabledChanged += value;
      }
      remove
      {
        es_Update.EnabledChanged -= value;
      }
    }

    #region AxisUnitMode

    private AxisUnitModes AxisUnitMode_ = AxisUnitModes.Position_mm;
    public AxisUnitModes AxisUnitMode
    {
      get
      {
        return AxisUnitMode_;
      }
      set
      {
        if (AxisUnitMode_ == value)
          return;

        // The watched units are swapped before the redraw is scheduled, so the new axis unit is
        // the one the redraw reads.
        AxisUnitMode_ = value;
        UpdateUnitsWatched();
        InvalidateData();
        if (AxisUnitModeChanged != null) AxisUnitModeChanged(this, System.EventArgs.Empty);
      }
    }
    #endregion

    #region AxisUnitModeChanged

    public event System.EventHandler AxisUnitModeChanged;
    #endregion

    #region ProfileNormalizationMode

    private ProfileNormalizationModes ProfileNormalizationMode_ = ProfileNormalizationModes.NormalizeByLeaf;
    public ProfileNormalizationModes ProfileNormalizationMode
    {
      get
      {
        return ProfileNormalizationMode_;
      }
      set
      {
        // Undefined values are coerced to Raw before the equality check; a stored 99, for example,
        // ends up as Raw.
        if (!System.Enum.IsDefined(typeof(ProfileNormalizationModes), value))
          value = ProfileNormalizationModes.Raw;
        if (ProfileNormalizationMode_ == value)
          return;

        ProfileNormalizationMode_ = value;
        UpdateButtons();
        InvalidateData();
        if (ProfileNormalizationModeChanged != null) ProfileNormalizationModeChanged(this, System.EventArgs.Empty);
      }
    }
    #endregion

    #region ProfileNormalizationModeChanged

    public event System.EventHandler ProfileNormalizationModeChanged;
    #endregion

    #region ShowMaxMin

    private ExtremaDetectionModes ShowBeamPointMode_ = ExtremaDetectionModes.Dynamic;
    public ExtremaDetectionModes ShowBeamPointMode
    {
      get
      {
        return ShowBeamPointMode_;
      }
      set
      {
        // Undefined values fall back to Dynamic, which is also the field's default.
        if (!System.Enum.IsDefined(typeof(ExtremaDetectionModes), value))
          value = ExtremaDetectionModes.Dynamic;

        if (ShowBeamPointMode_ == value)
          return;

        ShowBeamPointMode_ = value;
        UpdateButtons();
        InvalidateData();
        if (ShowBeamPointModeChanged != null) ShowBeamPointModeChanged(this, System.EventArgs.Empty);
      }
    }
    #endregion

    #region ShowBeamPointModeChanged

    public event System.EventHandler ShowBeamPointModeChanged;
    #endregion

    #region UnitNumberChartWinCtrl

    public UnitNumberChartWinCtrl UnitNumberChartWinCtrl
    {
      get
      {
        return unc_Profile;
      }
    }
    #endregion

    #region Implementation

    private void UpdateUnitsWatched()
    {
      // Watches the position unit that matches the axis mode and the color channel unit used for
      // raw profile values; this control's UnitsWatchedChanged handler then schedules a redraw.
      UnitsWatched = new IUnitId[] { AxisUnitMode_.ToUnitId(), UnitId.ColorChannel };
    }

    private void UpdateButtons()
    {
      // Images and tooltip texts are built where this method is called; only the assignment to the
      // buttons runs inside InvokeSmart.
      var img_ProfileNormalizationMode = ProfileNormalizationMode.ToImage(ComboBoxItemIconSize);
      var txt_ProfileNormalizationMode =
        "Profile normalization mode" + "\n" +
        "Click to change how the profile data are normalized." + "\n" +
        "Right click to select from context menu." + "\n" +
        "\n" +
        "Selected: " + ProfileNormalizationMode.DisplayName() + "\n" +
        "  " + ProfileNormalizationMode.Description();
      var img_ShowBeamPointMode = ShowBeamPointMode.ToImage(ComboBoxItemIconSize);
      var txt_ShowBeamPointMode =
        "Show detected beam points" + "\n" +
        "Click to toggle." + "\n" +
        "\n" +
        "Selected: " + ShowBeamPointMode.DisplayName();

      InvokeSmart((s, e) =>
      {
        bt_ShowBeamPointMode.Image = img_ShowBeamPointMode;
        bt_ShowBeamPointMode.ToolTip_Caption = txt_ShowBeamPointMode;
        bt_ProfileNormalizationMode.Image = img_ProfileNormalizationMode;
        bt_ProfileNormalizationMode.ToolTip_Caption = txt_ProfileNormalizationMode;
      });
    }

    private void UpdateControl()
    {
      this.unc_Profile.Size = ClientSize;
    }

    private void UpdateControl(object s, System.EventArgs e)
    {
      UpdateControl();
    }

    private PicketFenceData PicketFenceData_ = null;
    private bool SetObjectDataActive = false;
    private bool UpdateDataNowActive = false;

    private void InvalidateData()
    {
      es_Update.Invalidate();
    }

    /// <summary>
    /// Rebuilds the chart from scratch: it clears the data source and sets labels, then adds one
    /// line series per non-empty profile and, depending on ShowBeamPointMode, one marker series per
    /// profile for minima and maxima, and finally sets colors and pointer styles. The y unit is
    /// Reduced for any normalized mode and ColorChannel for Raw. With fewer than two profiles only
    /// the clear and label steps run, so the previous chart title stays.
    /// </summary>
    private void UpdateData()
    {
      var p = PicketFenceData;
      unc_Profile.DataSource_Clear();
      unc_Profile.DataSource_Label(
        "Picket fence profile" +
        ((p.BitmapManagedName != PicketFenceData.BitmapManagedNameDefault) ?
          "\n" + "'" + p.BitmapManagedName + "'" :
          " " + "single image"),
        UnitSystem[AxisUnitMode.ToUnitId()],
        (ProfileNormalizationMode != ProfileNormalizationModes.Raw) ?
          UnitSystem[UnitId.Reduced] :
          UnitSystem[UnitId.ColorChannel],
        "horizontal position",
        ProfileNormalizationMode.DisplayProfileName(),
        "pos",
        ProfileNormalizationMode.DisplayProfileShortName());

      if (!(p.Profiles.LengthSafe() < 2))
      {
        // X values of every path and marker are converted against the full image width and its
        // horizontal resolution, so all series share one axis mapping.
        IRangeScalar ReferenceRange = new RangeScalar(0, p.BitmapManagedSize.Width);
        double ResolutionDpi = p.BitmapManagedResolutionDpi.X;
        var Colors = ColorsUserDef;
        var PointerStyless = new List<Steema.TeeChart.Styles.PointerStyles>();
        var Colorss = new List<System.Drawing.Color>();
        // PointerStyless starts with one entry more than Colorss; after that every added series
        // adds exactly one pointer style and one color.
        PointerStyless.Add(Steema.TeeChart.Styles.PointerStyles.Nothing);

        double[] y;

        for (int profileindex = 0; profileindex < p.Profiles.Length; profileindex++)
        {
          if (p.Profiles[profileindex].x.LengthSafe() > 0)
          {
            y = ProfileNormalizationMode.Y(p.Profiles[profileindex]);
            unc_Profile.DataSource_Value("path " + (profileindex + 1).ToString(),
              p.Profiles[profileindex].x.Convert(dx => AxisUnitMode.ToAxisUnitValue(dx, ResolutionDpi, ReferenceRange)),
              y, false, 2, System.Drawing.Drawing2D.DashStyle.Solid);
            PointerStyless.Add(Steema.TeeChart.Styles.PointerStyles.Nothing);
            // Colors repeat every eleven paths: the profile at index 11 gets Blue again, like
            // index 0, and its min and max markers use the same color.
            Colorss.Add(Colors[profileindex % Colors.Length]);
          }
        }
        if (ShowBeamPointMode.IncludesMin())
        {
          for (int profileindex = 0; profileindex < p.Profiles.Length; profileindex++)
          {
            if (p.Profiles[profileindex].MinData.LengthSafe() > 0)
            {
              // Minima are scaled to match their profile: NormalizeByLeaf maps the min y values
              // through the range of that profile's own y data, and Equalize sets them all to 0.
              y = p.Profiles[profileindex].MinData.Convert(mmdx => mmdx.y);
              switch (ProfileNormalizationMode)
              {
                case ProfileNormalizationModes.NormalizeByLeaf:
                  y = p.Profiles[profileindex].y.ToRange().ScaleTo01(y.CloneSmart());
                  break;
                case ProfileNormalizationModes.Equalize:
                  y = y.Assign(ix => 0);
                  break;
              }
              unc_Profile.DataSource_Value("min " + (profileindex + 1).ToString(),
                p.Profiles[profileindex].MinData.Convert(mmdx => AxisUnitMode.ToAxisUnitValue(mmdx.x, ResolutionDpi, ReferenceRange)),
                y, true);
              PointerStyless.Add((Steema.TeeChart.Styles.PointerStyles)(-1));
              Colorss.Add(Colors[profileindex % Colors.Length]);
            }
          }
        }
        if (ShowBeamPointMode.IncludesMax())
        {
          for (int profileindex = 0; profileindex < p.Profiles.Length; profileindex++)
          {
            if (p.Profiles[profileindex].MaxData.LengthSafe() > 0)
            {
              // Maxima are scaled the same way, except that Equalize sets them all to 1. In Raw
              // mode neither switch has a case, so min and max y stay as detected.
              y = p.Profiles[profileindex].MaxData.Convert(mmdx => mmdx.y);
              switch (ProfileNormalizationMode)
              {
                case ProfileNormalizationModes.NormalizeByLeaf:
                  y = p.Profiles[profileindex].y.ToRange().ScaleTo01(y.CloneSmart());
                  break;
                case ProfileNormalizationModes.Equalize:
                  y = y.Assign(ix => 1);
                  break;
              }
              unc_Profile.DataSource_Value("max " + (profileindex + 1).ToString(),
                p.Profiles[profileindex].MaxData.Convert(mmdx => AxisUnitMode.ToAxisUnitValue(mmdx.x, ResolutionDpi, ReferenceRange)),
                y, true);
              PointerStyless.Add((Steema.TeeChart.Styles.PointerStyles)(-1));
              Colorss.Add(Colors[profileindex % Colors.Length]);
            }
          }
        }

        unc_Profile.ColorsUserDef = Colorss.ToArray();
        unc_Profile.PointerStyles = PointerStyless.ToArray();
        unc_Profile.PointerMode = UnitNumberChartWinCtrl.PointerModes.Values;
        // With an image named 'scan' and 5 profiles this reads "beam profile - 'scan' 5 profiles";
        // for the default image name the quoted part is left out.
        unc_Profile.LabelChart.Text = "beam profile - " +
          ((p.BitmapManagedName != PicketFenceData.BitmapManagedNameDefault) ?
            "'" + p.BitmapManagedName + "' " :
            string.Empty) +
          p.Profiles.LengthSafe() + " profiles";
        unc_Profile.DataSource_Update();
      }
    }

    private void UpdateData_ClearAll()
    {
      InvokeSmart(
      delegate
      {
        unc_Profile.DataSource_ValueClear();
        unc_Profile.LabelChart.Text = txt_ChartLabelPrefix;
      });
    }

    /// <summary>
    /// Runs the rebuild directly on the calling thread and cancels the pending invalidation so the
    /// synchronizer does not repeat it; a reentrant call during the rebuild returns without effect.
    /// </summary>
    public void UpdateDataNow()
    {
      if (UpdateDataNowActive)
        return;
      UpdateDataNowActive = true;
      try
      {
        es_Update.CancelInvalidation();
        UpdateData();
      }
      finally
      {
        UpdateDataNowActive = false;
      }
    }

    private EventSynchronizer es_Update;
    private int Update_ValidationPeriod_ms = 233;

    #endregion Implementation

    #region Event Handlers

    /// <summary>
    /// Inserts a Path axis type submenu with one entry per AxisUnitModes value, checked for the
    /// current mode. If the first item's text contains "unit", the submenu goes at the index from
    /// SeparatorIndexFromTop(l, 1); otherwise it goes at the top and a separator follows it.
    /// </summary>
    private void unc_Profile_ContextMenuStrip_Chart_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
      var l = (sender as System.Windows.Forms.ContextMenuStrip).Items;
      var hasunit = l[0].Text.IndexOf("unit") >= 0;
      int i = (hasunit) ? DrawingFormsExtensions.SeparatorIndexFromTop(l, 1) : 0;
      l.Insert(i++, ToolStripMenuItemNew(
        Resources.Icons.PreDef.AxisBottom.ToBitmap(ToolStripMenuItemIconSize),
        "Path axis type",
        (System.Enum.GetValues(typeof(AxisUnitModes)) as AxisUnitModes[]).Convert(aumx => ToolStripMenuItemNew(aumx.DisplayName().CapitalizeFirst(), (ss, ee) => AxisUnitMode = aumx, AxisUnitMode == aumx))
        ));
      if (!hasunit)
        DrawingFormsExtensions.SeparatorAdd(l, i++);
    }

    /// <summary>
    /// Clearing and refilling on every opening keeps the check mark on the current mode and gives
    /// each entry its description.
    /// </summary>
    private void bt_ProfileNormalizationMode_ContextMenuStrip_Chart_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
      var l = (sender as System.Windows.Forms.ContextMenuStrip).Items;
      l.Clear();
      DrawingFormsExtensions.AddTo(
      (System.Enum.GetValues(typeof(ProfileNormalizationModes)) as ProfileNormalizationModes[]).Convert(
        pnmx => ToolStripMenuItemNew(
          pnmx.ToImage(ToolStripBarIconSize),
          pnmx.DisplayName(),
          (s, ee) => ProfileNormalizationMode = pnmx,
          ProfileNormalizationMode == pnmx,
          true,
          pnmx.Description()
          )),
        l);
    }

    private void bt_ShowBeamPointMode_ContextMenuStrip_Chart_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
      var l = (sender as System.Windows.Forms.ContextMenuStrip).Items;
      l.Clear();
      DrawingFormsExtensions.AddTo(
      (System.Enum.GetValues(typeof(ExtremaDetectionModes)) as ExtremaDetectionModes[]).Convert(
        edmx => ToolStripMenuItemNew(
          edmx.ToImage(ToolStripBarIconSize),
          edmx.DisplayShortName().CapitalizeFirst(),
          (s, ee) => ShowBeamPointMode = edmx,
          ShowBeamPointMode == edmx
          )),
        l);
    }

    private void this_Load(object sender, System.EventArgs e)
    {
      UpdateControl();
    }

    private void this_Disposed(object sender, System.EventArgs e)
    {
      // Disposes the synchronizer once and nulls it, so a repeated Disposed event does nothing.
      if (es_Update != null)
      {
        if (!es_Update.Disposed)
          es_Update.Dispose();
        es_Update = null;
      }
    }

    private void this_UnitsWatchedChanged(object sender, System.EventArgs e)
    {
      InvalidateData();
    }

    private void BitmapManaged_BitmapChanged(object sender, System.EventArgs args)
    {
      InvalidateData();
    }

    private void es_Update_ValidationEvent(object sender, System.EventArgs e)
    {
      try
      {
        Thread.Sleep(10);
        UpdateData();
      }
      catch
      {
      }
    }

    private void bt_ProfileNormalizationMode_Click(object sender, System.EventArgs e)
    {
      // Click cycles Raw -> NormalizeByLeaf -> Equalize -> Raw.
      switch (ProfileNormalizationMode)
      {
        case ProfileNormalizationModes.Raw:
          ProfileNormalizationMode = ProfileNormalizationModes.NormalizeByLeaf;
          break;
        case ProfileNormalizationModes.NormalizeByLeaf:
          ProfileNormalizationMode = ProfileNormalizationModes.Equalize;
          break;
        default:
          ProfileNormalizationMode = ProfileNormalizationModes.Raw;
          break;
      }
    }

    private void bt_ShowBeamPointMode_Click(object sender, System.EventArgs e)
    {
      // Click cycles None -> Max -> Dynamic -> Min -> None; any other value moves to Max.
      switch (ShowBeamPointMode)
      {
        case ExtremaDetectionModes.None:
        default:
          ShowBeamPointMode = ExtremaDetectionModes.Max;
          break;
        case ExtremaDetectionModes.Max:
          ShowBeamPointMode = ExtremaDetectionModes.Dynamic;
          break;
        case ExtremaDetectionModes.Dynamic:
          ShowBeamPointMode = ExtremaDetectionModes.Min;
          break;
        case ExtremaDetectionModes.Min:
          ShowBeamPointMode = ExtremaDetectionModes.None;
          break;
      }
    }

    #endregion Event Handlers

    /// <summary>
    /// Palette indexed by profile index modulo its eleven entries; a profile's line and its min and
    /// max markers share one color.
    /// </summary>
    public static readonly System.Drawing.Color[] ColorsUserDef = {
      System.Drawing.Color.Blue,
      System.Drawing.Color.Red,
      System.Drawing.Color.Green,
      System.Drawing.Color.Purple,
      System.Drawing.Color.Cyan,
      System.Drawing.Color.Black,
      System.Drawing.Color.Yellow,
      System.Drawing.Color.Brown,
      System.Drawing.Color.Orange,
      System.Drawing.Color.Olive,
      System.Drawing.Color.Gray,
      };

    private ButtonWinCtrl bt_ProfileNormalizationMode;
    private ButtonWinCtrl bt_ShowBeamPointMode;
  }
}
