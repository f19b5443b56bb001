/*
 * Sets up the panel's selectors, analysis paths, layout, buttons and context menus.
 * UpdateProtocolTypeSelector fills three combo boxes with the known flatness, penumbra and
 * symmetry protocol types and keeps FlatnessSymmetryData's protocol types in line with the
 * selection. AssignBitmapManagedAnalysisPath turns the effective analysis path types into open
 * polygons, using the reference selection frame of one registrant, or of two in double-scan 90°
 * mode. UpdateControl stacks the child controls from the bottom edge upward; the registrants
 * container gets whatever height is left. The context menu handlers rewrite the registrant's menu
 * each time it opens. UpdateProtocolTypeSelector and UpdateControl each use a flag that makes a
 * nested call return at once.
 */
using System;
using Drawing = System.Drawing;
using Windows = System.Windows;
using Forms = System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
   {
   public partial class BitmapFlatnessSymmetryRegistrationWinCtrl
      {
      /// <summary>
      /// For each combo box, every known type becomes one item: its icon rendered at
      /// ComboBoxItemIconSize, its display name, and the Type object itself. The stored type is
      /// then selected, or the first known type if the stored one is not found.
      /// </summary>
      private void UpdateProtocolTypeSelector()
         {
         // While this runs, a nested call returns at once. The finally block clears the flag, so
         // an exception cannot leave the selector locked.
         if (UpdateProtocolTypeSelectorActive) return; UpdateProtocolTypeSelectorActive = true;
         try
            {
            Type[] pf_types = FlatnessSymmetryProfileFlatnessProtocolBase.KnownTypes.Objects;
            cbi_FlatnessType.Items.Clear();
            // The item height is the icon height plus the vertical padding, so each drawn bitmap
            // fits its row.
            cbi_FlatnessType.ItemHeight = ComboBoxItemIconSize.ToSize().Height + ComboBoxImagePadding.Vertical;
            pf_types.Iterate(tx => cbi_FlatnessType.Items_Add(tx.DisplayIcon(Resources.Icons.PreDef.Empty, true).ToBitmap(ComboBoxItemIconSize), tx.DisplayName(tx.Name), tx));
            cbi_FlatnessType.DropDownWidthSetAllVisible();
            Type pft_current = FlatnessSymmetryData != null ? FlatnessSymmetryData.ProtocolTypeFlatness : null;
            int idx1 = pf_types.IndexOf(pft_current);
            // Example: if ProtocolTypeFlatness is null or not among the known types, IndexOf gives
            // -1. The first type is then selected and written back into the data, so the box and
            // the data agree.
            if (idx1 < 0) { idx1 = 0; if (FlatnessSymmetryData != null) FlatnessSymmetryData.ProtocolTypeFlatness = pf_types[idx1]; }
            cbi_FlatnessType.SelectedIndex = idx1;

            Type[] pp_types = FlatnessSymmetryProfilePenumbraProtocolBase.KnownTypes.Objects;
            cbi_PenumbraType.Items.Clear();
            cbi_PenumbraType.ItemHeight = ComboBoxItemIconSize.ToSize().Height + ComboBoxImagePadding.Vertical;
            pp_types.Iterate(tx => cbi_PenumbraType.Items_Add(tx.DisplayIcon(Resources.Icons.PreDef.Empty, true).ToBitmap(ComboBoxItemIconSize), tx.DisplayName(tx.Name), tx));
            cbi_PenumbraType.DropDownWidthSetAllVisible();
            Type ppt_current = FlatnessSymmetryData != null ? FlatnessSymmetryData.ProtocolTypePenumbra : null;
            int idx2 = pp_types.IndexOf(ppt_current);
            if (idx2 < 0) { idx2 = 0; if (FlatnessSymmetryData != null) FlatnessSymmetryData.ProtocolTypePenumbra = pp_types[idx2]; }
            cbi_PenumbraType.SelectedIndex = idx2;

            Type[] ps_types = FlatnessSymmetryProfileSymmetryProtocolBase.KnownTypes.Objects;
            cbi_SymmetryType.Items.Clear();
            cbi_SymmetryType.ItemHeight = ComboBoxItemIconSize.ToSize().Height + ComboBoxImagePadding.Vertical;
            ps_types.Iterate(tx => cbi_SymmetryType.Items_Add(tx.DisplayIcon(Resources.Icons.PreDef.Empty, true).ToBitmap(ComboBoxItemIconSize), tx.DisplayName(tx.Name), tx));
            cbi_SymmetryType.DropDownWidthSetAllVisible();
            Type pst_current = FlatnessSymmetryData != null ? FlatnessSymmetryData.ProtocolTypeSymmetry : null;
            int idx3 = ps_types.IndexOf(pst_current);
            if (idx3 < 0) { idx3 = 0; if (FlatnessSymmetryData != null) FlatnessSymmetryData.ProtocolTypeSymmetry = ps_types[idx3]; }
            cbi_SymmetryType.SelectedIndex = idx3;

            // The tooltip is refreshed only after all three selections are set, so it reflects the
            // final state.
            UpdateToolTip();
            }
         catch (Exception exc) { this.ExceptionRequest(GetType().Name + "UpdateProtocolTypeSelector: Excpetion updating selector box.", exc); }
         finally { UpdateProtocolTypeSelectorActive = false; }
         }
      //
      private void InvalidateBitmapManagedAnalysisPath()
         {
         // Marks the analysis path as stale. AssignBitmapManagedAnalysisPath clears this flag when
         // it rebuilds the selectors.
         BitmapManagedAnalysisPathInvalidated = true;
         InvalidateData();
         }
      #region AnalysisPath
      /// <summary>
      /// One place that creates selectors, used when the selector array has to grow.
      /// </summary>
      private BitmapPathSelector BitmapPathSelectorNew() { return new BitmapPathSelector(); }
      /// <summary>
      /// Keeps one BitmapPathSelector per effective analysis path type and reuses the existing
      /// ones. Each selector's Path is set from its path type's ToPoints, given a reference frame
      /// and shape.
      /// </summary>
      private void AssignBitmapManagedAnalysisPath()
         {
         try
            {
            // The flag is cleared first, so it stays cleared even if building a path throws below.
            BitmapManagedAnalysisPathInvalidated = false;
            //
            FlatnessSymmetryAnalysisPathTypes[] analysisPathTypes = AnalysisPathTypeArrayEffective;
            int analysisPathTypeCount = analysisPathTypes.LengthSafe();
            BitmapPathSelector[] selectors = BitmapManagedAnalysisPath != null ? BitmapManagedAnalysisPath : new BitmapPathSelector[0];
            // Example: 1 existing selector and 3 path types, so 2 new selectors are appended. With
            // 4 selectors and 2 types, only the first two are kept.
            if (selectors.Length < analysisPathTypeCount) selectors = selectors.Append(new BitmapPathSelector[analysisPathTypeCount - selectors.Length].Assign(ix => this.BitmapPathSelectorNew()));
            else selectors = selectors.Section(0, analysisPathTypeCount);
            if (!(SourceMode == FlatnessSymmetryData.SourceModes.DoubleScan90Deg))
               {
               // Without a reference selection frame, an empty rectangle and the Rectangle shape
               // are used instead.
               Drawing.RectangleF frame = ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).BitmapManagedReferenceSelectionFrame != null ? ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).BitmapManagedReferenceSelectionFrame.Frame : Drawing.RectangleF.Empty;
               BitmapRegionSelector.Shapes shape = ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).BitmapManagedReferenceSelectionFrame != null ? ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).BitmapManagedReferenceSelectionFrame.Shape : BitmapRegionSelector.Shapes.Rectangle;
               // Closed = false makes each path an open polyline instead of a closed outline.
               for (int ix = 0; ix < analysisPathTypeCount; ix++) selectors[ix].Path = new PolygonF(analysisPathTypes[ix].ToPoints(frame, shape)) { Closed = false };
               }
            // == FlatnessSymmetryData.SourceModes.DoubleScan90Deg
            else
               {
               // Double-scan mode pairs path 0 with the main registrant and path 1 with the 90°
               // registrant. A count other than two is reported through ExceptionRequest.
               if (analysisPathTypeCount != 2) { this.ExceptionRequest(GetType().Name + ".AssignBitmapManagedAnalysisPath: SourceMode=" + SourceMode.ToString() + " requires AnalysisPathTypeArray with Length=2, current Length=" + analysisPathTypeCount.ToString() + "."); }
               Drawing.RectangleF frame0 = ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).BitmapManagedReferenceSelectionFrame != null ? ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).BitmapManagedReferenceSelectionFrame.Frame : Drawing.RectangleF.Empty;
               Drawing.RectangleF frame1 = ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant_90deg).BitmapManagedReferenceSelectionFrame != null ? ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant_90deg).BitmapManagedReferenceSelectionFrame.Frame : Drawing.RectangleF.Empty;
               BitmapRegionSelector.Shapes shape0 = ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).BitmapManagedReferenceSelectionFrame != null ? ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant).BitmapManagedReferenceSelectionFrame.Shape : BitmapRegionSelector.Shapes.Rectangle;
               BitmapRegionSelector.Shapes shape1 = ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant_90deg).BitmapManagedReferenceSelectionFrame != null ? ((BitmapManagedRegistrationWinCtrl)bmrc_Registrant_90deg).BitmapManagedReferenceSelectionFrame.Shape : BitmapRegionSelector.Shapes.Rectangle;
               // Each double-scan path is built in its own registrant's frame and shape, not in a
               // shared one.
               selectors[0].Path = new PolygonF(analysisPathTypes[0].ToPoints(frame0, shape0)) { Closed = false };
               selectors[1].Path = new PolygonF(analysisPathTypes[1].ToPoints(frame1, shape1)) { Closed = false };
               }

            // The array is stored only after every path is built. If an exception occurs earlier,
            // the previous BitmapManagedAnalysisPath stays in place.
            BitmapManagedAnalysisPath = selectors;
            }
         catch (Exception exc) { this.ExceptionRequest(GetType().Name + ".AssignBitmapManagedAnalysisPath: Exception assigning path data.", exc); }
         }
      #endregion AnalysisPath
      //
      private void UpdateControl()
         {
         // Same reentrancy guard as the selector update; the finally block resets it.
         if (UpdateControlActive) return; UpdateControlActive = true;
         try
            {
            // Controls that should be hidden are moved here, 500 pixels beyond the right edge,
            // instead of being made invisible.
            Drawing.Point offsetLocation = new Drawing.Point(Right + 500, 0);
            //
            // Update Buttons registrant - invert, rotate, flip
            {
            Drawing.Size iconSizeButton = ComboBoxItemIconSize.ToSize().Inflate(ButtonImagePadding);
            // The width is the larger of OptimizeSymmetryIterationMaxDefault and the button width
            // times the number of client controls. The height is one padded icon.
            ca_ButtonsRegistrant.Size = new Drawing.Size(OptimizeSymmetryIterationMaxDefault.Max(iconSizeButton.Width * ca_ButtonsRegistrant.ClientControls.Length), iconSizeButton.Height);
            ca_ButtonsRegistrant_90deg.Size = new Drawing.Size(OptimizeSymmetryIterationMaxDefault.Max(iconSizeButton.Width * ca_ButtonsRegistrant_90deg.ClientControls.Length), iconSizeButton.Height);
            }
            //
            int tyy = ClientRectangle.Bottom; // Type selector
            // The layout runs from the bottom upward: tyy starts at the bottom and moves up one
            // row at a time. Example: width 620 and dX 10 give (620 − 20) / 3 = 200 pixels per
            // type selector.
            Drawing.Size sizeT = new Drawing.Size(((ClientRectangle.Width - 2 * dX) / 3f).ToInt(), ClientRectangle.Height);
            bcl_FlatnessType.Size = sizeT; bcl_SymmetryType.Size = sizeT; bcl_PenumbraType.Size = sizeT;
            //
            int ty = tyy - bcl_PenumbraType.Height.Max(bcl_FlatnessType.Height, bcl_SymmetryType.Height);
            bcl_FlatnessType.Location = new Drawing.Point(ClientRectangle.Left, ty);
            bcl_SymmetryType.Location = new Drawing.Point(bcl_FlatnessType.Right + dX, ty);
            bcl_PenumbraType.Location = new Drawing.Point(bcl_SymmetryType.Right + dX, ty);
            // The next row ends one dY gap above this one.
            tyy = ty - dY;
            //
            Drawing.Size sizeU = new Drawing.Size(((ClientRectangle.Width - 5 * dX) / 6f).ToInt(), ClientRectangle.Height);
            un_FlatnessMin.Size = sizeU; un_FlatnessMax.Size = sizeU; un_FlatnessAve.Size = sizeU;
            un_SymmetryMin.Size = sizeU; un_SymmetryMax.Size = sizeU; un_SymmetryAve.Size = sizeU;
            //
            int tyu = tyy - Math.Max(un_FlatnessMin.Height, un_FlatnessMax.Height);
            un_FlatnessMin.Location = new Drawing.Point(ClientRectangle.Left, tyu); un_FlatnessMax.Location = new Drawing.Point(un_FlatnessMin.Right + dX, tyu);
            // The average field and the maximum field are aligned with the left edges of the
            // symmetry and penumbra selectors. Each pair of value fields therefore sits above one
            // type column.
            un_FlatnessAve.Location = new Drawing.Point(bcl_SymmetryType.Left, tyu); un_SymmetryMin.Location = new Drawing.Point(un_FlatnessAve.Right + dX, tyu);
            un_SymmetryMax.Location = new Drawing.Point(bcl_PenumbraType.Left, tyu); un_SymmetryAve.Location = new Drawing.Point(un_SymmetryMax.Right + dX, tyu);
            tyy = tyu - dY;
            //
            // Path Range, and Path Envelope
            if (ShowBitmapManagedAnalysisPathControl && ClientRectangle.Width > ClientRectangle_WidthMin)
               {
               // The path controls are placed only when they are enabled and the client area is
               // wider than ClientRectangle_WidthMin. Otherwise both are moved off-screen.
               ds_PathRange.Width = ClientRectangle.Width;
               if (ClientRectangle.Width >= ds_PathRange.Width)
                  {
                  // The envelope gets the width left over after the path range control and one
                  // gap.
                  int tx = ClientRectangle.Width - (ds_PathRange.Width + dX);
                  ps_PathEnvelope.Size = new Drawing.Size(tx, ClientRectangle.Height);
                  // BitmapManagedAnalysisPath.BitmapPathEnvelopeControl
                  ps_PathEnvelope.Location = new Drawing.Point(ClientRectangle.Left, tyy - ps_PathEnvelope.SizeUsed.Height);
                  ds_PathRange.Height = ps_PathEnvelope.SizeUsed.Height;
                  ds_PathRange.Location = new Drawing.Point(ps_PathEnvelope.Right + dX, tyy - ds_PathRange.Height);
                  // The next element goes above the envelope, one gap higher.
                  tyy = ps_PathEnvelope.Top - dY;
                  }
               else { ps_PathEnvelope.Location = offsetLocation; ds_PathRange.Location = offsetLocation; }
               }
            else { ps_PathEnvelope.Location = offsetLocation; ds_PathRange.Location = offsetLocation; }
            //
            // BitmapManagedRegistration container
            sc_Registrants.Size = new Drawing.Size(ClientRectangle.Width, tyy - ClientRectangle.Top);
            // The registrants container fills from the top of the client area down to the last
            // tyy, which is all the space the rows below left over.
            sc_Registrants.Location = ClientRectangle.TopLeft();
            }
         catch (Exception exc) { this.ExceptionRequest(GetType().Name + ".UpdateControl: Exception updating controls size and locations.", exc); }
         finally { UpdateControlActive = false; }
         }
      /// <summary>
      /// Event handler wrapper, so layout updates can be wired to events.
      /// </summary>
      private void UpdateControl(object sender, EventArgs args)
         {
         this.UpdateControl();
         }
      //
      #region Buttons
      //
      private void bt_XXX_Update()
         {
         // The icon is flipped vertically when UseDarkColor is set. The colour channel icon is
         // overlaid at half size in the bottom-left corner.
         Drawing.Image img_BitmapManagedAnalysisPath = Resources.Icons.PreDef.FlatnessSymmetry.ToBitmap(ComboBoxItemIconSize, UseDarkColor ? Drawing.RotateFlipType.RotateNoneFlipY : Drawing.RotateFlipType.RotateNoneFlipNone).Overlay(ColorChannel.ToIcon().ToBitmap(ComboBoxItemIconSize), ComboBoxItemIconSize.ToSize().Stretch(0.5f), Drawing.ContentAlignment.BottomLeft);
         // Example: with auto detect on and a dark exposure, the status line reads "Status: Auto
         // detect - exposure is darker".
         string txt_BitmapManagedAnalysisPath = "Analysis options\nClick to change options." + "\n" + "\n" + "Status: " + (UseDarkColorAutodetect ? "Auto detect - " : string.Empty) + "exposure is " + (UseDarkColor ? "darker" : "brighter");
         //
         Drawing.Image img_Update = Resources.Icons.PreDef.New1Blue.ToBitmap(ComboBoxItemIconSize);
         string txt_Update = "Update analysis data now";
         // 
         Drawing.Image img_OptimizeSymmetry = Resources.Icons.PreDef.MoveHorizontalVertical.ToBitmap(ComboBoxItemIconSize).Overlay(Resources.Icons.PreDef.New1Blue.ToBitmap(ComboBoxItemIconSize), 0.5f, Drawing.ContentAlignment.MiddleCenter);
         string txt_OptimizeSymmetry = "Adjust image position to optimize symmetry along analysis path lines";
         Drawing.Image img_Synchronize = Resources.Icons.PreDef.DocDoubleFilm.ToBitmap(ComboBoxItemIconSize).Overlay(Resources.Icons.PreDef.Settings2.ToBitmap(ComboBoxItemIconSize), 0.55f, Drawing.ContentAlignment.BottomLeft);
         string txt_Synchronize = "Synchronize panel properties";
         //
         InvokeSmart((ee, ss) =>
            {
            {
            // Images and texts are built before the call; only the property assignments run inside
            // the InvokeSmart delegate.
            bt_BitmapManagedAnalysisPath.Image = img_BitmapManagedAnalysisPath;
            bt_BitmapManagedAnalysisPath.ToolTip_Caption = txt_BitmapManagedAnalysisPath;
            bt_OptimizeSymmetry.Image = img_OptimizeSymmetry;
            bt_OptimizeSymmetry.ToolTip_Caption = txt_OptimizeSymmetry;
            bt_Update.Image = img_Update;
            bt_Update.ToolTip_Caption = txt_Update;
            bt_Synchronize.Image = img_Synchronize;
            bt_Synchronize.ToolTip_Caption = txt_Synchronize;
            }
            });
         }
      /// <summary>
      /// Event handler wrapper for refreshing button images and tooltips.
      /// </summary>
      private void bt_XXX_Update(object sender, EventArgs args) { this.bt_XXX_Update(); }
      #endregion Buttons
      //
      #region ContextMenuStrip
      public int AddMenuItem_Options(Windows.Forms.ToolStripItemCollection tsic, int pos)
         {
         // The count difference returned is the number of items inserted into tsic. Here that is
         // one Options item holding two sub-items.
         int countLoc = tsic.Count;
         //
         Windows.Forms.ToolStripMenuItem tsmi_Options = BaseControl.ToolStripMenuItemNew(BaseControl.ToolStripMenuItemText_Options_Icon.ToBitmap(BaseControl.ToolStripMenuItemIconSize), BaseControl.ToolStripMenuItemText_Options);
         tsic.Insert(pos++, tsmi_Options);
         //
         {
         // The icon is full colour when the path control is shown and desaturated when it is
         // hidden. Clicking toggles the property; the last argument passes the current state to
         // the menu item.
         tsmi_Options.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.TrackBarHorizontal.ToBitmap(BaseControl.ToolStripMenuItemIconSize).TransformSaturation(ShowBitmapManagedAnalysisPathControl ? 1 : 0), "Show Analysis path control", (ss, ee) => ShowBitmapManagedAnalysisPathControl = !ShowBitmapManagedAnalysisPathControl, ShowBitmapManagedAnalysisPathControl));
         tsmi_Options.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.MoveHorizontalVertical.ToBitmap(BaseControl.ToolStripMenuItemIconSize), "Show image move buttons", (ss, ee) => ShowMoveButtons = !ShowMoveButtons, ShowMoveButtons));
         }
         //
         return tsic.Count - countLoc;
         }
      public int AddMenuItem_Orientation(Windows.Forms.ToolStripItemCollection tsic, int pos)
         {
         // One sub-item per Forms.Orientation value; the current orientation is marked, and
         // clicking an item sets Orientation to that value.
         int countLoc = tsic.Count;
         //
         tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(Orientation.ToIcon().ToBitmap(BaseControl.ToolStripMenuItemIconSize), "Panel orientation",
            (System.Enum.GetValues(typeof(Forms.Orientation)) as Forms.Orientation[]).Convert(ox => BaseControl.ToolStripMenuItemNew(ox.ToIcon().ToBitmap(BaseControl.ToolStripMenuItemIconSize), ox.ToString(), (ss, ee) => Orientation = ox, Orientation == ox))));
         //
         return tsic.Count - countLoc;
         }
      public int AddMenuItem_BitmapManagedDoubleScan_RotateFlipType(Windows.Forms.ToolStripItemCollection tsic, int pos)
         {
         // One sub-item per predefined rotate/flip modification. Clicking sets
         // BitmapManagedDoubleScan_RotateFlipType, and the item equal to the current value is
         // marked. Each item's tooltip names and describes its modification.
         int countLoc = tsic.Count;
         //
         tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(BitmapManagedDoubleScan_RotateFlipType.ToRotateFlipModification().ToIcon().ToBitmap(BaseControl.ToolStripMenuItemIconSize), "Rotate and flip landscape image"
                  , BitmapManagedDoubleScan_RotateFlipType_PreDef.Convert(rftx => BaseControl.ToolStripMenuItemNew(rftx.ToIcon().ToBitmap(BaseControl.ToolStripMenuItemIconSize), rftx.DisplayName(), (ss, ee) => BitmapManagedDoubleScan_RotateFlipType = rftx.ToRotateFlipType(), BitmapManagedDoubleScan_RotateFlipType == rftx.ToRotateFlipType(), true, "Automatic rotation and flipping to adjust landscape image\nso that profile path is aligned horizontally starting at left.\nProfile path of the portrait image is aligned vertically starting at top." + "\n\nSelected: " + rftx.DisplayName() + "\n  " + rftx.Description()))));
         //
         return tsic.Count - countLoc;
         }
      //
      public event System.ComponentModel.CancelEventHandler ContextMenuStrip_Registrant_Opening
         {
         // Handlers are attached directly to the registrant's event, so they receive the
         // registrant's own menu as sender.
         add { ((BitmapManagedRegistrationWinCtrl)this.bmrc_Registrant).ContextMenuStrip_Registrant_Opening += value; }
         remove { ((BitmapManagedRegistrationWinCtrl)this.bmrc_Registrant).ContextMenuStrip_Registrant_Opening -= value; }
         }
      public event System.ComponentModel.CancelEventHandler ButtonAnalysisPath_ContextMenuStrip_Opening;
      private void bmrc_Registrant_ImageRegistrationWinCtrl_ContextMenuStrip_Tool_Opening(object sender, System.ComponentModel.CancelEventArgs e)
         {
         // Drops the "Tools shown" entry from the tool menu every time that menu opens.
         Windows.Forms.ToolStripItemCollection tsic = (sender as Windows.Forms.ContextMenuStrip).Items;
         //
         Windows.Forms.ToolStripMenuItem tsmi_0 = tsic[BaseControl.ToolStripItemIdxFromText("Tools shown", tsic)] as Windows.Forms.ToolStripMenuItem;
         tsic.Remove(tsmi_0);
         }
      private void bmrc_Registrant_ContextMenuStrip_Registrant_Opening(object sender, System.ComponentModel.CancelEventArgs e)
         {
         // Rewrites the registrant's menu on each opening, because the menu is handed over with
         // its default items.
         Windows.Forms.ToolStripItemCollection tsic_RegistrantCMS = (sender as Windows.Forms.ContextMenuStrip).Items;
         //
         int idx0 = BaseControl.ToolStripItemIdxFromText("Tools", tsic_RegistrantCMS);
         // The registrant's own "Tools" entry is removed.
         tsic_RegistrantCMS.RemoveAt(idx0);
         //
         idx0 = BaseControl.ToolStripItemIdxFromText(BaseControl.ToolStripMenuItemText_Options, tsic_RegistrantCMS);
         Windows.Forms.ToolStripMenuItem tsmi_Options = tsic_RegistrantCMS[idx0] as Windows.Forms.ToolStripMenuItem;
         //
         int idx1 = BaseControl.ToolStripItemIdxFromText("Panel orientation", tsmi_Options.DropDownItems);
         // The registrant's orientation entry is replaced by this panel's own orientation submenu
         // at the same index.
         tsmi_Options.DropDownItems.RemoveAt(idx1);
         // In single-scan mode the orientation entry is dropped and not replaced.
         if (SourceMode != FlatnessSymmetryData.SourceModes.SingleScan) { AddMenuItem_Orientation(tsmi_Options.DropDownItems, idx1); }
         //
         Windows.Forms.ToolStripMenuItem tsmi_OptionsTools = new Windows.Forms.ToolStripMenuItem();
         // A temporary menu item collects the output of AddMenuItem_Options. Its sub-items are
         // then moved out and inserted directly into the Options submenu, so no second nested
         // Options entry appears.
         AddMenuItem_Options(tsmi_OptionsTools.DropDownItems, 0);
         //
         idx0 = tsmi_Options.DropDownItems.SeparatorIndexFromBottom(1);
         // The moved items go in at the index returned by SeparatorIndexFromBottom(1).
         if (tsmi_OptionsTools.DropDownItems[0] is Forms.ToolStripMenuItem) tsmi_Options.DropDownItems.InsertRange(idx0, (tsmi_OptionsTools.DropDownItems[0] as Forms.ToolStripMenuItem).DropDownItems.RemoveAll());
         tsmi_Options.DropDownItems.SeparatorRemoveAllOdds();
         }
      #endregion ContextMenuStrip
      }
   }
