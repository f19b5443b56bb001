/*
 * Handles this control's user-interface events: context menus rebuilt on every opening, additions
 * to the main menu, the TWAIN scan lifecycle and small handlers that pass values between child
 * controls. Most context-menu handlers follow one pattern. They clear the strip, add groups
 * through AddMenuItem_ helpers at an explicit insertion index, tidy separators with
 * SeparatorRemoveAllOdds, and cancel the opening when nothing was added. A scan runs in this
 * order. bt_Scan_Click sets the target image format and disables the control.
 * Twain_AcquireStarting checks the pixel format, Twain_AcquiredImage routes the bitmap by
 * operation mode, and the Finished or Cancelled handler closes the source and re-enables the
 * control.
 */
using System ;
using System.IO ;
using System.Drawing ;
using System.Drawing.Imaging ;
using System.Linq ;
using System.Windows.Forms ;
using System.ComponentModel ;
using Basics ;
using BasicsWinCtrl ;

namespace FilmQaWinCtrl
{
  public partial class SingleExposureQuickScanWinCtrl : BaseControl, IRecurSerializable, IBitmapManagedRef
  {
        /// <summary>
        /// Rebuilds the image menu from scratch on each opening, so its items reflect the current
        /// image, units and mouse position. Groups are appended in order, and later calls pass
        /// ctors_items.Count, so each group lands after whatever earlier groups produced.
        /// </summary>
        private void iwa_Image_ContextMenuStrip_Opening( object sender, CancelEventArgs e)
        {
          var ctors_items = (sender as ContextMenuStrip).Items ;

          ctors_items.Clear() ;

          // Converts the screen mouse position into client coordinates of the image control, so it
          // can be tested against the selector frame's client-space rectangle.
          var scanner_cp = iwa_Image.ImageWinCtrl.PointToClient( Control.MousePosition) ;

          var brs = BitmapRegionSelector ;

          iwa_Image.AddMenuItems_UnitsWatched( ctors_items) ;
          ctors_items.SeparatorAddIfNonEmpty() ;

          if ( brs.FrameClientControl.Contains( scanner_cp.ToPointF())) {   // show the options only if the mouse is above the colored field, otherwise they apply to the image in general without it.
            // Passes -1 as the index, unlike the calls below that pass the current Count.
            AddMenuItem_CopyBitmapRegionSelector( ctors_items, -1) ;

            ctors_items.SeparatorAdd() ;

            brs.AddMenuItem_Options( ctors_items) ;

            ctors_items.SeparatorAdd() ;
          }

          // Passing Count appends the default-frame items at the end, after any frame options
          // added above.
          AddMenuItem_DefaultFrame( ctors_items, ctors_items.Count) ;

          ctors_items.SeparatorAddIfNonEmpty() ;

          AddMenuItem_OpenImage( ctors_items, ctors_items.Count) ;
          AddMenuItem_SaveImage( ctors_items, ctors_items.Count) ;

          ctors_items.SeparatorAdd() ;
          iwa_Image.AddMenuItem_OptionsChart( ctors_items) ;
          // The Options item is looked up by its text only after it exists, because its index
          // depends on which optional groups were added before it.
          ctors_items.ItemToSubItems( ToolStripItemIdxFromText( ToolStripMenuItemText_Options, ctors_items)) ;
          // Runs last so it sees the final item list, including separators left next to each other
          // or at the ends when optional groups were skipped.
          ctors_items.SeparatorRemoveAllOdds() ;
        }

        /// <summary>
        /// Builds the button-grid menu, tracking the insertion position explicitly instead of
        /// relying on Count.
        /// </summary>
        private void iwa_Image_ButtonGrid_ContextMenuStrip_Opening( object sender, CancelEventArgs e)
        {
          var ctors_items = (sender as ContextMenuStrip).Items ;

          ctors_items.Clear() ;

          int items_added = 0 ;

          // AddMenuItems_UnitsWatched returns how many items it inserted, which becomes the next
          // insertion index. A separator is then placed there and the index advanced past it, for
          // example 3 unit items give a separator at 3 and a next index of 4.
          items_added += iwa_Image.AddMenuItems_UnitsWatched( ctors_items, items_added) ;
          if ( items_added > 0)
            ctors_items.SeparatorAdd( items_added++) ;

          // Toggles between image and scanner coordinates. The last argument is true only when a
          // bitmap is loaded and its source info is valid, since image coordinates need that
          // context.
          ctors_items.Add(
           ToolStripMenuItemNew( ( iwa_Image.UseImageCoordinates ? Resources.Icons.PreDef.CoordinateScanner : Resources.Icons.PreDef.CoordinateFilm).ToBitmap( ToolStripMenuItemIconSize),
                                 iwa_Image.CoordinateRegionUsed ? "Use image coordinates" : "Use scanner coordinates",
                                (ss, ee) => iwa_Image.UseImageCoordinates = !iwa_Image.UseImageCoordinates,
                                 false,
                                 BitmapManaged.IsNotNullOrEmpty() && BitmapManaged.ImageContext.SourceInfo.IsNotNullAndValid())
            ) ;

          iwa_Image.AddMenuItem_OptionsChart( ctors_items) ;
          ctors_items.ItemToSubItems( ToolStripItemIdxFromText( ToolStripMenuItemText_Options, ctors_items)) ;
        }

        /// <summary>
        /// Each of the button menus below clears its strip and adds its single group at index 0.
        /// Cancelling when the group produced no items keeps an empty menu from popping up.
        /// </summary>
        private void bt_Calibration_ContextMenuStrip_Opening( object sender, CancelEventArgs e)
        {
          var crms_items = ( sender as ContextMenuStrip).Items ;

          crms_items.Clear() ;

          AddMenuItem_Calibration( crms_items, 0) ;

          e.Cancel = crms_items.Count == 0 ;
        }

        private void bt_PatientId_ContextMenuStrip_Opening( object sender, CancelEventArgs e)
        {
          var crms_items = ( sender as ContextMenuStrip).Items ;

          crms_items.Clear() ;

          AddMenuItem_PatientId( crms_items, 0) ;

          e.Cancel = crms_items.Count == 0 ;
        }

        private void bt_CalibrationEquationType_ContextMenuStrip_Opening( object sender, CancelEventArgs e)
        {
          var crms_items = ( sender as ContextMenuStrip).Items ;

          crms_items.Clear() ;

          AddMenuItem_CalibrationEquationType( crms_items, 0) ;

          e.Cancel = crms_items.Count == 0 ;
        }

        private void bt_CalibrationTableSort_ContextMenuStrip_Opening( object sender, CancelEventArgs e)
        {
          var crms_items = ( sender as ContextMenuStrip).Items ;

          crms_items.Clear() ;

          AddMenuItem_CalibrationTableSort( crms_items, 0) ;

          e.Cancel = crms_items.Count == 0 ;
        }

        /// <summary>
        /// The scan button's menu offers only opening an image file.
        /// </summary>
        private void bt_Scan_ContextMenuStrip_Opening( object sender, CancelEventArgs e)
        {
          var crms_items = ( sender as ContextMenuStrip).Items ;

          crms_items.Clear() ;

          AddMenuItem_OpenImage( crms_items, 0) ;

          e.Cancel = crms_items.Count == 0 ;
        }

        /// <summary>
        /// Builds the menu for a single image in the history strip. idx_Bitmap is the image under
        /// the menu, and a negative value means none, which suppresses the image-specific items.
        /// </summary>
        private void bms_ImageHistory_ContextMenuStrip_Image_Opening( object sender, CancelEventArgs e)
        {
          var crms_items = ( sender as ContextMenuStrip).Items ;

          crms_items.Clear() ;

          var idx_Bitmap = bms_ImageHistory.ContextMenuStrip_SenderToIndex( sender) ;

          // The same index is used against BitmapManagedHistory in Measure mode and against
          // BitmapManagedCalibration in Calibrate mode, so which list is shown depends on
          // OperationMode.
          switch ( OperationMode)
          {
            case OperationModes.Measure:
              // The click handler captures idx_Bitmap, so removal acts on the image that was under
              // the menu when it opened.
              if ( ! ( idx_Bitmap < 0))
              { var mi = ToolStripMenuItemNew( Resources.Icons.PreDef.DeleteRed.ToBitmap( ToolStripMenuItemIconSize),
                                              "Remove image '" + BitmapManagedHistory[idx_Bitmap].Name + "'",
                                              ( ss, ee) => BitmapManagedHistory_RemoveAt( idx_Bitmap)) ;
                crms_items.Add( mi) ;
              }
            break ;

            case OperationModes.Calibrate:
              if ( ! ( idx_Bitmap < 0))
              { var mi = ToolStripMenuItemNew(
                               Resources.Icons.PreDef.DeleteRed.ToBitmap( ToolStripMenuItemIconSize),
                               "Remove image '" + BitmapManagedCalibration[idx_Bitmap].Name + "'",
                               ( ss, ee) => BitmapManagedCalibration_RemoveAt( idx_Bitmap)) ;
                crms_items.Add( mi) ;
              }
            break ;
          }

          // Save is offered in every mode for an image that exists. The item is enabled only when
          // that bitmap is not null or empty.
          if ( ! ( idx_Bitmap < 0))
          { crms_items.Add(
             ToolStripMenuItemNew(
                Resources.Icons.PreDef.DiskSave.ToBitmap( ToolStripMenuItemIconSize),
               "Save image '" + bms_ImageHistory.BitmapManagedArray[idx_Bitmap].Name + "'",
                ( ss, ee) => {
               // Pre-fills the save dialog with the image's own path when it has a Uri.
               var sfd = FileDialogs.BitmapFileSaveDialog ;
               if ( bms_ImageHistory.BitmapManagedArray[idx_Bitmap].Uri != null)
                 sfd.FileName = bms_ImageHistory.BitmapManagedArray[idx_Bitmap].Uri.AbsoluteOrFilePath() ;

               if ( sfd.ShowDialog() == DialogResult.OK)
               { bms_ImageHistory.BitmapManagedArray[idx_Bitmap].BitmapToFile( sfd.FileName) ;
                 // Remembers the chosen folder so the next save dialog starts there.
                 sfd.InitialDirectory = Path.GetDirectoryName( sfd.FileName) ;

                 ProgressStatusRequest( "Image '" + bms_ImageHistory.BitmapManagedArray[idx_Bitmap].Name + "' saved to '" + sfd.FileName + "'.") ;
               }
              }, false, bms_ImageHistory.BitmapManagedArray[idx_Bitmap].IsNotNullOrEmpty())) ;
          }

          // Adds the save-all-history items regardless of which image was clicked.
          AddMenuItem_SaveHistoryImages( crms_items, -1) ;

          // Calibration-specific entries appear only for a real image in Calibrate mode.
          if ( idx_Bitmap >= 0 && OperationMode == OperationModes.Calibrate)
          {
            crms_items.SeparatorAddIfNonEmpty() ;
            AddMenuItem_CalibrationTreatmentObject( crms_items, crms_items.Count) ;
            crms_items.SeparatorAdd() ;
            AddMenuItem_Calibration_Clear( crms_items, crms_items.Count) ;
          }

          crms_items.SeparatorRemoveAllOdds() ;

          e.Cancel = crms_items.Count == 0 ;
        }

        /// <summary>
        /// Menu for the history strip as a whole. It offers saving all images, and in Calibrate
        /// mode the treatment-object items.
        /// </summary>
        private void bms_ImageHistory_ContextMenuStrip_Opening( object sender, CancelEventArgs e)
        {
          var crms_items = ( sender as ContextMenuStrip).Items ;

          crms_items.Clear() ;

          AddMenuItem_SaveHistoryImages( crms_items, -1) ;

          if ( OperationMode == OperationModes.Calibrate)
          {
            crms_items.SeparatorAdd() ;
            AddMenuItem_CalibrationTreatmentObject( crms_items, crms_items.Count) ;
          }

          // Clearing calibration is offered only when calibration images exist, so the item never
          // acts on an empty set.
          if ( BitmapManagedCalibration.Length != 0 && OperationMode == OperationModes.Calibrate)
          {
            crms_items.SeparatorAdd() ;
            AddMenuItem_Calibration_Clear( crms_items, crms_items.Count) ;
          }

          crms_items.SeparatorRemoveAllOdds() ;

          e.Cancel = crms_items.Count == 0 ;
        }

        /// <summary>
        /// Adds display-mode items into the contour chart's own menu without clearing it, so the
        /// chart's existing items stay.
        /// </summary>
        private void bc2d_Contour_ContextMenuStrip_Opening( object sender, CancelEventArgs e)
        {
          var crms_items = ( sender as ContextMenuStrip).Items ;

          // Adding 1 to the Options item's index places the new items directly after it.
          int separator_idx = BaseControl.ToolStripItemIdxFromText( ToolStripMenuItemText_Options, crms_items) + 1 ;
          if ( separator_idx < 0)
            separator_idx = crms_items.Count ;

          int items_added = 0 ;

          items_added += AddMenuItem_DisplayMode( crms_items, separator_idx + items_added) ;

          crms_items.SeparatorRemoveAllOdds() ;

          e.Cancel = crms_items.Count == 0 ;
        }

        /// <summary>
        /// Appends display-mode items to the end of the histogram's existing menu without clearing
        /// it.
        /// </summary>
        private void hg_Histogram_ContextMenuStrip_Opening( object sender, CancelEventArgs e)
        {
          var crms_items = ( sender as ContextMenuStrip).Items ;

          AddMenuItem_DisplayMode( crms_items, crms_items.Count) ;

          crms_items.SeparatorRemoveAllOdds() ;

          e.Cancel = crms_items.Count == 0 ;
        }

        /// <summary>
        /// Adjusts the dose-average field's menu only when the mouse is outside its text box part
        /// and a bitmap is loaded.
        /// </summary>
        private void un_DoseAve_ContextMenuStrip_Opening( object sender, CancelEventArgs e)
        {
          var crms_items = ( sender as ContextMenuStrip).Items ;

          Point un_dosecp = un_DoseAve.PointToClient( Control.MousePosition) ;
          if ( ! un_DoseAve.TextBox.ClientRectangle.Contains( un_dosecp) && BitmapManaged.IsNotNullOrEmpty())
          {
          // The existing "Unit" item is renamed to show the current unit, and idx++ moves past it.
          // If it sits at 2, the area-unit item is inserted at 3. If it is not found, -1 becomes 0
          // through Math.Max and the area item goes first.
          int idx = BaseControl.ToolStripItemIdxFromText( "Unit", crms_items) ;
            if ( ! ( idx < 0))
              crms_items[idx++].Text = "Unit '" + un_DoseAve.UnitId.Name + "'" ;

            idx = Math.Max( 0, idx) ;
            crms_items.Insert( idx, UnitWinCtrl.ToolStripMenuItemFromUnit( "Unit '" + UnitId.Area.Name + "'", UnitSystem[UnitId.Area])) ;
          }
        }

        /// <summary>
        /// In Calibrate mode, offers resetting the calibration name. The item is enabled only when
        /// the name differs from the default.
        /// </summary>
        private void bcl_Calibration_ContextMenuStrip_Opening( object sender, CancelEventArgs e)
        {
          var crms_items = ( sender as ContextMenuStrip).Items ;

          crms_items.Clear() ;


          if ( OperationMode_ == OperationModes.Calibrate)
          { crms_items.Add( ToolStripMenuItemNew( "Assign default name",
                                                 ( ss, ee) => tb_Calibration.Text = CalibrationFunctionNameDefault,
                                                 false,
                                                 tb_Calibration.Text != CalibrationFunctionNameDefault)) ;
          }

          if ( crms_items.Count == 0) e.Cancel = true ;
        }

        /// <summary>
        /// Extends the calibration table grid's menu only when it opened on value column 0.
        /// </summary>
        private void ct_CalibrationTable_UnitNumberGridWinCtrl_ContextMenuStrip_Opening( object sender, CancelEventArgs ca, UnitNumberGridWinCtrl.UnitNumberGridEventArgs unga)
        {
          int value_column = 0 ;

          var crms_items = ( sender as ContextMenuStrip).Items ;

          if ( unga.ValueColumnIndex == value_column)
          { int idx = crms_items.SeparatorIndexFromTop( 1) ;      // insert after the first separator from top
            if ( AddMenuItem_Calibration_Unit( crms_items, idx) > 0)
              crms_items[idx].Enabled = ! UnitIdTargetLocked ;
          }
        }

     #region Main

        /// <summary>
        /// Hooks the Data and Help drop-downs of the main menu, both located by their text. The
        /// additions are built inside DropDownOpening handlers, so labels, icons and checked states
        /// reflect the values at the moment the menu opens.
        /// </summary>
        private void this_MainMenuStripChanged( object sender, EventArgs args)
        {
          // Any failure while locating or hooking menus is reported through ExceptionRequest
          // instead of propagating from the event.
          try
          {
          var mi_main = MainMenuStrip ;
          var mis = mi_main.Items ;

          var Owner = ParentForm as FormFromControl ;

          var mi_Data = mis[ToolStripItemIdxFromText( "Data", mis)] as ToolStripMenuItem ;
          mi_Data.DropDownOpening += new EventHandler( ( s, e) =>
          {
            var mis_Data = mi_Data.DropDownItems ;

            var mi_Preferences = mis_Data[ ToolStripItemIdxFromText( "Preferences", mis_Data)] as ToolStripMenuItem ;

            var mis_prefs = mi_Preferences.DropDownItems ;

            mis_prefs.SeparatorAdd() ;

            // IsAtRight is captured when the menu opens, and the click sets the opposite
            // orientation, so the item always moves the image to the other side.
            bool IsAtRight = sc_SplitPanelImage.Orientation == SplitContainerWinCtrl.PanelOrientation.Right ;
            mis_prefs.Add(
                          ToolStripMenuItemNew(
                            IsAtRight ? Resources.Icons.PreDef.FlipWest.ToBitmap( ToolStripMenuItemIconSize)
                                      : Resources.Icons.PreDef.FlipEast.ToBitmap( ToolStripMenuItemIconSize),
                            IsAtRight ? "Move scanned image to the left" : "Move scanned image to the right",
                           ( ss, ee) =>
                           {
                             if ( IsAtRight)
                               sc_SplitPanelImage.Orientation = SplitContainerWinCtrl.PanelOrientation.Left ;
                             else
                               sc_SplitPanelImage.Orientation = SplitContainerWinCtrl.PanelOrientation.Right ;
                           })) ;

            // Swapping charts is offered only while the second panel is visible.
            if ( ! sc_SplitPanelImage.HidePanel2)
              AddMenuItem_SwapCharts( mis_prefs, mis_prefs.Count) ;

            mis_prefs.SeparatorAdd() ;

            // The flag's current value is passed so the item reflects the present setting, and the
            // click inverts the flag.
            mis_prefs.Add(
              ToolStripMenuItemNew( Resources.Icons.PreDef.User1.ToBitmap( ToolStripMenuItemIconSize), "Show patient data", ( sss, eee) => UsePatientId = ! UsePatientId, UsePatientId)) ;

            mis_prefs.Add( ToolStripMenuItemNew( "Show dose statistics minimum and maximum", ( sss, eee) => UsePixelStatMinMax = ! UsePixelStatMinMax, UsePixelStatMinMax)) ;

            // The icon shows the current lock state, and clicking toggles LockCalibration.
            mis_prefs.Add(
               ToolStripMenuItemNew( ( LockCalibration ? Resources.Icons.PreDef.Lock : Resources.Icons.PreDef.LockUnlocked).ToBitmap( ToolStripMenuItemIconSize), "Lock calibration ", ( sss, eee) => LockCalibration = ! LockCalibration)) ;

            mis_prefs.Add(
               ToolStripMenuItemNew( ( LockColorChannel ? Resources.Icons.PreDef.Lock : Resources.Icons.PreDef.LockUnlocked).ToBitmap( ToolStripMenuItemIconSize), "Lock color channel", ( sss, eee) => LockColorChannel = ! LockColorChannel)) ;

            mis_prefs.SeparatorRemoveAllOdds() ;
          } ) ;

          var mi_Help = mis[ToolStripItemIdxFromText( "Help", mis)] as ToolStripMenuItem ;
          // Adds guide and web-page links to the Help drop-down each time it opens.
          mi_Help.DropDownOpening += new EventHandler( (s, e) =>
          {
            try
            {
              var Dorbelia_add = "www.supplier.example" ;
              var Gafchromic_add = "http://films.supplier.example/index.html" ;
              var FilmQAPro_add = "www.guide-pro.example" ;
              var FilmQAXR_add = "www.guide-xr.example/index_1.html" ;

              var mi1 = ToolStripMenuItemNew( Resources.Icons.PreDef.GafChromicFramedXR.ToBitmap( ToolStripMenuItemIconSize), "FilmQA XR User's Guide",
               ( ss, ee) => {
                              // Starts the browser executable named in the call with the address.
                              // A failure to launch is reported through ExceptionRequest and does
                              // not escape the click.
                              try { System.Diagnostics.Process.Start( "IExplore.exe", FilmQAXR_add) ; }
                              catch ( Exception ex)
                              { ExceptionRequest( "TreatmentObjectContainerWinCtrl.MainMenuStripChanged: Exception starting internet explorer to access '" + FilmQAXR_add + "'.", ex) ; }
                            }) ;
              // The tooltip shows the target address.
              mi1.ToolTipText = FilmQAXR_add ;

              var mi2 = ToolStripMenuItemNew( Resources.Icons.PreDef.GafChromicFramed.ToBitmap( ToolStripMenuItemIconSize), "FilmQA Pro User's Guide",
               ( ss, ee) => {
                              try { System.Diagnostics.Process.Start( "IExplore.exe", FilmQAPro_add) ; }
                              catch ( Exception ex)
                              { ExceptionRequest( "TreatmentObjectContainerWinCtrl.MainMenuStripChanged: Exception starting internet explorer to access '" + FilmQAPro_add + "'.", ex) ; }
                            }) ;

              mi2.ToolTipText = FilmQAPro_add ;

              var mi4 = ToolStripMenuItemNew( Resources.Icons.PreDef.DorbeliaA.ToBitmap( ToolStripMenuItemIconSize), "Dorbelia",
               ( ss, ee) => {
                              try { System.Diagnostics.Process.Start( "IExplore.exe", Dorbelia_add) ; }
                              catch ( Exception ex)
                              { ExceptionRequest( "TreatmentObjectContainerWinCtrl.MainMenuStripChanged: Exception starting internet explorer to access '" + Dorbelia_add + "'.", ex) ; }
                            }) ;

              mi4.ToolTipText = Dorbelia_add ;

              var mi3 = ToolStripMenuItemNew( Resources.Icons.PreDef.GafChromic.ToBitmap( ToolStripMenuItemIconSize), "GafChromic",
               ( ss, ee) => {
                              try { System.Diagnostics.Process.Start( "IExplore.exe", Gafchromic_add) ; }
                              catch ( Exception ex)
                              { ExceptionRequest( "TreatmentObjectContainerWinCtrl.MainMenuStripChanged: Exception starting internet explorer to access '" + Gafchromic_add + "'.", ex) ; }
                            }) ;

              mi3.ToolTipText = Gafchromic_add ;

              // Groups two web-page items, a separator and a guide item into one submenu.
              var mi5 = ToolStripMenuItemNew( Resources.Icons.PreDef.GlobeConnected.ToBitmap( ToolStripMenuItemIconSize), "Web pages") ;
              mi5.DropDownItems.Add( mi4) ;
              mi5.DropDownItems.Add( mi3) ;
              mi5.DropDownItems.SeparatorAdd() ;
              mi5.DropDownItems.Add( mi2) ;


              var mh_items = mi_Help.DropDownItems ;

              // Locates the license item by its text and gives it an explanatory tooltip.
              int idx = ToolStripItemIdxFromText( "Generate license data", mh_items) ;
              mh_items[ idx].ToolTipText = "Generates data to apply for a license to run FilmQA software locally.\nThis might take a minute." ;

              // The submenu and a separator go two positions below the license item. With the
              // license item at 4, they land at 6 and 7.
              idx += 2 ;
              mh_items.Insert( idx++, mi5) ;
              mh_items.Insert( idx++, new ToolStripSeparator()) ;

              // The top item and its separator are inserted only after the license-relative
              // inserts. Doing them first would shift the position computed from idx.
              idx = 0 ;
              mh_items.Insert( idx++, mi1) ;
              mh_items.SeparatorAdd( idx++) ;

            }
            catch ( Exception ex)
            { ExceptionRequest( "TreatmentObjectContainerWinCtrl.TreatmentObjectContainerWinCtrl_MainMenuStripChanged.mi_Help.DropDownOpening: Exception adding items to tool strip item.", ex) ; }
          } ) ;
        }
        catch ( Exception ex)
        {
          ExceptionRequest( "SingleExposureQuickScanWinCtrl.this_MainMenuStripChanged: Exception changing main menu strip.", ex) ;
        }

        }

     #endregion

        /// <summary>
        /// Clears the current bitmap before a scan begins, then vetoes the transfer when the
        /// scanner's pixel format is not in PixelFormat_Acceptable.
        /// </summary>
        private void Twain_AcquireStarting( object sender, CancelTransferEventArgs e)
        {
          BitmapManaged = null ;

          if ( ! PixelFormat_Acceptable.Contains( e.ImageInfo.PixelFormat))
          {
            // Builds the list of allowed formats by display name, joined with ", ", for the error
            // message.
            var paf_strings = PixelFormat_Acceptable.ToArray().Convert( pfx => pfx.DisplayName()).Concat( ", ") ;
            string ex_message = "Insufficient scanner pixel format '" + e.ImageInfo.PixelFormat.DisplayName() + "', Twain acquisition cancelled. Allowed formats: " + paf_strings ;
            ExceptionRequest( ex_message) ;
            e.Cancel = true ;
          }
        }

        /// <summary>
        /// After the scanner finishes, reports status and closes the source.
        /// </summary>
        private void Twain_AcquireFinished( object sender, EventArgs e)
        {
          try
          {
            ProgressStatusRequest( "Twain acquisition finished.") ;
            Twain.CloseSource() ;
          }
          finally
          {
            // The finally block restores the button caption and re-enables the control even if
            // closing the source throws.
            bt_Scan.Text = txt_Scan ;              // since no other means (for some reason) the bt_Scan is not refreshed at this point.
            Enabled = true ;
          }
        }

        /// <summary>
        /// Routes each scanned image by mode. Calibrate mode adds it to the calibration set. Any
        /// other mode gives it a new application name, makes it current and appends it to the
        /// history.
        /// </summary>
        private void Twain_AcquiredImage( object sender, ImageTransferEventArgs e)
        {
          try
          {
           switch ( OperationMode)
           {
            case OperationModes.Calibrate:
              BitmapManagedCalibration_Add( e.BitmapManaged) ;
            break ;

            default:
              e.BitmapManaged.Name = ApplicationImageName_New() ;
              BitmapManaged = e.BitmapManaged ;
              BitmapManagedHistory_Add( BitmapManaged) ;                         // to add to the history
            break ;
           }
          }
          catch ( Exception ex)
          { Twain.CloseSource() ;
            ExceptionRequest( "SingleExposureQuickScanWinCtrl.Twain_AcquiredImage: Exception assigning acquired image.", ex) ;
          }
          finally
          {
            Enabled = true ;
          }
        }

       /// <summary>
       /// Mirrors Twain_AcquireFinished for a cancelled scan. It reports, closes the source, then
       /// restores the caption and re-enables in finally.
       /// </summary>
       private void Twain_AcquireCancelled( object sender, EventArgs e)
        {
          try
          {
            ProgressStatusRequest( "Twain aquisition cancelled.") ;
            Twain.CloseSource() ;
          }
          finally
          {
            bt_Scan.Text = txt_Scan ;              // since no other means (for some reason) the bt_Scan is not refreshed at this point.
            Enabled = true ;
          }
        }

     #region UI

        /// <summary>
        /// Frame dragging is allowed only while the pointer is over the image client area.
        /// MouseMove sets it again, so dragging is re-allowed whenever the pointer moves there, not
        /// only on enter.
        /// </summary>
        private void iwa_Image_ClientControl_MouseMove( object sender, MouseEventArgs e)
        {
          BitmapRegionSelector.FrameDraggingAllowed = true ;
        }

        private void iwa_Image_ClientControl_MouseLeave( object sender, EventArgs e)
        {
          BitmapRegionSelector.FrameDraggingAllowed = false ;
        }

        private void iwa_Image_ClientControl_MouseEnter( object sender, EventArgs e)
        {
          BitmapRegionSelector.FrameDraggingAllowed = true ;
        }

        /// <summary>
        /// Keeps the selector frame scaled with the image and refreshes the title, which reflects
        /// the display state.
        /// </summary>
        private void iwa_Image_StretchFactorChanged( object sender, EventArgs e)
        {
          BitmapRegionSelector.StretchFactor = iwa_Image.StretchFactor ;
          UpdateImageTitle() ;
        }

        private void iwa_Image_ColorChannelsChanged( object sender, EventArgs e)
        {
          UpdateImageTitle() ;
          // History thumbnails follow the same color channels as the main image.
          bms_ImageHistory.ColorChannels = iwa_Image.ColorChannels ;
        }

        private void iwa_Image_ColorRangeChanged( object sender, EventArgs e)
        {
          UpdateImageTitle() ;
        }

        private void iwa_Image_UseImageCoordinatesChanged( object sender, EventArgs e)
        {
          UpdateButtons() ;
        }

        /// <summary>
        /// Starts a scan requesting 48-bit RGB at the configured resolution and light path.
        /// </summary>
        private void bt_Scan_Click( object sender, EventArgs e)
        {
          var twain = Twain ;

          try
          {
            twain.ImageInfoTarget = new ImageInfo()
             { PixelFormat = PixelFormat.Format48bppRgb,
               Resolution = TwainResolution_dpi,
               LightPathMode = TwainLightPath

             } ;

            // When the source opens, the control is disabled and the caption switched until a
            // TWAIN handler restores them. When it does not open, the source-selection dialog is
            // shown instead.
            if ( twain.OpenSource())
            { Enabled = false ;
              bt_Scan.Text = txt_Scanning ;
              twain.Acquire() ;
            }
            else
              twain.SelectSourceDialog() ;
          }
          catch ( Exception ex)
          { ExceptionRequest( "SingleExposureQuickScanWinCtrl.bt_Scan_Click: Exception initiating twain acquisition.", ex) ;
            bt_Scan.Text = txt_Scan ;
            Enabled = true ;
          }
        }

        /// <summary>
        /// Left-click buttons show their context menu at the mouse position shifted by
        /// ContextMenuStripOffset, which raises the Opening handlers above that fill it.
        /// </summary>
        private void bt_Calibration_Click( object sender, EventArgs e)
        {
          bt_Calibration.ContextMenuStrip.Show( Control.MousePosition.Add( ContextMenuStripOffset)) ;
        }

        private void bt_PatientId_Click(object sender, EventArgs e)
        {
          bt_PatientId.ContextMenuStrip.Show(Control.MousePosition.Add( ContextMenuStripOffset)) ;
        }

        private void bt_CalibrationTableSort_Click( object sender, EventArgs e)
        {
          bt_CalibrationTableSort.ContextMenuStrip.Show( Control.MousePosition.Add( ContextMenuStripOffset)) ;
        }

        private void bt_CalibrationEquationType_Click( object sender, EventArgs e)
        {
          bt_CalibrationEquationType.ContextMenuStrip.Show( Control.MousePosition.Add( ContextMenuStripOffset)) ;
        }


        private void bt_ScanConfiguration_Click( object sender, EventArgs e)
        {
          bt_ScanConfiguration.ContextMenuStrip.Show( Control.MousePosition.Add( ContextMenuStripOffset)) ;
        }

        private void bt_DoseColorChannel_Click( object sender, EventArgs e)
        {
          // The color-channel menu is suppressed while the channel is locked.
          if ( ! LockColorChannel)
            bt_DoseColorChannel.ContextMenuStrip.Show( Control.MousePosition.Add( ContextMenuStripOffset)) ;
        }

        private void bt_ImageColorRangeSpreading_StateChanged( object sender, EventArgs e)
        {
          // Passes the button's state on to ColorRangeSpreading.
          ColorRangeSpreading = bt_ImageColorRangeSpreading.State ;
        }


     #endregion


  }}
