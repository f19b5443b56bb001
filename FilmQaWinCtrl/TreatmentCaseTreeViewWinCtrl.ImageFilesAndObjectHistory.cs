/*
 * Keeps a short history of removed treatment objects and drives loading and saving of the case's
 * bitmap images through file dialogs. A removed object is cloned into a most-recent-first list
 * under _dataHistoryLock, and the list is read back as an array snapshot. Image loading uses a
 * registered file handler for the extension or falls back to the bitmap's own file reader, then
 * refreshes the case tree. Saving works for a single bitmap, for every image of one treatment
 * object, or for every image in the case, building one file name per image from the name chosen in
 * the dialog. Failures are reported through ExceptionRequest and ProgressStatusRequest rather than
 * thrown to the caller.
 */
using System;
using System.IO;
using System.Drawing;
using System.IO.Compression;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    public partial class TreatmentCaseTreeViewWinCtrl : BaseControlTreatmentCaseRef
    {
        #region Private methods

        /// <summary>
        /// Stores a clone of the object at the front of the history. Any earlier entry with the
        /// same name is dropped first, so each name appears at most once. The list is capped at the
        /// 16 most recent entries.
        /// </summary>
        private void TreatmentObjectHistory_Add(ITreatmentObject obj)
        {
            if (obj == null) return;

            lock (_dataHistoryLock)
            {
                // Removing by name before inserting keeps re-removing the same object from
                // creating duplicates; only the newest clone survives.
                TreatmentObjectHistory_Remove(obj);

                ITreatmentObject toxClone = null;

                // The clone is stored rather than the live object, so later edits to the original
                // do not alter the history entry. If cloning throws, the error is reported and
                // nothing is inserted, but the same-name entry removed above stays removed.
                try { toxClone = obj.CloneSmart(); }
                catch (Exception exc) { ExceptionRequest(GetType().Name + ".TreatmentObjectHistory_Add: Exception cloning treatment object.", exc); }

                if (toxClone != null)
                {
                    _treatmentObjectHistory.Insert(0, toxClone);

                    // Trims the list once it grows past 16. For example, 17 entries after the
                    // insert give RemoveRange(16, 1), which drops the oldest, last entry.
                    if (_treatmentObjectHistory.Count > 16) _treatmentObjectHistory.RemoveRange(16, _treatmentObjectHistory.Count - 16);
                }
            }
        }

        /// <summary>
        /// Removes the object from the case (the links of the other objects to it are cleared)
        /// and puts it into the history, from which "Recover removed object" adds it again.
        /// </summary>
        private void TreatmentObjectRemove(ITreatmentObject obj)
        {
            _treatmentCase.TObjRemove(obj);
            // The history clone is taken after the case removal, so it captures the object in the
            // state it has once it is out of the case.
            TreatmentObjectHistory_Add(obj);
            ProgressStatusRequest("'" + obj.Name + "' object removed.");
        }

        private void TreatmentObjectHistory_Remove(ITreatmentObject obj)
        {
            if (obj == null) return;

            lock (_dataHistoryLock)
            {
                // The name is read once, and every history entry whose name equals it is removed,
                // not just the first.
                string objName = obj.Name;

                _treatmentObjectHistory.RemoveAll(tox => tox.Name == objName);
            }
        }


        /// <summary>
        /// ToArray returns a new array, so callers can iterate it while the underlying list
        /// changes.
        /// </summary>
        private ITreatmentObject[] TreatmentObjectHistory { get => _treatmentObjectHistory.ToArray(); }
        private int TreatmentObjectHistoryLength { get => _treatmentObjectHistory.Count; }


        /// <summary>
        /// Lets the user pick an image file for the node's bitmap and loads it into the existing
        /// BitmapManaged instance. Nothing is opened when the bitmap is missing or read only.
        /// </summary>
        private void BitmapManagedOpenImageFileDialog(TreeNodeWithObject<BitmapManaged> node)
        {
            // Repaints the control before the modal dialog appears, so stale drawing does not stay
            // behind it.
            this.Refresh();

            var bmp = node.Object;

            if (bmp == null) ExceptionRequest(GetType().Name + ".BitmapManagedOpenImageFileDialog: Bitmap data not assigned, cannot read image file.");
            else if (bmp.ReadOnly) ExceptionRequest(GetType().Name + ".BitmapManagedOpenImageFileDialog: Bitmap is read only, cannot read image file.");
            else
            {
                try
                {
                    ProgressStatusRequest("Open image file dialog started.");

                    var ofd = FileDialogs.BitmapFileSelectionDialog;

                    if (bmp.Name != string.Empty) ofd.Title = @"Open '" + bmp.Name + "' image file";
                    else ofd.Title = @"Open image file";

                    // When the bitmap already came from a local file, the dialog starts on that
                    // file.
                    if (bmp.Uri != null && bmp.Uri.IsFile) ofd.FileName = bmp.Uri.AbsoluteOrFilePath();

                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        this.Refresh();

                        // BitmapManagedOpenImage reports its own failures and returns false
                        // instead of throwing. The start folder below is therefore updated even
                        // when loading fails.
                        BitmapManagedOpenImage(ofd.FileName, node);

                        // Remembers the chosen folder so the next open dialog starts there.
                        ofd.InitialDirectory = Path.GetDirectoryName(ofd.FileName);
                    }
                }
                catch (Exception exc) { ExceptionRequest(GetType().Name + ".OpenImageFile: Exception opening image file.", exc); }
            }
        }

        /// <summary>
        /// Loads fileName into the node's bitmap in place and returns true on success. A missing
        /// file, or a handler that yields an empty bitmap, returns false with a status message, and
        /// any exception is reported and also returns false.
        /// </summary>
        private bool BitmapManagedOpenImage(string fileName, TreeNodeWithObject<BitmapManaged> node)
        {
            try
            {
                var bmp = node.Object;

                if (bmp == null) ExceptionRequest(GetType().Name + ".BitmapManagedOpenImageFileDialog: Bitmap data not assigned, cannot read image file.");

                this.Update();

                if (!File.Exists(fileName)) { ProgressStatusRequest("Image file '" + fileName + "' not found."); return false; }

                // The current name is saved because AssignFrom and BitmapFromFile replace the
                // bitmap's contents. It is written back after loading so the tree keeps its label.
                var bmpName = bmp.Name;

                var ext = Path.GetExtension(fileName);

                // A handler registered for the extension takes precedence; without one, the plain
                // bitmap reader below is used.
                var fh = BitmapManagedFileHandlerColl.FileExtensionToFileHandler(ext, true, false);

                string status;

                if (fh != null)
                {
                    var bmpTmp = fh.Reader(fileName);

                    // Contents are copied into the existing instance rather than swapping the
                    // object. Everything else in the case that holds this BitmapManaged therefore
                    // sees the new image.
                    if (bmpTmp.IsNotNullOrEmpty()) bmp.AssignFrom(bmpTmp);
                    else
                    {
                        ProgressStatusRequest("Unable to read image file '" + fileName + "' using '" + fh.GetType().DisplayName() + "' reader.");
                        return false;
                    }
                }
                else
                {
                    // Before a plain file read, frames, fiducials and lateral correction are
                    // cleared. This keeps the previous image's regions and correction from
                    // carrying over onto unrelated pixel data.
                    bmp.Frames = null;
                    bmp.Fiducials = null;
                    bmp.LateralCorrection = null;

                    // The bitmap is registered with the exception invoker only for the duration of
                    // the read. The finally block unregisters it even when BitmapFromFile throws.
                    ExceptionInvoker_Add(bmp);

                    try
                    {
                        bmp.BitmapFromFile(fileName);
                    }
                    finally
                    {
                        ExceptionInvoker_Remove(bmp);
                    }
                }

                bmp.Name = bmpName;

                // Records the file as the bitmap's source; the open and save dialogs use this Uri
                // to prefill their file name.
                bmp.Uri = new Uri(fileName);

                status = "Image file '" + fileName + "' loaded.";

                // Only when the loaded image carries no valid source info and the
                // IdFullScanImagesWithoutSourceInfo option is on, an identification is attempted.
                // A successful identification is appended to the status message.
                if (bmp.ImageContext.SourceInfo.IsNullOrNotValid() && IdFullScanImagesWithoutSourceInfo)
                {
                    if (IdFullScanImagesWithoutSourceInfo_Apply(bmp)) status += " Missing source identified as '" + bmp.ImageContext.SourceInfo.ProductName + "'.";
                }

                BitmapFileHistory.Add(fileName);

                // Refreshes the tree from the root of this node, then the dependent nodes, so
                // derived objects reflect the new image.
                RefreshTreeNode(node.ParentRoot(), 5);
                RefreshDependenceNodes();

                _tvCaseTree.Invalidate();

                ProgressStatusRequest(status);

                return true;
            }
            catch (Exception exc) { ExceptionRequest(GetType().Name + ".BitmapManagedOpenImage: Exception opening image file '" + fileName + "'.", exc); return false; }
        }

        /// <summary>
        /// Reads one Dicom field position from Dicom file and updates bitmap transformation matrix.
        /// </summary>
        /// <param name="node"></param>
        private void BitmapManagedOpenDicomImageFileDialog(TreeNodeWithObject<BitmapManaged> node)
        {
            // Shows the shared Dicom plane selector dialog and copies the image it produces into
            // the node's bitmap. Null or read-only bitmaps are rejected first, as in the plain
            // image dialog.
            this.Refresh();

            BitmapManaged bitmapManaged = node.Object;

            if (bitmapManaged == null) ExceptionRequest(GetType().Name + ".BitmapManagedOpenDicomImageFileDialog: Bitmap data not assigned, cannot read image file.");
            else if (bitmapManaged.ReadOnly) ExceptionRequest(GetType().Name + ".BitmapManagedOpenDicomImageFileDialog: Bitmap is read only, cannot read image file.");
            else
            {
                try
                {
                    ProgressStatusRequest("Open Dicom image file dialog started.");
                  
                    var dlg = DicomPlane3DSelectorDialog;

                    dlg.Text = bitmapManaged.Name != string.Empty ? @"Open '" + bitmapManaged.Name + "' Dicom image file" : @"Open Dicom image file";

                    // The dialog opens its own file selection as soon as it is shown, so the user
                    // goes straight to choosing a Dicom file.
                    dlg.AutoOpenFileDialog = true;

                    dlg.CopyFrom(this);

                    dlg.CenterToControl(this);

                    // When this control sits inside a treatment object container, the selector
                    // uses the axis unit mode of the first such control in the container's active
                    // control, so coordinates are shown in matching units.
                    var tocws = this.FindParentOfType<TreatmentObjectContainerWinCtrl>();

                    if (tocws != null)
                    {
                        var axisUnitModeSource = tocws.ActiveControl.FindChildOfType<IAxisUnitMode>();

                        if (axisUnitModeSource != null) dlg.DicomPlane3DSelectorWinCtrl.Plane3DPerpendicularSelectorWinCtrl.AxisUnitMode = axisUnitModeSource.AxisUnitMode;
                    }

                    // Runs when the dialog reports an assigned image, and may run more than once
                    // while the dialog is open. Each run overwrites the node's bitmap with the
                    // latest interpolated image.
                    EventHandler Assigned = delegate
                    {
                        try
                        {
                            this.Refresh();

                            BitmapManaged bmp = dlg.BitmapInterpolated;

                            if (bmp.IsNotNullOrEmpty())
                            {
                                // Takes the first non-empty rectangular frame region of the
                                // interpolated image. The assigned image is cropped to it,
                                // otherwise a clone of the whole interpolated image is used.
                                BitmapRegionSelector brs = (~bmp.Frames).First(brsx => !brsx.IsNullOrEmpty() && brsx.RegionType == BitmapRegionSelector.RegionTypes.Rectangle);

                                bitmapManaged.AssignFrom(brs != null ? bmp.Crop(brs) : bmp.CloneSmart());

                                RefreshTreeNode(node.ParentRoot(), 5);
                                RefreshDependenceNodes();

                                _tvCaseTree.Invalidate();

                                string status = "Dicom image file '" + bitmapManaged.Uri.AbsoluteOrFilePath() + "' loaded.";

                                ProgressStatusRequest(status);
                            }
                            else ExceptionRequest("No Image data available, no Dicom image loaded.");
                        }
                        catch (Exception exc) { ExceptionRequest("Exception assigning image data.", exc); }
                    };

                    // The handler is attached only while the modal dialog is shown and detached
                    // right after. The shared dialog then cannot call back into this node on a
                    // later use.
                    dlg.Assigned += Assigned;

                    dlg.ShowDialog();

                    dlg.Assigned -= Assigned;

                    // Clears the dialog's loaded data after use so the next open starts empty.
                    dlg.Clear();

                    dlg = null;
                }
                catch (Exception exc) { ExceptionRequest(GetType().Name + ".BitmapManagedOpenDicomImageFileDialog: Exception opening image file.", exc); }
                finally { }
            }
        }

        /// <summary>
        /// Creates the save dialog once and reuses it, keeping its folder between uses. DefaultExt
        /// and Filter are reset from the bitmap path manager on every call, so changes there take
        /// effect on the next save.
        /// </summary>
        private SaveFileDialog SaveImageFileDialog__()
        {
            if (_saveImageFileDialog == null)
            {
                _saveImageFileDialog = new SaveFileDialog();

                _saveImageFileDialog.DereferenceLinks = true;
            }

            var pmb = FileDialogs.PathManagerBitmap;

            _saveImageFileDialog.DefaultExt = pmb.Ext;
            _saveImageFileDialog.Filter = pmb.Filter;

            return _saveImageFileDialog;
        }

        /// <summary>
        /// Saves a single non-empty bitmap to a file chosen in the dialog, using a registered
        /// handler for the extension if one exists.
        /// </summary>
        private void BitmapManagedSaveImageFileDialog(BitmapManaged bitmapManaged)
        {
            this.Refresh();

            if (bitmapManaged.IsNullOrEmpty()) ExceptionRequest(GetType().Name + ".BitmapManagedSaveImageFileDialog: Bitmap data are not assigned, unable to save image file.");
            else
            {
                try
                {
                    ProgressStatusRequest("Save image file dialog started.");

                    var sfd = FileDialogs.BitmapFileSaveDialog;

                    if (bitmapManaged.Name != string.Empty) sfd.Title = @"Save '" + bitmapManaged.Name + "' image file";
                    else sfd.Title = @"Save image file";

                    // The file name is prefilled from the bitmap's source file when it is local.
                    // Otherwise it is built from the bitmap name plus the default bitmap
                    // extension, for example "Film A" becomes "Film A" followed by that extension
                    // after ToPathString processes the name.
                    if (bitmapManaged.Uri != null && bitmapManaged.Uri.IsFile) sfd.FileName = bitmapManaged.Uri.AbsoluteOrFilePath();
                    else sfd.FileName = bitmapManaged.Name.ToPathString() + FileDialogs.PathManagerBitmap.Ext;

                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        this.Update();

                        string fileName = sfd.FileName;

                        string fileExt = Path.GetExtension(fileName);

                        var fh = BitmapManagedFileHandlerColl.FileExtensionToFileHandler(fileExt, false, true);

                        if (fh != null) fh.Writer(bitmapManaged, fileName);
                        else bitmapManaged.BitmapToFile(fileName);

                        // Points the bitmap at the written file, so a later open or save dialog
                        // starts from it.
                        bitmapManaged.Uri = new Uri(fileName);

                        BitmapFileHistory.Add(fileName);

                        sfd.InitialDirectory = Path.GetDirectoryName(fileName);

                        if (bitmapManaged.Name != string.Empty) ProgressStatusRequest("Image '" + bitmapManaged.Name + "' saved to file '" + fileName + "'.");
                        else ProgressStatusRequest("Image saved to file '" + fileName + "'.");
                    }
                }
                catch (Exception exc) { ExceptionRequest(GetType().Name + ".SaveImageFile: Exception saving image file.", exc); }
            }
        }

        /// <summary>
        /// Saves every non-empty image of one treatment object into the chosen folder. Each file is
        /// named after the chosen base name plus the image name or its one-based position.
        /// </summary>
        private void BitmapManagedSaveImageFileDialog(ITreatmentObject obj)
        {
            this.Refresh();

            if (obj == null) ExceptionRequest(GetType().Name + ".BitmapManagedSaveImageFileDialog: Treatment object is not assigned, unable to save image files.");
            else
            {
                // Null and empty bitmaps are filtered out first, so the count in the dialog title
                // and the numbering below cover only images that will actually be written.
                BitmapManaged[] bmpa = (~obj.BitmapManagedArray).Filter(bmx => bmx.IsNotNullOrEmpty());

                if (bmpa.IsNullOrEmpty()) ExceptionRequest(GetType().Name + ".BitmapManagedSaveImageFileDialog: Treatment object '" + obj.Name + "' does not any image assigned, unable to proceed.");
                else
                {
                    try
                    {
                        ProgressStatusRequest("Save multiple image files dialog started.");

                        var sfd = FileDialogs.BitmapFileSaveDialog;

                        if (obj.Name != string.Empty) sfd.Title = @"Save " + bmpa.Length.ToLongString() + @" image file" + bmpa.Length.IsPlural("s") + @" of '" + obj.Name + @"'";
                        else sfd.Title = @"Save " + bmpa.Length.ToLongString() + @" image file" + bmpa.Length.IsPlural("s");

                        sfd.FileName = (obj.Name + FileDialogs.PathManagerBitmap.Ext).ToPathString();

                        if (sfd.ShowDialog() == DialogResult.OK)
                        {
                            this.Update();

                            string dirName = Path.GetDirectoryName(sfd.FileName);
                            string fileNameNoExt = Path.GetFileNameWithoutExtension(sfd.FileName);
                            string fileName;

                            string fileExt = Path.GetExtension(sfd.FileName);

                            // The first handler found for the extension writes every file; when
                            // none is found, each bitmap writes itself with BitmapToFile.
                            var fha = FileHandlerColl.GetKnownReader<BitmapManaged>(fileExt);

                            sfd.InitialDirectory = dirName;

                            int o = 0;

                            for (int i = 0; i < bmpa.Length; i++)
                            {
                                o++;

                                // For example, choosing "Film.tif" with images named "Red" and ""
                                // gives "Film Red.tif" and "Film 2.tif". The index is the position
                                // in the filtered array plus one.
                                fileName = (Path.Combine(dirName, fileNameNoExt + " " + (!bmpa[i].Name.IsNullOrTrimmedEmpty() ? bmpa[i].Name : (i + 1).ToString()) + fileExt)).ToPathString();

                                if (!fha.IsNullOrEmpty()) fha[0].Writer(bmpa[i], fileName);
                                else bmpa[i].BitmapToFile(fileName);

                                // Written files are not rolled back if a later write throws; the
                                // catch reports the error and the earlier files and Uris stay
                                // updated.
                                bmpa[i].Uri = new Uri(fileName);

                                BitmapFileHistory.Add(fileName);

                                if (bmpa[i].Name != string.Empty) ProgressStatusRequest("Image '" + bmpa[i].Name + "' saved to file '" + fileName + "'.");
                                else ProgressStatusRequest("Image " + (i + 1).ToString() + " saved to file '" + fileName + "'.");
                            }

                            // o counts the written files and ends equal to bmpa.Length when every
                            // write succeeds.
                            ProgressStatusRequest(o.ToLongString().CapitalizeFirst() + @" case object image" + o.IsPlural("s") + @" saved to '" + dirName + @"'.");
                        }
                    }
                    catch (Exception exc) { ExceptionRequest(GetType().Name + ".SaveImageFile: Exception saving image files of treatment object '" + obj.Name + "'.", exc); }
                }
            }
        }

        /// <summary>
        /// Saves the non-empty images of every treatment object in the case into one chosen folder.
        /// Each file name combines the chosen base name, the object name and the image name or
        /// position.
        /// </summary>
        private void BitmapManagedSaveImageFileDialog(ITreatmentCase TCase)
        {
            this.Refresh();

            if (TCase == null)
            {
                ExceptionRequest(GetType().Name + ".BitmapManagedSaveImageFileDialog: Treatment case is not assigned, unable to save image files.");
            }
            else
            {
                // Keeps objects whose bitmap array is not empty. An object whose entries are all
                // empty bitmaps still passes here but adds no files, because the inner loop
                // filters them again.
                ITreatmentObject[] toxa = (~TCase.TObj).Filter(tox => tox != null && !(~tox.BitmapManagedArray).IsNullOrEmpty());

                if (toxa.IsNullOrEmpty()) ExceptionRequest("Treatment objects with images are not assigned, unable to save image files.");
                else
                {
                    try
                    {
                        ProgressStatusRequest("Save multiple image files dialog started.");

                        var sfd = FileDialogs.BitmapFileSaveDialog;

                        sfd.Title = @"Save case image files";

                        // The default base name comes from the case's last known file name when
                        // there is one, otherwise from the current time. The time format uses
                        // hyphens because Windows file names cannot contain colons.
                        if (TCase.Header != null && !TCase.Header.LastKnownFileName.IsNullOrTrimmedEmpty()) sfd.FileName = Path.GetFileNameWithoutExtension(TCase.Header.LastKnownFileName) + FileDialogs.PathManagerBitmap.Ext;
                        else sfd.FileName = ("Case " + DateTime.Now.ToString("yyyy-MM-dd HH-mm") + FileDialogs.PathManagerBitmap.Ext).ToPathString();

                        if (sfd.ShowDialog() == DialogResult.OK)
                        {
                            this.Update();

                            string dirName = Path.GetDirectoryName(sfd.FileName);
                            string fileNameNoExt = Path.GetFileNameWithoutExtension(sfd.FileName);
                            string fileNameMid;
                            string fileName = string.Empty;

                            string fileExt = Path.GetExtension(sfd.FileName);

                            var fha = FileHandlerColl.GetKnownReader<BitmapManaged>(fileExt);

                            sfd.InitialDirectory = dirName;

                            BitmapManaged[] bmpa;

                            int o = 0;

                            for (int i = 0; i < toxa.Length; i++)
                            {
                                bmpa = (~toxa[i].BitmapManagedArray).Filter(bmx => bmx.IsNotNullOrEmpty());

                                // Every file of one object shares the prefix base name,
                                // TitleHyphen, trimmed object name, TitleHyphen.
                                fileNameMid = fileNameNoExt + TitleHyphen + toxa[i].Name.Trim() + TitleHyphen;

                                for (int j = 0; j < bmpa.Length; j++)
                                {
                                    o++;

                                    // The image name is used when it is not blank, otherwise its
                                    // one-based position within the object. For example, with base
                                    // "Case" and object "Field A", the second unnamed image gets
                                    // "Case" + TitleHyphen + "Field A" + TitleHyphen + "2" plus
                                    // the extension.
                                    fileName = (Path.Combine(dirName, fileNameMid + (!bmpa[j].Name.IsNullOrTrimmedEmpty() ? bmpa[j].Name : "") + (bmpa[j].Name.IsNullOrTrimmedEmpty() ? (j + 1).ToString() : "") + fileExt)).ToPathString();

                                    if (!fha.IsNullOrEmpty()) fha[0].Writer(bmpa[j], fileName);
                                    else bmpa[j].BitmapToFile(fileName);

                                    bmpa[j].Uri = new Uri(fileName);

                                    // For unnamed images the message uses the running count o
                                    // across the whole case, not the per-object position used in
                                    // the file name.
                                    if (bmpa[j].Name != string.Empty) ProgressStatusRequest("Image '" + bmpa[j].Name + "' saved to file '" + fileName + "'.");
                                    else ProgressStatusRequest("Image " + o.ToString() + " saved to file '" + fileName + "'.");

                                }
                            }

                            ProgressStatusRequest(o.ToLongString().CapitalizeFirst() + @" case image" + o.IsPlural("s") + @" saved to '" + dirName + @"'.");
                        }
                    }
                    catch (Exception exc) { ExceptionRequest(GetType().Name + ".SaveImageFile: Exception saving image files of treatment case.", exc); }
                }
            }
        }

        #endregion Private methods
    }
}
