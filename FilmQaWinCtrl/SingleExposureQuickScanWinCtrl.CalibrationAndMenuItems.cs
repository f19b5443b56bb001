/*
 * Holds the calibration side of a film quick-scan control and the menus that drive it. Each
 * calibration image in BitmapManagedCalibration has one slot in each channel array of
 * CalibrationPoints, indexed by the image's position. Calibration functions and full calibration
 * objects are loaded from and saved to files with RecurSerializable. After a change, the chart,
 * the table and the image history are handed the new state, and redraws are requested by
 * invalidating es_UpdateMeasuredData and es_UpdateImage. The AddMenuItem_ methods clamp the insert
 * position to the collection bounds and return how many items the collection grew by, so callers
 * can chain them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;
using Resources;

namespace FilmQaWinCtrl
{
    public partial class SingleExposureQuickScanWinCtrl : BaseControl, IRecurSerializable, IBitmapManagedRef
    {
        #region public and internal methods

        /// <summary>
        /// Stores the mean red, green and blue values of the first frame selector on calibration
        /// image idx into slot idx of the three CalibrationPoints arrays. A negative index is
        /// ignored. A bad index or a missing frame ends in the catch below and is reported, not
        /// thrown.
        /// </summary>
        void UpdateCalibrationData(int idx_BitmapManagedCalibration)
        {
            if (idx_BitmapManagedCalibration<0) return;
            try
            {
                BitmapManaged bmgd = BitmapManagedCalibration[idx_BitmapManagedCalibration];
                BitmapRegionSelector brs = bmgd.Frames[0];
                // Normalizes the frame rectangle and clips it to the image bounds after Shrink(2).
                // If nothing is left, the existing calibration values for this index stay as they
                // were.
                Rectangle rect = brs.Frame.ToRectangle().Normalize().Restrict(bmgd.Size.ToRectangle().Shrink(2));
                if (!rect.IsEmpty)
                {
                    Func<PointF, bool> InRegion = brs.InSelector;
                    PointF StretchFactor = brs.StretchFactor;
                    // Pixel coordinates are passed through Map with the selector's StretchFactor
                    // before the shape test, so a non-rectangular selector is tested in its own
                    // scaled space.
                    Func<int, int, bool> inSelection = (x, y) => InRegion(new PointF(x, y).Map(PointF.Empty, StretchFactor));
                    // A rectangular shape needs no per-pixel test, so statistics cover the whole
                    // clipped rectangle. Other shapes count only the pixels that inSelection
                    // accepts inside it.
                    var channelsStat = brs.Shape.IsRectangular() ? bmgd.Bitmap64.Statistics(rect) : bmgd.Bitmap64.Statistics(rect, inSelection);
                    // The three channel arrays must already hold a slot for this index; an index
                    // past their end throws and is reported below.
                    CalibrationPoints[CalibrationPointIndices.Red][idx_BitmapManagedCalibration] = channelsStat[ColorChannel.Red].Ave;
                    CalibrationPoints[CalibrationPointIndices.Green][idx_BitmapManagedCalibration] = channelsStat[ColorChannel.Green].Ave;
                    CalibrationPoints[CalibrationPointIndices.Blue][idx_BitmapManagedCalibration] = channelsStat[ColorChannel.Blue].Ave;
                }
            }
            catch (Exception ex)
            {
                ExceptionRequest("SingleExposureQuickScanWinCtrl.UpdateCalibrationData: Exception updating calibration data, idx = " + idx_BitmapManagedCalibration.ToString() + ".", ex);
            }
        }

        /// <summary>
        /// Marks calibration point idx as missing by writing NaN into all three channels, then
        /// invalidates the measured data so the change is picked up. A negative index is ignored.
        /// </summary>
        void VoidCalibrationData(int idx_BitmapManagedCalibration)
        {
            if (idx_BitmapManagedCalibration<0) return;
            try
            {
                CalibrationPoints[CalibrationPointIndices.Red][idx_BitmapManagedCalibration] = Double.NaN;
                CalibrationPoints[CalibrationPointIndices.Green][idx_BitmapManagedCalibration] = Double.NaN;
                CalibrationPoints[CalibrationPointIndices.Blue][idx_BitmapManagedCalibration] = Double.NaN;
                es_UpdateMeasuredData.Invalidate();
            }
            catch (Exception ex)
            {
                ExceptionRequest("SingleExposureQuickScanWinCtrl.VoidCalibrationData: Exception voiding calibration data, idx = " + idx_BitmapManagedCalibration.ToString() + ".", ex);
            }
        }

        /// <summary>
        /// Replaces the points and the images with new empty containers, drops the calibration
        /// function, and passes the new objects to the chart and the table. The image history is
        /// reset only in Calibrate mode, and its array is only replaced once the control is Loaded.
        /// </summary>
        void ClearCalibrationData()
        {
            try
            {
                CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
                BitmapManagedCalibration = new BitmapManaged[0];
                CalibrationFunction = null;
                cf_CalibrationChart.CalibrationPoints = CalibrationPoints;
                cf_CalibrationChart.CalibrationFunction = CalibrationFunction;
                ct_CalibrationTable.CalibrationPointsAssign(CalibrationPoints);
                if (OperationMode==OperationModes.Calibrate)
                {
                    if (Loaded)
                        bms_ImageHistory.BitmapManagedArray = BitmapManagedCalibration;
                    bms_ImageHistory.BitmapManagedSelectedIndex = 0;
                    BitmapManaged = null;
                }
            }
            catch (Exception ex)
            {
                ExceptionRequest("SingleExposureQuickScanWinCtrl.ClearCalibrationData: Exception resetting calibration data.", ex);
            }
        }

        /// <summary>
        /// Update() repaints the control before the modal dialog opens. The dialog's
        /// InitialDirectory is moved to the chosen folder even when loading fails, so the next
        /// dialog opens there.
        /// </summary>
        void OpenCalibrationFile()
        {
            Update();
            OpenFileDialog ofd = FileDialogsFilmQa.CalibrationFunctionFileSelectionDialog;
            if (ofd.ShowDialog()== DialogResult.OK)
            {
                OpenCalibrationFile(ofd.FileName);
                ofd.InitialDirectory = Path.GetDirectoryName(ofd.FileName);
            }
        }

        /// <summary>
        /// Loads a calibration function and checks, in this order, its type, IsValid, its scanner
        /// header and the unit lock. CalibrationFunction is replaced only if every check passes; on
        /// any early return the previous function stays in place.
        /// </summary>
        void OpenCalibrationFile(string CalibrationFunctionFileName)
        {
            try
            {
                object o = RecurSerializable.DeserializeFromFile(CalibrationFunctionFileName);
                CalibrationFunction cf = o as CalibrationFunction;
                // The file name is recorded before any check, so it is kept even when the file is
                // rejected below.
                CalibrationFunctionFileNameLastKnown = CalibrationFunctionFileName;
                if (cf==null)
                {
                    ExceptionRequest("Unable to load calibration from " + CalibrationFunctionFileName + (o!=null ? " (deserialized type '" + o.GetType().FullName + "')" : string.Empty) + ".");
                    return;
                }
                if (!cf.IsValid)
                {
                    ProgressStatusRequest("Loaded calibration data are not valid, calibration discarded. Source: " + CalibrationFunctionFileName + ".");
                    return;
                }
                if (cf.ScannerHeader==null || !cf.ScannerHeader.IsValid)
                {
                    ProgressStatusRequest("Scanner information of the loaded calibration are not valid, calibration discarded. Source: " + CalibrationFunctionFileName + ".");
                    return;
                }
                // When the target unit is locked, a function for any other unit (compared by Guid)
                // is refused.
                if (UnitIdTargetLocked && UnitIdTarget.Guid!=cf.UnitId.Guid)
                {
                    ExceptionRequest("Calibration quantity '" + UnitIdTarget.Name + "' (" + UnitIdTarget.SI.ShortName + ") is locked, loaded data describe a '" + cf.UnitId.Name + "' (" + cf.UnitId.SI.ShortName + ") calibration.");
                    return;
                }
                CalibrationFunction = cf;
                ProgressStatusRequest("Calibration function '" + cf.Name + "' loaded from " + CalibrationFunctionFileName + ".");
            }
            catch (Exception ex)
            {
                ExceptionRequest("CalibrationFunctionWinCtrl.UpdateData: Exception opening calibration file.", ex);
            }
        }

        /// <summary>
        /// Event-handler signature so the menu item can call the parameterless overload.
        /// </summary>
        void OpenCalibrationFile(Object s, EventArgs e)
        {
            OpenCalibrationFile();
        }

        /// <summary>
        /// Saving needs a valid function with a valid scanner header; otherwise a status message is
        /// shown and no dialog appears. The suggested file name is derived from the function.
        /// </summary>
        void SaveCalibrationFile()
        {
            Update();
            if (CalibrationFunction==null || !CalibrationFunction.IsValid)
            {
                ProgressStatusRequest("Calibration function is not valid, saving file discarded.");
                return;
            }
            if (CalibrationFunction.ScannerHeader==null || !CalibrationFunction.ScannerHeader.IsValid)
            {
                ProgressStatusRequest("Scanner information is not available for the calibration function, saving file discarded.");
                return;
            }
            SaveFileDialog sfd = FileDialogsFilmQa.CalibrationFunctionFileSaveDialog;
            sfd.FileName = FileDialogsFilmQa.CalibrationFunctionFileNameDefault(CalibrationFunction);
            if (sfd.ShowDialog()== DialogResult.OK)
            {
                try
                {
                    // In Calibrate mode the name currently entered by the user is written into the
                    // backing field first, so the saved file carries it.
                    if (OperationMode_==OperationModes.Calibrate)
                        CalibrationFunction_.Name = CalibrationFunction_Name_Get();
                    String fn = sfd.FileName;
                    // The comparison ignores case. Any other extension is replaced, so a chosen
                    // "run1.dat" becomes "run1" plus the calibration function extension, in the
                    // same folder.
                    if (Path.GetExtension(fn).ToLower()!=FileDialogsFilmQa.PathManagerCalibrationFunction.Ext.ToLower())
                        fn = Path.Combine(Path.GetDirectoryName(fn) ?? string.Empty, Path.GetFileNameWithoutExtension(fn) + FileDialogsFilmQa.PathManagerCalibrationFunction.Ext);
                    fn = Path.GetFullPath(fn);
                    RecurSerializable.SerializeToFile(fn, CalibrationFunction_);
                    CalibrationFunctionFileNameLastKnown = fn;
                    sfd.InitialDirectory = Path.GetDirectoryName(fn);
                    ProgressStatusRequest("Calibration function '" + CalibrationFunction.Name + "' saved to " + fn + ".");
                    // When calibration images exist, a full calibration object (images, points and
                    // function) is also written beside the function file. It uses the same base
                    // name and the treatment object extension.
                    if (!BitmapManagedCalibration.IsNullOrEmpty())
                    {
                        TreatmentObject_FilmCalibrationFromMultipleBitmap Obj = new TreatmentObject_FilmCalibrationFromMultipleBitmap(BitmapManagedCalibration, CalibrationPoints, null, CalibrationFunction);
                        String fnObj = Path.Combine(Path.GetDirectoryName(fn) ?? string.Empty, Path.GetFileNameWithoutExtension(fn) + FileDialogsFilmQa.PathManagerTreatmentObject.Ext);
                        RecurSerializable.SerializeToFile(fnObj, Obj);
                        ProgressStatusRequest("Calibration function '" + CalibrationFunction.Name + "' saved to " + fnObj + ".");
                    }
                }
                catch (Exception ex)
                {
                    ExceptionRequest("SingleExposureQuickScanWinCtrl.SaveCalibrationFile: Exception saving calibration file.", ex);
                }
            }
        }

        void SaveCalibrationFile(Object s, EventArgs e)
        {
            SaveCalibrationFile();
        }

        /// <summary>
        /// Loads a full calibration object. It is rejected unless it has a function with a unit,
        /// that unit is in UnitIdTarget_Allowed, and, under a unit lock, it matches the locked unit
        /// by Guid. Only after these checks is any state replaced.
        /// </summary>
        void OpenCalibrationTreatmentObjectFile()
        {
            Update();
            OpenFileDialog ofd = FileDialogsFilmQa.TreatmentObjectFileSelectionDialog;
            if (ofd.ShowDialog()==DialogResult.OK)
            {
                try
                {
                    TreatmentObject_FilmCalibrationFromMultipleBitmap TObj = RecurSerializable.DeserializeFromFile(ofd.FileName) as TreatmentObject_FilmCalibrationFromMultipleBitmap;
                    ofd.InitialDirectory = Path.GetDirectoryName(ofd.FileName);
                    if (TObj==null || TObj.CalibrationFunction==null || TObj.CalibrationFunction.UnitId==null)
                    {
                        ExceptionRequest("Data loaded from '" + ofd.FileName + "' do not describe a valid calibration.");
                        return;
                    }
                    if (UnitIdTarget_Allowed.IndexOfFirst(uix=>uix.Guid==TObj.CalibrationFunction.UnitId.Guid)<0)
                    {
                        ExceptionRequest("Data loaded from '" + ofd.FileName + "' describe a '" + TObj.CalibrationFunction.UnitId.Name + "' (" + TObj.CalibrationFunction.UnitId.SI.ShortName + ") calibration which is not valid for this context.");
                        return;
                    }
                    if (UnitIdTargetLocked && UnitIdTarget.Guid!=TObj.CalibrationFunction.UnitId.Guid)
                    {
                        ExceptionRequest("Calibration quantity '" + UnitIdTarget.Name + "' (" + UnitIdTarget.SI.ShortName + ") is locked, loaded data describe a '" + TObj.CalibrationFunction.UnitId.Name + "' (" + TObj.CalibrationFunction.UnitId.SI.ShortName + ") calibration.");
                        return;
                    }
                    // The target unit is set before the images and points, so anything reacting to
                    // the unit change still sees the old data.
                    UnitIdTarget = TObj.CalibrationFunction.UnitId;
                    BitmapManagedCalibration = TObj.Film.Clone() as BitmapManaged[];
                    CalibrationPoints = TObj.CalibrationPoints;
                    ct_CalibrationTable.CalibrationPointsAssign(CalibrationPoints);
                    cf_CalibrationChart.CalibrationPoints = CalibrationPoints;
                    // The calibration name field is overwritten only when the loaded name is not
                    // blank.
                    if (TObj.CalibrationFunction!=null && !TObj.CalibrationFunction.Name.IsNullOrTrimmedEmpty())
                        tb_Calibration.Text = TObj.CalibrationFunction.Name;
                    TObj.Dispose();
                    bms_ImageHistory.BitmapManagedArray = BitmapManagedCalibration;
                    bms_ImageHistory.BitmapManagedSelectedIndex = 0;
                    // The first image becomes the current one. The table row is then selected by
                    // that image's position, 0 here, or -1 when it is not found.
                    BitmapManaged = bms_ImageHistory.BitmapManagedSelected();
                    // CalibrationPoints is rebuilt as a new container from the loaded index and
                    // object arrays, and the table is given this new instance.
                    CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>(CalibrationPoints.ToIndexArray(), CalibrationPoints.ToObjectArray());
                    ct_CalibrationTable.CalibrationPointSelectRow(BitmapManagedCalibration.IndexOf(BitmapManaged));
                    ct_CalibrationTable.CalibrationPointsAssign(CalibrationPoints);
                    ProgressStatusRequest("'" + UnitIdTarget.Name + "' (" + UnitIdTarget.SI.ShortName + ") calibration object '" + TObj.Name + "' loaded from " + ofd.FileName + ".");
                    es_UpdateMeasuredData.Invalidate();
                    es_UpdateImage.Invalidate();
                }
                catch (Exception ex)
                {
                    ExceptionRequest("SingleExposureQuickScanWinCtrl.OpenCalibrationTreatmentObjectFile: Exception opening treatment object file.", ex);
                }
            }
        }

        void OpenCalibrationTreatmentObjectFile(Object s, EventArgs e)
        {
            OpenCalibrationTreatmentObjectFile();
        }

        /// <summary>
        /// Needs a valid calibration function and at least two calibration images. The object is
        /// built before the dialog opens because the suggested file name is derived from it.
        /// </summary>
        void SaveCalibrationTreatmentObjectFile()
        {
            Update();
            if (CalibrationFunction==null || !CalibrationFunction.IsValid || BitmapManagedCalibration.Length<2)
            {
                ProgressStatusRequest("Calibration data are incomplete and not sufficient to save calibration object to file.");
                return;
            }
            try
            {
                if (OperationMode_==OperationModes.Calibrate)
                    CalibrationFunction_.Name = CalibrationFunction_Name_Get();
                TreatmentObject_FilmCalibrationFromMultipleBitmap Obj = new TreatmentObject_FilmCalibrationFromMultipleBitmap(BitmapManagedCalibration, CalibrationPoints, null, CalibrationFunction);
                SaveFileDialog sfd = FileDialogsFilmQa.TreatmentObjectFileSaveDialog;
                sfd.FileName = FileDialogsFilmQa.TreatmentObjectFileNameDefault(Obj);
                if (sfd.ShowDialog()==DialogResult.OK)
                {
                    // The inner catch reports failures while writing the file; the outer one
                    // reports failures while building the object or showing the dialog.
                    try
                    {
                        RecurSerializable.SerializeToFile(sfd.FileName, Obj);
                        sfd.InitialDirectory = Path.GetDirectoryName(sfd.FileName);
                        ProgressStatusRequest("'" + Name + "' object saved as calibration with all data.");
                    }
                    catch (Exception ex)
                    {
                        ExceptionRequest("SingleExposureQuickScanWinCtrl.SaveCalibrationTreatmentObjectFile: Exception savinge calibration with all data.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionRequest("SingleExposureQuickScanWinCtrl.SaveCalibrationTreatmentObjectFile: Exception saving object '" + Name + "'.", ex);
            }
        }

        void SaveCalibrationTreatmentObjectFile(Object s, EventArgs e)
        {
            SaveCalibrationTreatmentObjectFile();
        }

        /// <summary>
        /// Inserts the seven colour-channel choices at pos in the fixed order below, with the
        /// current choice checked. The Gray and Invert toggles are appended at the end of the
        /// collection, not at pos, and each refreshes the channel button after flipping its flag.
        /// The return value is the change in the item count.
        /// </summary>
        public int AddMenuItem_ImageColorChannel(ToolStripItemCollection tsic, int pos)
        {
            var p0 = tsic.Count;
            pos = Math.Max(0, Math.Min(p0, pos));
            ColorsRGB[] order = { ColorsRGB.Yellow, ColorsRGB.Red, ColorsRGB.Green, ColorsRGB.Blue, ColorsRGB.Cyan, ColorsRGB.Magenta, ColorsRGB.Violet };
            order.Convert(crgbx => ToolStripMenuItemNew(crgbx.ToIcon().ToBitmap(ToolStripMenuItemIconSize), crgbx.DisplayName(), (sss, eee) => iwa_Image.ColorChannels = crgbx, crgbx==iwa_Image.ColorChannels)).Iterate(tsmix => tsic.Insert(pos++, tsmix));
            tsic.SeparatorAdd();
            tsic.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.OKGraySmall.If(iwa_Image.Gray).ToBitmap(ToolStripMenuItemIconSize), "Gray", (sss, eee) => { iwa_Image.Gray = !iwa_Image.Gray; bt_ImageColorChannel_Update(); }));
            tsic.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.OKGraySmall.If(iwa_Image.Invert).ToBitmap(ToolStripMenuItemIconSize), "Invert", (sss, eee) => { iwa_Image.Invert = !iwa_Image.Invert; bt_ImageColorChannel_Update(); }));
            return tsic.Count - p0;
        }

        /// <summary>
        /// The menu depends on the mode. Measure appends history controls, and Calibrate appends
        /// the calibration-object and restart items. Items are added at the end, so pos is only
        /// clamped.
        /// </summary>
        public int AddMenuItem_ImageHistoryConfiguration(ToolStripItemCollection tsic, int pos)
        {
            var p0 = tsic.Count;
            pos = Math.Max(0, Math.Min(p0, pos));
            switch (OperationMode)
            {
                case OperationModes.Measure:
                    // Clear is enabled only if the history holds more than the current image. With
                    // a current image and a history of 1, avail is false; with 2, it is true.
                    bool avail = BitmapManagedHistory.Length>0;
                    if (BitmapManaged!=null) avail = BitmapManagedHistory.Length>1;
                    tsic.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize), "Clear image history", (sss, eee) => BitmapManagedHistory_Clear(), false, avail));
                    tsic.SeparatorAdd();
                    // The chosen item's text is parsed back to an int. This works because the
                    // items are built from BitmapManagedHistory_LengthMax_PreDef values with
                    // ToString.
                    tsic.Add(ToolStripMenuItemNew_NameSelector("Image history maximum length", BitmapManagedHistory_LengthMax_PreDef.Convert(ix => ix.ToString()), BitmapManagedHistory_LengthMax.ToString(), (ss, ee) => BitmapManagedHistory_LengthMax = Int32.Parse((ss as ToolStripMenuItem).Text)));
                    break;
                case OperationModes.Calibrate:
                    AddMenuItem_CalibrationTreatmentObject(tsic, tsic.Count);
                    tsic.SeparatorAdd();
                    AddMenuItem_Calibration_Clear(tsic, tsic.Count);
                    break;

                default:
                    break;
            }
            return tsic.Count - p0;
        }

        /// <summary>
        /// Builds the main calibration menu at pos. In Calibrate mode it first adds stop, restart
        /// and unit items. The open and save items are disabled by LockCalibration, and save also
        /// needs a function. Outside Calibrate mode a start or continue item follows.
        /// </summary>
        public int AddMenuItem_Calibration(ToolStripItemCollection tsic, int pos)
        {
            var p0 = tsic.Count;
            pos = Math.Max(0, Math.Min(p0, pos));
            if (OperationMode==OperationModes.Calibrate)
            {
                tsic.Insert(pos++, ToolStripMenuItemNew(Resources.Icons.PreDef.FilmCalibration.ToBitmap(ToolStripMenuItemIconSize), "Stop calibrating",
                    (ss, ee) =>
                    {
                        // The entered name is stored in the function before leaving Calibrate
                        // mode.
                        if (CalibrationFunction!=null)
                            CalibrationFunction.Name = CalibrationFunction_Name_Get();
                        OperationMode=OperationModes.Measure;
                    }));
                tsic.SeparatorAdd(pos++);
                // pos++ is enough here because AddMenuItem_Calibration_Clear and
                // AddMenuItem_Calibration_Unit each insert exactly one item.
                AddMenuItem_Calibration_Clear(tsic, pos++);
                tsic.SeparatorAdd(pos++);
                AddMenuItem_Calibration_Unit(tsic, pos++);
                tsic.SeparatorAdd(pos++);
            }
            tsic.Insert(pos++, ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpen.ToBitmap(ToolStripMenuItemIconSize), "Open calibration", OpenCalibrationFile, false, !LockCalibration));
            tsic.Insert(pos++, ToolStripMenuItemNew(Resources.Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize), "Save calibration", SaveCalibrationFile, false, !LockCalibration && CalibrationFunction!=null));
            tsic.SeparatorAdd(pos++);
            // This helper may insert nothing (outside Calibrate mode), so pos is advanced by its
            // return value.
            pos += AddMenuItem_CalibrationTreatmentObject(tsic, pos);
            if (!(OperationMode==OperationModes.Calibrate))
            {
                tsic.SeparatorAdd(pos++);
                // The label reads "Start calibrating" when there are no calibration images, and
                // "Continue calibrating" otherwise.
                tsic.Insert(pos++, ToolStripMenuItemNew(Resources.Icons.PreDef.New1.ToBitmap(ToolStripMenuItemIconSize), "Start".If(BitmapManagedCalibration.Length==0) + "Continue".If(BitmapManagedCalibration.Length!=0) + " calibrating", (ss, ee) => OperationMode= OperationModes.Calibrate, false, !LockCalibration));
            }
            // Runs last so it applies to the final arrangement of items.
            tsic.SeparatorRemoveAllOdds();
            return tsic.Count - p0;
        }

        /// <summary>
        /// Inserts one item per entry in the patient ID history, with the current ID checked.
        /// Choosing an item writes that ID into tb_PatientId.
        /// </summary>
        public int AddMenuItem_PatientId(ToolStripItemCollection tsic, int pos)
        {
            var p0 = tsic.Count;
            pos = Math.Max(0, Math.Min(p0, pos));
            ToolStripItem[] tsis = PatientIdHistory.Objects.Convert(sx => ToolStripMenuItemNew(sx, (ss, ee) => tb_PatientId.Text=sx, tb_PatientId.Text==sx));
            tsic.InsertRange(pos++, tsis);
            tsic.SeparatorRemoveAllOdds();
            return tsic.Count - p0;
        }

        /// <summary>
        /// Inserts the "open calibration with all data" item only in Calibrate mode, so it returns
        /// 0 in other modes.
        /// </summary>
        public int AddMenuItem_CalibrationTreatmentObject(ToolStripItemCollection tsic, int pos)
        {
            var p0 = tsic.Count;
            pos = Math.Max(0, Math.Min(p0, pos));
            if (OperationMode==OperationModes.Calibrate)
            {
                tsic.Insert(pos++, ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpen.ToBitmap(ToolStripMenuItemIconSize), "Open calibration with all data", OpenCalibrationTreatmentObjectFile));
            }
            return tsic.Count - p0;
        }

        /// <summary>
        /// The restart item is enabled only when calibration images exist, and it clears all
        /// calibration data.
        /// </summary>
        public int AddMenuItem_Calibration_Clear(ToolStripItemCollection tsic, int pos)
        {
            var p0 = tsic.Count;
            pos = Math.Max(0, Math.Min(p0, pos));
            tsic.Insert(pos++, ToolStripMenuItemNew(Resources.Icons.PreDef.New1.ToBitmap(ToolStripMenuItemIconSize), "Restart calibration (new)", (ss, ee) => ClearCalibrationData(), false, BitmapManagedCalibration.Length!=0));
            return tsic.Count - p0;
        }

        /// <summary>
        /// A submenu for choosing the target unit among UnitIdTarget_Allowed, plus a lock toggle.
        /// While locked, the icon is desaturated and a lock overlay is added.
        /// </summary>
        public int AddMenuItem_Calibration_Unit(ToolStripItemCollection tsic, int pos)
        {
            var p0 = tsic.Count;
            pos = Math.Max(0, Math.Min(p0, pos));
            Func<IUnitId, String> desc = uix => uix.Name + " (" + uix.SI.ShortName + ")";
            var tsdd = ToolStripMenuItemNew_NameSelector(UnitIdTarget.DisplayIcon().ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(UnitIdTargetLocked ? 0F : 1F).Overlay(Resources.Icons.PreDef.OverlayLockGray.If(UnitIdTargetLocked).ToBitmap(ToolStripMenuItemIconSize)),
                                             "Target unit",
                                             UnitIdTarget_Allowed.Convert(desc),
                                             desc(UnitIdTarget),
                                             (ss, ee) => UnitIdTarget=UnitIdTarget_Allowed.First(uix => (ss as ToolStripMenuItem).Text.StartsWith(uix.Name)) );
            tsdd.DropDownItems.SeparatorAdd();
            tsdd.DropDownItems.Add(ToolStripMenuItemNew("Lock unit", (ss, ee) => UnitIdTargetLocked = !UnitIdTargetLocked, UnitIdTargetLocked));
            tsic.Insert(pos++, tsdd);
            return tsic.Count - p0;
        }

        /// <summary>
        /// Inserts one item per entry in CalibrationEquationTypes at pos, with the current type
        /// checked. Choosing one sets CalibrationEquationType.
        /// </summary>
        public int AddMenuItem_CalibrationEquationType(ToolStripItemCollection tsic, int pos)
        {
            var p0 = tsic.Count;
            pos = Math.Max(0, Math.Min(p0, pos));
            ToolStripItem[] tsis = CalibrationEquationTypes.Convert(tx => ToolStripMenuItemNew(tx.DisplayIcon().ToBitmap(ToolStripMenuItemIconSize), tx.DisplayName(), (ss, ee) => CalibrationEquationType = tx, tx==CalibrationEquationType));
            tsic.InsertRange(pos++, tsis);
            return tsic.Count - p0;
        }

        #endregion

    }
	
}
