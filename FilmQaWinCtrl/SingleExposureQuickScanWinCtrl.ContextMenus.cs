/*
 * Builds the context menus of the single-exposure quick scan control. Each AddMenuItem_ method
 * takes a ToolStripItemCollection and a requested position, clamps the position to the
 * collection's range, adds items whose click handlers change the control's state (calibration
 * points, image history, Twain settings, display mode, palettes), and returns how many items it
 * added. The Opening handlers fill a strip through these methods each time it opens, so checked
 * and enabled states reflect the state at that moment. Most handlers clear the strip first and
 * cancel opening when nothing was added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

using Basics;
using Numerics;
using BasicsWinCtrl;
using Resources;

using ToolStripMenuItemSelector = BasicsWinCtrl.ToolStripMenuItemSelector;

namespace FilmQaWinCtrl
{
  public partial class SingleExposureQuickScanWinCtrl : BaseControl, Basics.IRecurSerializable, IBitmapManagedRef
  {
    #region Menu items
    public int AddMenuItem_CalibrationTableSort(ToolStripItemCollection tsic, int pos)
    {
      // The count before adding is kept so the return value is the number of items this call
      // added, which is 0 when the channel has no calibration index.
      int ItemsCountInitial = tsic.Count;
      // Clamps pos into 0..Count, so with 4 items a pos of -3 becomes 0 and a pos of 10 becomes 4.
      pos = Math.Max(0, Math.Min(ItemsCountInitial, pos));
      // Finds the calibration point array that belongs to the selected color channel; if the
      // result is not a defined enum value, no items are added.
      CalibrationPointIndices CalibrationPointIndexSyncColorChannel = this.CalibrationPointIndexSyncColorChannel(Calibration_ColorChannel);
      if (Enum.IsDefined(typeof(CalibrationPointIndices), CalibrationPointIndexSyncColorChannel))
      {
        // Length stays 0 for a missing array, which disables both sort items; sorting needs at
        // least two points.
        int Length = 0;
        if (CalibrationPoints[CalibrationPointIndexSyncColorChannel] != null)
          Length = CalibrationPoints[CalibrationPointIndexSyncColorChannel].Length;
        tsic.Insert(pos++, ToolStripMenuItemNew(Resources.Icons.PreDef.ArrowDown.ToBitmap(ToolStripMenuItemIconSize), $"Sort '{Calibration_ColorChannel.DisplayName()}' color values ascending", (ss, ee) => CalibrationPointsSortAscending(), false, Length > 1));

        tsic.Insert(pos++, ToolStripMenuItemNew(Resources.Icons.PreDef.ArrowUp.ToBitmap(ToolStripMenuItemIconSize), $"Sort '{Calibration_ColorChannel.DisplayName()}' color values descending", (ss, ee) =>
        {
          // Builds the permutation that orders the selected channel's values and reverses it for
          // descending order; the same permutation is then applied to everything that must stay
          // row-aligned.
          int[] IndexSorted = CalibrationPoints[CalibrationPointIndexSyncColorChannel].SortIndex(Length, (dx1, dx2) => dx1.CompareTo(dx2)).Reverse();
          // Reorders the calibration images with the same permutation, so each image keeps its
          // dose row.
          BitmapManagedCalibration = BitmapManagedCalibration.SortFromIndex(IndexSorted);
          // Sort dose.
          bms_ImageHistory.BitmapManagedArray = BitmapManagedCalibration; // Update view only.
          // The selected image's position changed, so the selection is found again by looking up
          // the current image in the reordered array.
          bms_ImageHistory.BitmapManagedSelectedIndex = BitmapManagedCalibration.IndexOf(BitmapManaged);
          // Sort color values.
          CalibrationPoints[CalibrationPointIndices.Red] = CalibrationPoints[CalibrationPointIndices.Red].SortFromIndex(IndexSorted);
          CalibrationPoints[CalibrationPointIndices.Green] = CalibrationPoints[CalibrationPointIndices.Green].SortFromIndex(IndexSorted);
          CalibrationPoints[CalibrationPointIndices.Blue] = CalibrationPoints[CalibrationPointIndices.Blue].SortFromIndex(IndexSorted);
          CalibrationPoints[CalibrationPointIndices.Target] = CalibrationPoints[CalibrationPointIndices.Target].SortFromIndex(IndexSorted);
          // Rebuilds CalibrationPoints as a new container from its own indices and arrays before
          // it is handed to the table.
          CalibrationPoints = new Basics.ArrayOfAnyType<CalibrationPointIndices, double[]>(CalibrationPoints.ToIndexArray(), CalibrationPoints.ToObjectArray());
          ct_CalibrationTable.CalibrationPointsAssign(CalibrationPoints);
        }, false, Length > 1));

        // The separator and the toggle are appended at the end with Add, not inserted at pos like
        // the sort items.
        tsic.SeparatorAdd();
        // Flips the auto-synchronize flag and refreshes the buttons; the item is checked while the
        // flag is set.
        tsic.Add(ToolStripMenuItemNew("Auto match dose and '" + Calibration_ColorChannel.DisplayName() + "' color values", (ss, ee) => { CalibrationAutoSynchronize = !CalibrationAutoSynchronize; UpdateButtons(); }, CalibrationAutoSynchronize));
      }
      return tsic.Count - ItemsCountInitial;
    }

    public int AddMenuItem_Scanner(ToolStripItemCollection tsic, int pos)
    {
      int ItemsCountInitial = tsic.Count;
      pos = Math.Max(0, Math.Min(ItemsCountInitial, pos));
      // Without a Twain object no items are added, and the scanner menu's Opening handler then
      // cancels.
      if (Twain != null)
      {
        tsic.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.TwainArrows.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Select Twain source", (ss, ee) => Twain.SelectSourceDialog()));
        // The resolution unit comes from the unit system, so labels are shown in the user's unit
        // and converted back to SI on click.
        Basics.IUnit unit_Res = UnitSystem[Basics.UnitId.Resolution];
        // The current value shown is the mean of the X and Y dpi, so a non-square resolution may
        // match none of the predefined entries.
        tsic.Add(ToolStripMenuItemNew_NameSelector(Resources.Icons.PreDef.ResolutionDotsSalmon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Twain resolution",
          TreatmentCaseTreeViewWinCtrl.TwainResolutionDefaultDpiPreDef.Convert(ix => Basics.Unit.UnitStringFromSI(ix, unit_Res)),
          Basics.Unit.UnitStringFromSI(0.5 * (TwainResolution_dpi.X + TwainResolution_dpi.Y), unit_Res),
          (ss, ee) => { // Clicked.
            // Parses the clicked item's text back to SI and truncates it to int; both axes get
            // that same value.
            int res_new = (int) Basics.Unit.SI_FromUnitString((ss as ToolStripMenuItem).Text, unit_Res);
            PointF TwainResolution_dpi_new = new PointF(res_new, res_new);
            // Assigning and reporting happen only when the resolution actually changes.
            if (!TwainResolution_dpi_new.Equals(TwainResolution_dpi))
            {
              TwainResolution_dpi = TwainResolution_dpi_new;
              ProgressStatusRequest("Twain resolution changed to " + Basics.Unit.UnitStringFromSI(res_new, UnitSystem[Basics.UnitId.Resolution]) + ".");
            }
          }));

        // Only transmission and reflection are offered; each sub-item is checked when it equals
        // the current light path.
        ImageInfo.LightPathModes[] lpms = new ImageInfo.LightPathModes[] { ImageInfo.LightPathModes.Transmission, ImageInfo.LightPathModes.Reflection };
        ToolStripMenuItem tsmiLightPathsDropDown = ToolStripMenuItemNew(TwainLightPath.ToIcon().ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Light path");
        tsmiLightPathsDropDown.DropDownItems.AddRange(lpms.Convert(lpmx => ToolStripMenuItemNew(lpmx.ToIcon().ToBitmap(FormFromControl.ToolStripMenuItemIconSize),
          ((string)lpmx.DisplayName()).CapitalizeFirst(),
          (ss, ee) => TwainLightPath = lpmx,
          TwainLightPath == lpmx)));
        tsic.Add(tsmiLightPathsDropDown);

        tsic.SeparatorAdd();
        // Toggles whether the Twain parameter panel is shown before every scan; the checked state
        // mirrors the current setting.
        tsic.Add(ToolStripMenuItemNew("Show Twain parameter panel before each scan", (ss, ee) => TwainConfigurationManager.AcquireUsingInterfaceAlways = !TwainConfigurationManager.AcquireUsingInterfaceAlways, TwainConfigurationManager.AcquireUsingInterfaceAlways));
      }
      return tsic.Count - ItemsCountInitial;
    }

    public int AddMenuItem_DoseColorChannel(ToolStripItemCollection tsic, int pos)
    {
      int ItemsCountInitial = tsic.Count;
      pos = Math.Max(0, Math.Min(ItemsCountInitial, pos));
      {
        // Inserts one item per channel at pos, in red, green, blue order, checking the current
        // calibration channel.
        ColorChannel[] ColorChannels = new ColorChannel[] { ColorChannel.Red, ColorChannel.Green, ColorChannel.Blue };
        for (int icc = 0; icc < ColorChannels.Length; icc++)
          tsic.Insert(pos++, ToolStripMenuItemNew(ColorChannels[icc].ToIcon().ToBitmap(BaseControl.ToolStripMenuItemIconSize), ColorChannels[icc].DisplayName(),
            (sss, eee) =>
            {
              // The channel is recovered by matching the clicked item's text against the display
              // names, so each display name must be distinct.
              Calibration_ColorChannel = ColorChannels.First(ccx => ccx.DisplayName() == (sss as ToolStripMenuItem).Text);
              // Ensures the image view shows the chosen channel: a single-channel view switches to
              // it, a multi-channel view adds it. For example, a view showing only red switches to
              // green; a view showing red and blue becomes red, green and blue.
              if (!iwa_Image.ColorChannels.Contains(Calibration_ColorChannel))
              {
                if (iwa_Image.ColorChannels.ToColorChannels().Length == 1)
                  iwa_Image.ColorChannels = Calibration_ColorChannel.ToColorsRGB();
                else
                  iwa_Image.ColorChannels = iwa_Image.ColorChannels.Add(Calibration_ColorChannel);
              }

              // Applies the same rule to the calibration chart's channels.
              if (!cf_CalibrationChart.ColorChannels.Contains(Calibration_ColorChannel))
              {
                if (cf_CalibrationChart.ColorChannels.ToColorChannels().Length == 1)
                  cf_CalibrationChart.ColorChannels = Calibration_ColorChannel.ToColorsRGB();
                else
                  cf_CalibrationChart.ColorChannels = cf_CalibrationChart.ColorChannels.Add(Calibration_ColorChannel);
              }
            },
            ColorChannels[icc] == Calibration_ColorChannel));
      }
      return tsic.Count - ItemsCountInitial;
    }

    public int AddMenuItem_OpenImage(ToolStripItemCollection tsic, int pos)
    {
      int ItemsCountInitial = tsic.Count;
      pos = Math.Max(0, Math.Min(ItemsCountInitial, pos));
      tsic.Insert(pos++, ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(BaseControl.ToolStripMenuItemIconSize), "Open image",
      (ss, ee) =>
      {
        OpenFileDialog ofd = FileDialogs.BitmapFileSelectionDialog;
        // The dialog is shared, so Multiselect and InitialDirectory persist between uses.
        ofd.Multiselect = true;
        if (ofd.ShowDialog() == DialogResult.OK)
        {
          // Declared outside the conversion lambda, so after the loop it holds the last image
          // attempted; that image becomes the preview below.
          BitmapManaged BitmapManaged = null;
          BitmapManaged[] bms = ofd.FileNames.Convert(fnx =>
          {
            try
            {
              BitmapManaged = BitmapManaged.New();
              BitmapManaged.BitmapFromFile(fnx);
              // Each loaded image gets a single frame cloned from the current region selector.
              BitmapManaged.Frames = new BitmapRegionSelector[] { BitmapRegionSelector.Clone() as BitmapRegionSelector };
              // The frame is normalized and restricted to the image bounds shrunk by 2, so a
              // selector from a larger image cannot extend past this one.
              BitmapManaged.Frames[0].Frame = BitmapManaged.Frames[0].Frame.ToRectangle().Normalize().Restrict(BitmapManaged.Size.ToRectangle().Shrink(2));
              ProgressStatusRequest("Image " + ToStringConverter_Size(BitmapManaged.Size) + " opened from '" + fnx + "'.");
              return BitmapManaged;
            }
            catch (Exception e) { ExceptionRequest("Exception opening image from '" + fnx + "'.", e); return null; }
          }).Remove(bmx => bmx.IsNullOrEmpty());
          // The next dialog opens in the folder of the selected file.
          ofd.InitialDirectory = Path.GetDirectoryName(ofd.FileName);

          if (bms == null)
            return;

          // In calibrate mode the images go to the calibration set; otherwise unnamed images get a
          // generated name, are added to the history, and the last one becomes the preview.
          switch (OperationMode)
          {
            case OperationModes.Calibrate: BitmapManagedCalibration_Add(bms); break;
            case OperationModes.Measure:
            default:
              bms.Iterate(bmx => { if (bmx.Name.IsNullOrTrimmedEmpty()) bmx.Name = ApplicationImageName_New(); });
              BitmapManagedHistory_Add(bms);
              this.BitmapManaged = BitmapManaged; // Preview.
              break;
          }
          // Selects the current image in the history strip by looking it up in the strip's array.
          bms_ImageHistory.BitmapManagedSelectedIndex = (~bms_ImageHistory.BitmapManagedArray).IndexOf(this.BitmapManaged);
        }
      }));
      return tsic.Count - ItemsCountInitial;
    }

    public int AddMenuItem_SaveImage(ToolStripItemCollection tsic, int pos)
    {
      int ItemsCountInitial = tsic.Count;
      pos = Math.Max(0, Math.Min(ItemsCountInitial, pos));
      // Enabled only when a current image exists and is not empty.
      tsic.Insert(pos++, ToolStripMenuItemNew(Resources.Icons.PreDef.DiskSave.ToBitmap(BaseControl.ToolStripMenuItemIconSize), "Save image",
      (ss, ee) =>
      {
        SaveFileDialog sfd = FileDialogs.BitmapFileSaveDialog;
        // Prefills the dialog with the current image's path when it has one.
        if (BitmapManaged.Uri != null) sfd.FileName = BitmapManaged.Uri.AbsoluteOrFilePath();
        if (sfd.ShowDialog() == DialogResult.OK)
        {
          BitmapManaged.BitmapToFile(sfd.FileName);
          sfd.InitialDirectory = Path.GetDirectoryName(sfd.FileName);
          ProgressStatusRequest($"Image saved to '{sfd.FileName}'.");
        }
      }, false, BitmapManaged.IsNotNullOrEmpty()));
      return tsic.Count - ItemsCountInitial;
    }

    int AddMenuItem_SaveHistoryImages(ToolStripItemCollection tsic, int pos)
    {
      int ItemsCountInitial = tsic.Count;
      pos = Math.Max(0, Math.Min(ItemsCountInitial, pos));
      // Enabled only when the history holds at least one image.
      tsic.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DiskSave.ToBitmap(BaseControl.ToolStripMenuItemIconSize).MakeTransparent(0.3f).Overlay(Resources.Icons.PreDef.OverlayAll.ToBitmap(BaseControl.ToolStripMenuItemIconSize)), "Save all images",
      (ss, ee) =>
      {
        SaveFileDialog sfd = FileDialogs.BitmapFileSaveDialog;
        if (BitmapManaged.Uri != null) sfd.FileName = BitmapManaged.Uri.AbsoluteOrFilePath();
        if (sfd.ShowDialog() == DialogResult.OK)
        {
          try
          {
            // The history images are saved one after another.
            BitmapManaged[] bms = ~bms_ImageHistory.BitmapManagedArray;
            // Builds a zero-padded number format as wide as the image count: with 12 images the
            // format is "00", giving files "name - 01.ext" through "name - 12.ext".
            string NumberOfDigits = "".PadRight(bms.Length.NumberOfDigits(), '0');
            string Directory = Path.GetDirectoryName(sfd.FileName);
            string FileName = Path.GetFileNameWithoutExtension(sfd.FileName);
            string Extension = Path.GetExtension(sfd.FileName);
            for (int ibm = 0; ibm < bms.Length; ibm++)
              bms[ibm].BitmapToFile(Directory + @"\" + FileName + " - " + (ibm + 1).ToString(NumberOfDigits) + Extension);
            sfd.InitialDirectory = Path.GetDirectoryName(sfd.FileName);
            ProgressStatusRequest($"{bms.Length.ToLongString().CapitalizeFirst()} image{bms.Length.IsPlural("s")} saved to '{sfd.FileName}'.");
          }
          catch (Exception e) { ExceptionRequest("SingleExposureQuickScanWinCtrl.AddMenuItem_SaveHistoryImages: Exception saving images.", e); }
        }
      }, false, bms_ImageHistory.BitmapManagedArray.Length > 0));
      return tsic.Count - ItemsCountInitial;
    }

    public int AddMenuItem_CopyBitmapRegionSelector(ToolStripItemCollection tsic, int pos)
    {
      int ItemsCountInitial = tsic.Count;
      pos = Math.Max(0, Math.Min(ItemsCountInitial, pos));
      // Enabled only when the history holds more than one image.
      tsic.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DiskSave.ToBitmap(BaseControl.ToolStripMenuItemIconSize), "Copy current selector to all images", (ss, ee) =>
      {
        BitmapRegionSelector brs = BitmapRegionSelector;
        BitmapManaged[] bms = ~bms_ImageHistory.BitmapManagedArray;
        for (int ibm = 0; ibm < bms.Length; ibm++)
        {
          // Images without a frame are skipped.
          if (bms[ibm].Frames.Length > 0)
          {
            // Copies the current selector into the first frame; StretchFactor is assigned
            // separately right after the copy.
            Basics.RecurSerializable.Copy(bms[ibm].Frames[0], brs);
            bms[ibm].Frames[0].StretchFactor = brs.StretchFactor;
            // The frame changed, so calibration data derived for that history index is voided.
            VoidCalibrationData(ibm);
          }
        }
      }, false, bms_ImageHistory.BitmapManagedArray.Length > 1));
      return tsic.Count - ItemsCountInitial;
    }

    public int AddMenuItem_DisplayMode(ToolStripItemCollection tsic, int pos)
    {
      int ItemsCountInitial = tsic.Count;
      pos = Math.Max(0, Math.Min(ItemsCountInitial, pos));
      ToolStripMenuItem tsmiDisplayModeDropDown = ToolStripMenuItemNew(DisplayMode.ToIcon().ToBitmap(BaseControl.ToolStripMenuItemIconSize),
        "Display mode");
      // Adds one sub-item per DisplayModes value, checking the current mode.
      tsmiDisplayModeDropDown.DropDownItems.AddRange(((DisplayModes[]) Enum.GetValues(typeof(DisplayModes))).Convert(mx => ToolStripMenuItemNew(mx.ToIcon().ToBitmap(BaseControl.ToolStripMenuItemIconSize),
          mx.DisplayName(), (sss, eee) => DisplayMode = mx, mx == DisplayMode)));
      // The swap item is offered only while both chart panels are visible.
      if (!(sc_Charts.HidePanel1 || sc_Charts.HidePanel2))
      {
        tsmiDisplayModeDropDown.DropDownItems.SeparatorAdd();
        AddMenuItem_SwapCharts(tsmiDisplayModeDropDown.DropDownItems, tsmiDisplayModeDropDown.DropDownItems.Count);
      }
      tsic.Insert(pos++, tsmiDisplayModeDropDown);
      return tsic.Count - ItemsCountInitial;
    }

    public int AddMenuItem_CalibrationTablePalette(ToolStripItemCollection tsic, int pos, Action<ContourLevelPalette> AssignPalette)
    {
      int ItemsCountInitial = tsic.Count;
      pos = Math.Max(0, Math.Min(ItemsCountInitial, pos));
      tsic.Insert(pos++, ToolStripMenuItemNew("Assign calibration table palette", (ss, ee) =>
      {
        // The palette's levels are the target values, and colors cycle through the predefined
        // list: with 5 predefined colors and 7 targets, levels 6 and 7 reuse colors 1 and 2.
        double[] targetValues = CalibrationPoints[CalibrationPointIndices.Target];
        Color[] ColorsPreDef = ContourLevelPaletteWinCtrl.ColorsPreDefDefault;
        Palette = new ContourLevelPalette(targetValues, targetValues.Convert((dx, ix) => ColorsPreDef[ix % ColorsPreDef.Length]));
        // The callback is optional; Palette is set on the control either way.
        if (AssignPalette != null) AssignPalette(Palette);
      }, false, CalibrationPoints[CalibrationPointIndices.Target] != null && CalibrationPoints[CalibrationPointIndices.Target].Length >= 2));
      return tsic.Count - ItemsCountInitial;
    }

    public int AddMenuItem_SwapCharts(ToolStripItemCollection tsic, int pos)
    {
      int ItemsCountInitial = tsic.Count;
      pos = Math.Max(0, Math.Min(ItemsCountInitial, pos));
      if (!(sc_Charts.HidePanel1 || sc_Charts.HidePanel2))
      {
        tsic.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.FlipHorizontal.ToBitmap(BaseControl.ToolStripMenuItemIconSize), "Swap chart panels", (sss, eee) =>
        {
          // Toggles between RightLeft and LeftRight; any other orientation becomes RightLeft.
          if (sc_Charts.Orientation == BasicsWinCtrl.SplitContainerWinCtrl.PanelOrientation.RightLeft)
            sc_Charts.Orientation = BasicsWinCtrl.SplitContainerWinCtrl.PanelOrientation.LeftRight;
          else
            sc_Charts.Orientation = BasicsWinCtrl.SplitContainerWinCtrl.PanelOrientation.RightLeft;
        }));
      }
      return tsic.Count - ItemsCountInitial;
    }

    public int AddMenuItem_DefaultFrame(ToolStripItemCollection tsic, int pos)
    {
      int ItemsCountInitial = tsic.Count;
      pos = Math.Max(0, Math.Min(ItemsCountInitial, pos));
      // The image is captured when the menu is built, so the click acts on that image even if the
      // current image changes meanwhile.
      BitmapManaged bm = BitmapManaged;
      if (bm.IsNotNullOrEmpty())
      {
        tsic.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.FrameShapeRectangle.ToBitmap(BaseControl.ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.New1.ToBitmap(BaseControl.ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft), "Assign default frame", (sss, eee) =>
        {
          // An image without frames first gets one cloned from the current selector.
          if (bm.Frames.IsNullOrEmpty()) bm.Frames = new BitmapRegionSelector[] { BitmapRegionSelector.CloneSmart() };
          // The frame is set to the image rectangle shrunk relatively by 0.3 in each direction.
          bm.Frames[0].Frame = bm.RectangleF.ShrinkRelative(.3f, .3f);
          // The control's selector is replaced by a clone of the new frame.
          BitmapRegionSelector = bm.Frames[0].CloneSmart();
        }));
      }
      return tsic.Count - ItemsCountInitial;
    }
    #endregion

    #region Events
    void bt_ImageColorChannel_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
    {
      ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
      // Items are rebuilt from scratch on each opening, and an empty result cancels the menu so no
      // empty strip appears.
      tsic.Clear();
      AddMenuItem_ImageColorChannel(tsic, 0);
      e.Cancel = tsic.Count == 0;
    }

    void bt_HistogramConfiguration_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
    {
      ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
      tsic.Clear();
      // Histogram options come first, then a separator and the display mode submenu.
      hg_Histogram.AddMenuItem_OptionsHistogram(tsic);
      tsic.SeparatorAdd();
      AddMenuItem_DisplayMode(tsic, tsic.Count);
      e.Cancel = tsic.Count == 0;
    }

    void bc2d_Contour_Button_ContourPalette_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
    {
      ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
      // This handler does not clear the strip or cancel opening; the palette callback switches the
      // contour plot to custom palette mode before assigning the palette.
      AddMenuItem_CalibrationTablePalette(tsic, tsic.Count, clpx => { bc2d_Contour.ContourLevelPaletteMode = ContourLevelPaletteModes.Custom; bc2d_Contour.Palette = clpx; });
      tsic.SeparatorAdd();
      AddMenuItem_DisplayMode(tsic, tsic.Count);
    }

    void bim_IsoMap_Button_ContourPalette_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
    {
      ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
      // Same as the contour handler but applied to the iso map.
      AddMenuItem_CalibrationTablePalette(tsic, tsic.Count, clpx => { bim_IsoMap.ContourLevelPaletteMode = ContourLevelPaletteModes.Custom; bim_IsoMap.Palette = clpx; });
      tsic.SeparatorAdd();
      AddMenuItem_DisplayMode(tsic, tsic.Count);
    }

    void bt_ImageHistoryConfiguration_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
    {
      ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
      tsic.Clear();
      AddMenuItem_ImageHistoryConfiguration(tsic, 0);
      e.Cancel = tsic.Count == 0;
    }

    void bt_ScanConfiguration_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
    {
      ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
      tsic.Clear();
      // Cancels when no Twain object exists, since no scanner items are then added.
      AddMenuItem_Scanner(tsic, 0);
      e.Cancel = tsic.Count == 0;
    }

    void bt_DoseColorChannel_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
    {
      ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
      tsic.Clear();
      AddMenuItem_DoseColorChannel(tsic, 0);
      e.Cancel = tsic.Count == 0;
    }
    #endregion
  }
}
