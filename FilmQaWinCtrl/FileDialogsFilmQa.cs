/*
 * Creates and hands out the program's open and save file dialogs for treatment cases, template
 * collections, treatment objects, calibration functions and their type collections, dose plans,
 * and MLC, picket fence, star shot and flatness-symmetry data. Each pair is built lazily from a
 * path manager that supplies its extension, start directory and filter. A keyed array built from
 * the dialog backing fields ties each dialog to a string Id, and FileDialogDataKnown holds per-Id
 * dialog state. The static constructor hooks the shared FileDialogs save and load events: saving
 * snapshots the dialogs into that array, and loading stores it and pushes each entry into its
 * dialog once that dialog exists, either at once or when a later Assign method creates it. Older
 * stored formats instead carry a positional list of start directories.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

#endregion

namespace FilmQaWinCtrl 
{
    /// <summary>
    /// All members are static, so every caller shares one instance of each dialog and path manager,
    /// and any setting made on a dialog stays in effect for the rest of the process.
    /// </summary>
    public static class FileDialogsFilmQa
    {
        /// <summary>
        /// Format number written under key suffix 0 by GetObjectData. SetObjectData reads the
        /// stored number and uses the array layout for 3 and above, or the legacy positional
        /// directory list below 3.
        /// </summary>
        private static int ClassVersion = 3;
        /// <summary>
        /// Keys of FileDialogArray in insertion order. It stays null until the FileDialogArray
        /// getter has run once, and that getter fills it.
        /// </summary>
        private static string[] FileDialogArray_IndexAll_ = null;
        public static string[] FileDialogArray_IndexAll
        {
            get
            {
                // The getter is read only for its side effect of filling the key list; the
                // returned array is discarded.
                if (FileDialogArray_IndexAll_ == null)
                { var fdax = FileDialogArray; }
                return FileDialogArray_IndexAll_;
            }
        }

        /// <summary>
        /// Builds a new keyed array on every read from the current backing fields, not from the
        /// public properties. A dialog not yet created therefore appears as null, and reading this
        /// never creates one. The update methods keep the result in a local instead of indexing the
        /// property repeatedly.
        /// </summary>
        public static ArrayOfAnyType<string, FileDialog> FileDialogArray
        {
            get
            {
                ArrayOfAnyType<string, FileDialog> fdax = new ArrayOfAnyType<string, FileDialog>();

                List<string> lst_Idx = new List<string>();
                // Records each key as it is used, so FileDialogArray_IndexAll_ lists the keys in
                // exactly the order they are assigned below.
                Func<string, string> AddIdx = (string sx) => { lst_Idx.Add(sx); return sx; };

                // The first nine keys, down to DosePlanReaderLoad, follow the same order as the
                // nine legacy start directories read positionally by SetObjectData.
                fdax[AddIdx("TreatmentCaseLoad")] = TreatmentCaseFileSelectionDialog_;
                fdax[AddIdx("TreatmentCaseSave")] = TreatmentCaseFileSaveDialog_;
                fdax[AddIdx("TreatmentCaseTemplateCollLoad")] = TreatmentCaseTemplateCollFileSelectionDialog_;
                fdax[AddIdx("TreatmentCaseTemplateCollSave")] = TreatmentCaseTemplateCollFileSaveDialog_;
                fdax[AddIdx("TreatmentObjectFileLoad")] = TreatmentObjectFileSelectionDialog_;
                fdax[AddIdx("TreatmentObjectFileSave")] = TreatmentObjectFileSaveDialog_;
                fdax[AddIdx("CalibrationFunctionLoad")] = CalibrationFunctionFileSelectionDialog_;
                fdax[AddIdx("CalibrationFunctionSave")] = CalibrationFunctionFileSaveDialog_;
                fdax[AddIdx("DosePlanReaderLoad")] = DosePlanReaderFileSelectionDialog_;

                // These two keys match the pair of legacy entries that SetObjectData reads only
                // when the stored version is above 0.
                fdax[AddIdx("CalibrationFunctionTypeCollLoad")] = CalibrationFunctionTypeCollFileSelectionDialog_;
                fdax[AddIdx("CalibrationFunctionTypeCollSave")] = CalibrationFunctionTypeCollFileSaveDialog_;

                // These two keys match the pair of legacy entries that SetObjectData reads only
                // when the stored version is above 1.
                fdax[AddIdx("MlcDataLoad")] = MlcDataFileSelectionDialog_;
                fdax[AddIdx("MlcDataSave")] = MlcDataFileSaveDialog_;

                // Picket fence, star shot and flatness-symmetry dialogs have no legacy directory
                // entries, so their state is carried only by the version 3 array.
                fdax[AddIdx("PicketFenceDataLoad")] = PicketFenceDataFileSelectionDialog_;
                fdax[AddIdx("PicketFenceDataSave")] = PicketFenceDataFileSaveDialog_;

                fdax[AddIdx("StarShotDataLoad")] = StarShotDataFileSelectionDialog_;
                fdax[AddIdx("StarShotDataSave")] = StarShotDataFileSaveDialog_;

                fdax[AddIdx("FlatnessSymmetryDataLoad")] = FlatnessSymmetryDataFileSelectionDialog_;
                fdax[AddIdx("FlatnessSymmetryDataSave")] = FlatnessSymmetryDataFileSaveDialog_;

                // The key list is published here, after every key has been added. This is the only
                // place FileDialogArray_IndexAll_ is set.
                FileDialogArray_IndexAll_ = lst_Idx.ToArray();
                return fdax;
            }
        }

        /// <summary>
        /// Per-Id dialog state. After a load it holds the entries not yet applied to a dialog.
        /// Before a save, UpdateFromArray replaces it with one entry per key. It starts as an empty
        /// array.
        /// </summary>
        public static FileDialogs.FileDialogData[] FileDialogDataKnown = new FileDialogs.FileDialogData[0];
        /// <summary>
        /// Returns the first entry whose Id matches, skipping null slots. LINQ First throws
        /// InvalidOperationException when no entry matches, so callers need the Id to be present.
        /// </summary>
        public static FileDialogs.FileDialogData FileDialogDataKnownFromId(string Id) { return FileDialogDataKnown.First(fddx => fddx != null && fddx.Id == Id); }

        

        /// <summary>
        /// Rebuilds FileDialogDataKnown for saving, with one entry per key in key order.
        /// </summary>
        private static void FileDialogDataKnown_UpdateFromArray()
        {
            List<FileDialogs.FileDialogData> lst = new List<FileDialogs.FileDialogData>();
            var fda = FileDialogArray;
            // A created dialog is snapshotted through ToFileDialogData under its key. A dialog
            // never created contributes the entry already held for its Id, so state loaded earlier
            // is written back out even if that dialog was never opened in this session.
            foreach (var fda_Idx_i in FileDialogArray_IndexAll)
            { var fd_i = fda[fda_Idx_i]; lst.Add(fd_i == null ? FileDialogDataKnown.First(fddx => fddx != null && fddx.Id == fda_Idx_i) : fd_i.ToFileDialogData(fda_Idx_i)); }
            // Replaces the array wholesale, so entries whose Ids are not among the keys are
            // dropped.
            FileDialogDataKnown = lst.ToArray();
        }

        /// <summary>
        /// Pushes each pending entry into its dialog once that dialog exists, then removes the
        /// entry. Each entry is therefore applied at most once, and entries for dialogs not yet
        /// created wait for a later call.
        /// </summary>
        private static void FileDialogDataKnown_UpdateToArray()
        {
            // Each Assign method calls this right after setting its backing fields, so its new
            // dialogs are already visible in this array.
            var fda = FileDialogArray;
            var fda_Idxs = fda.ToIndexArray();
            foreach (var fda_Idx_i in fda_Idxs)
            {
                var fd_i = fda[fda_Idx_i];
                // Dialogs not yet created are skipped, and their entries stay pending.
                if (fd_i == null) continue;
                int fddk_i = FileDialogDataKnown.IndexOfFirst(fddx => fddx != null && fddx.Id == fda_Idx_i);
                // A negative index means there is no stored entry for this key, so the dialog
                // keeps the defaults its Assign method gave it.
                if (fddk_i < 0) continue;
                FileDialogs.FileDialogData fddk_i_Obj = FileDialogDataKnown[fddk_i];
                if (fddk_i_Obj == null) continue;
                // The stored data is copied onto the dialog after the Assign method has set its
                // defaults, so stored values take precedence for whatever CopyTo writes.
                fddk_i_Obj.CopyTo(fd_i);
                // Clearing the slot marks the entry as consumed. A later call then does not apply
                // it again over settings changed since.
                FileDialogDataKnown[fddk_i] = null;
            }
            // Compacts away the consumed slots, leaving only entries still waiting for their
            // dialog.
            FileDialogDataKnown = FileDialogDataKnown.Filter(fddx =>  fddx != null );
        }

        /// <summary>
        /// Runs before the first use of any static member. Dialog state therefore takes part in
        /// FileDialogs saving and loading only after this class has been touched.
        /// </summary>
        static FileDialogsFilmQa()
        {
            FileDialogs.GetObjectDataInvoked += GetObjectData;
            FileDialogs.SetObjectDataInvoked += SetObjectData;
        }


        /// <summary>
        /// Replaces every character the platform forbids in a file name with ReplacementChar, and
        /// falls back to '_' when ReplacementChar is itself forbidden. Path separators are among
        /// the forbidden characters, so pass a bare file name, not a full path. Example:
        /// ValidFileName("a/b.Calib", '/') finds '/' forbidden, switches to '_' and returns
        /// "a_b.Calib".
        /// </summary>
        public static string ValidFileName(string FName, char ReplacementChar)
        {
            var lst_c  = Path.GetInvalidFileNameChars ();
            if (lst_c.IndexOf(ReplacementChar) >= 0) ReplacementChar = '_';
            // Makes one pass per forbidden character. A null FName throws at the first Replace.
            for (int i = 0; i < lst_c.Length; i++) FName = FName.Replace(lst_c[i], ReplacementChar);
            return FName;
        }

        /// <summary>
        /// Convenience overload that uses '_' as the replacement.
        /// </summary>
        public static string ValidFileName(string FName) {return ValidFileName(FName, '_'); }

        /// <summary>
        /// Both wrappers pass the open and save dialog of one pair to FileDialogs and return the
        /// handler it builds. The Assign methods attach these to the matching FileOk events, and
        /// the save dialog may be null, as for dose plans.
        /// </summary>
        public static CancelEventHandler OpenFileDialog_FileOk(OpenFileDialog OpenFileDialog, SaveFileDialog SaveFileDialog) { return FileDialogs.OpenFileDialog_FileOk(OpenFileDialog, SaveFileDialog); }
        public static CancelEventHandler SaveFileDialog_FileOk(OpenFileDialog OpenFileDialog, SaveFileDialog SaveFileDialog) { return FileDialogs.SaveFileDialog_FileOk(OpenFileDialog, SaveFileDialog); }

     
        /// <summary>
        /// Save hook. Keys are the prefix plus '_' plus a number: prefix "Dlg" gives "Dlg_0" for
        /// ClassVersion and "Dlg_10" for the dialog array. The snapshot is rebuilt first so that it
        /// reflects every dialog as it is now.
        /// </summary>
        private static void GetObjectData(String prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            FileDialogDataKnown_UpdateFromArray();
            FileDialogs.FileDialogData[] fddx = FileDialogDataKnown;
            info.AddValue(prefix + 0.ToString(), ClassVersion);
            info.AddValue(prefix + 10.ToString(), fddx);
        }

        /// <summary>
        /// Load hook and counterpart of GetObjectData. It reads the same prefix_number keys.
        /// </summary>
        private static void SetObjectData(String prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // The stored version is kept locally, so GetObjectData always writes the current
            // format version.
            int StoredVersion = info.GetInt32(prefix + 0.ToString());
            // Version 3 and above: the stored array replaces FileDialogDataKnown and is applied at
            // once to dialogs that already exist. The remaining entries stay pending until their
            // Assign method runs.
            if (StoredVersion >= 3)
            {
                FileDialogDataKnown = info.GetValue<FileDialogs.FileDialogData[]>(prefix + 10.ToString ());
                FileDialogDataKnown_UpdateToArray();
            }
            else 
            {
                // Older formats store start directories as a string array under suffix 20. The
                // order is fixed and matches the first nine keys of FileDialogArray, and each
                // later version adds one pair.
                String[] strings = info.GetValue(prefix + 20.ToString(), typeof(String[])) as String[];
                if (strings.IsNullOrEmpty() == false)
                {
                    int i = 0;
                    // Any exception, such as a list shorter than its version implies, ends the
                    // restore silently and keeps the directories already applied.
                    try {
                        string strx; string strs;

                        // Each entry is used only when it is non-blank and names an existing
                        // directory; otherwise the dialog keeps its default. Going through the
                        // public properties creates each dialog pair on first touch.
                        if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                            TreatmentCaseFileSelectionDialog.InitialDirectory = strs;
                        if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                            TreatmentCaseFileSaveDialog.InitialDirectory = strs;
                        if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                            TreatmentCaseTemplateCollFileSelectionDialog.InitialDirectory = strs;
                        if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                            TreatmentCaseTemplateCollFileSaveDialog.InitialDirectory = strs;

                        if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                            TreatmentObjectFileSelectionDialog.InitialDirectory = strs;
                        if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                            TreatmentObjectFileSaveDialog.InitialDirectory = strs;

                        if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                            CalibrationFunctionFileSelectionDialog.InitialDirectory = strs;
                        if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                            CalibrationFunctionFileSaveDialog.InitialDirectory = strs;

                        if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                            DosePlanReaderFileSelectionDialog.InitialDirectory = strs;


                        // Version 1 added the calibration function type collection pair, so a
                        // version 0 list has only nine entries.
                        if (StoredVersion > 0)
                        {
                            if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                                CalibrationFunctionTypeCollFileSelectionDialog.InitialDirectory = strs;
                            if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                                CalibrationFunctionTypeCollFileSaveDialog.InitialDirectory = strs;
                        }

                        // Version 2 added the MLC pair, which gives thirteen legacy entries in
                        // all.
                        if (StoredVersion > 1)
                        {
                            if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                                MlcDataFileSelectionDialog.InitialDirectory = strs;
                            if ((strx = strs = strings[i++]).IsNullOrTrimmedEmpty() == false && Directory.Exists(strs))
                                MlcDataFileSaveDialog.InitialDirectory = strs;
                        }
                    }
                    catch { };
                }
            }
        }

        /// <summary>
        /// Created lazily and then reused. It is derived from the bitmap path manager, taking that
        /// manager's environment variable name and its shared directory for both directory
        /// arguments, with extension "Calib".
        /// </summary>
        private static IPathManager PathManagerCalibrationFunction_ = null;
        public static IPathManager PathManagerCalibrationFunction 
        {
            get 
            {
                if (PathManagerCalibrationFunction_ == null) 
                {
                    // The as-cast result is dereferenced at once, so
                    // FileDialogs.PathManagerBitmapManaged has to be a PathManager.
                    PathManager pmbmp = FileDialogs.PathManagerBitmapManaged as PathManager;
                    String Ext = "Calib";
                    PathManagerCalibrationFunction_ =  new PathManager(Ext, pmbmp.Name_EnvironmentVarariable, pmbmp.Directory_Shared, pmbmp.Directory_Shared);
                    (PathManagerCalibrationFunction_ as PathManager).Filter = "Calibrations (*." + Ext + ")|*" + Ext + "|All files (*.*)|*.*";
                }
                return PathManagerCalibrationFunction_;
            }
        }

        private static OpenFileDialog CalibrationFunctionFileSelectionDialog_ = null;
        /// <summary>
        /// Creates the pair on first access. Title, filter, single selection and the existence
        /// check are then re-applied on every read, so a change a caller makes to any of these is
        /// undone by the next read.
        /// </summary>
        public static OpenFileDialog CalibrationFunctionFileSelectionDialog
        {
            get
            {
                if (CalibrationFunctionFileSelectionDialog_ == null) CalibrationFunctionFileDialogAssign();
                CalibrationFunctionFileSelectionDialog_.CheckFileExists = true;
                CalibrationFunctionFileSelectionDialog_.Multiselect = false;
                CalibrationFunctionFileSelectionDialog_.Title = "Load Calibration";
                CalibrationFunctionFileSelectionDialog_.Filter = PathManagerCalibrationFunction.Filter;
                return CalibrationFunctionFileSelectionDialog_;
            }
        }

        private static SaveFileDialog CalibrationFunctionFileSaveDialog_ = null;
        /// <summary>
        /// Creation is shared with the open dialog, so whichever property is read first creates
        /// both. Title and filter are re-applied on each read.
        /// </summary>
        public static SaveFileDialog CalibrationFunctionFileSaveDialog
        {
            get
            {
                if (CalibrationFunctionFileSaveDialog_ == null) CalibrationFunctionFileDialogAssign();
                CalibrationFunctionFileSaveDialog_.Title = "Save Calibration";
                CalibrationFunctionFileSaveDialog_.Filter = PathManagerCalibrationFunction.Filter;
                return CalibrationFunctionFileSaveDialog_;
            }
        }

        /// <summary>
        /// Builds "&lt;name&gt;.&lt;DateTimeFileName&gt;&lt;ext&gt;" from the function's Name, or
        /// from "CalibrationFunction" when the argument is null. The whole string is then
        /// sanitized, so a '/' in the name becomes '_'.
        /// </summary>
        public static string CalibrationFunctionFileNameDefault(CalibrationFunction CalibrationFunction)
        {
            IPathManager pm = PathManagerCalibrationFunction;
            string strDef = "CalibrationFunction";
            if (CalibrationFunction != null) strDef = CalibrationFunction.Name;
            return ValidFileName(strDef + "." + FileDialogs.DateTimeFileName + pm.Ext);
        }

        /// <summary>
        /// Creates both dialogs of the pair, points them at the path manager's directory, gives the
        /// save dialog a default name and wires both FileOk handlers with the two dialogs. Only the
        /// open dialog gets DefaultExt.
        /// </summary>
        private static void CalibrationFunctionFileDialogAssign()
        {
            IPathManager pm = PathManagerCalibrationFunction;
            CalibrationFunctionFileSelectionDialog_ = new OpenFileDialog();
            CalibrationFunctionFileSelectionDialog_.DefaultExt = pm.Ext;
            CalibrationFunctionFileSelectionDialog_.InitialDirectory = pm.Directory;
            CalibrationFunctionFileSaveDialog_ = new SaveFileDialog();
            CalibrationFunctionFileSaveDialog_.InitialDirectory = pm.Directory;
            CalibrationFunctionFileSaveDialog_.FileName = CalibrationFunctionFileNameDefault(null);
            CalibrationFunctionFileSelectionDialog_.FileOk += OpenFileDialog_FileOk(CalibrationFunctionFileSelectionDialog_, CalibrationFunctionFileSaveDialog_);
            CalibrationFunctionFileSaveDialog_.FileOk += SaveFileDialog_FileOk(CalibrationFunctionFileSelectionDialog_, CalibrationFunctionFileSaveDialog_);
         
            // Must run after both backing fields are set, so that stored state for these two keys
            // finds its dialogs and is applied over the defaults above.
            FileDialogDataKnown_UpdateToArray();
        }


        private static IPathManager PathManagerCalibrationFunctionTypeCollTypeColl_ = null;
        /// <summary>
        /// Built from PathManagerCalibrationFunction, so reading it also creates that manager. It
        /// shares the same environment variable and shared directory, with extension "CalTypCol".
        /// </summary>
        public static IPathManager PathManagerCalibrationFunctionTypeColl
        {
            get
            {
                if (PathManagerCalibrationFunctionTypeCollTypeColl_ == null)
                {
                    PathManager pmbmp = PathManagerCalibrationFunction as PathManager;
                    String Ext = "CalTypCol";
                    PathManagerCalibrationFunctionTypeCollTypeColl_ = new PathManager(Ext, pmbmp.Name_EnvironmentVarariable, pmbmp.Directory_Shared, pmbmp.Directory_Shared);
                    (PathManagerCalibrationFunctionTypeCollTypeColl_ as PathManager).Filter = "Calibration type coillection (*." + Ext + ")|*" + Ext + "|All files (*.*)|*.*";
                }
                return PathManagerCalibrationFunctionTypeCollTypeColl_;
            }
        }

        private static OpenFileDialog CalibrationFunctionTypeCollFileSelectionDialog_ = null;
        /// <summary>
        /// Applies the same per-read reset of title, filter, single selection and existence check
        /// as the other open dialogs.
        /// </summary>
        public static OpenFileDialog CalibrationFunctionTypeCollFileSelectionDialog
        {
            get
            {
                if (CalibrationFunctionTypeCollFileSelectionDialog_ == null) CalibrationFunctionTypeCollFileDialogAssign();
                CalibrationFunctionTypeCollFileSelectionDialog_.CheckFileExists = true;
                CalibrationFunctionTypeCollFileSelectionDialog_.Multiselect = false;
                CalibrationFunctionTypeCollFileSelectionDialog_.Title = "Load Calibration function collection";
                CalibrationFunctionTypeCollFileSelectionDialog_.Filter = PathManagerCalibrationFunctionTypeColl.Filter;
                return CalibrationFunctionTypeCollFileSelectionDialog_;
            }
        }

        private static SaveFileDialog CalibrationFunctionTypeCollFileSaveDialog_ = null;
        /// <summary>
        /// Creates the collection pair on first read and re-applies title and filter each time.
        /// </summary>
        public static SaveFileDialog CalibrationFunctionTypeCollFileSaveDialog
        {
            get
            {
                if (CalibrationFunctionTypeCollFileSaveDialog_ == null) CalibrationFunctionTypeCollFileDialogAssign();
                CalibrationFunctionTypeCollFileSaveDialog_.Title = "Save Calibration function collection";
                CalibrationFunctionTypeCollFileSaveDialog_.Filter = PathManagerCalibrationFunctionTypeColl.Filter;
                return CalibrationFunctionTypeCollFileSaveDialog_;
            }
        }

        /// <summary>
        /// Takes no object, so the name is always "Calibration function
        /// collection.&lt;DateTimeFileName&gt;&lt;ext&gt;" after sanitizing.
        /// </summary>
        public static string CalibrationFunctionTypeCollFileNameDefault
        {
            get
            {
                IPathManager pm = PathManagerCalibrationFunctionTypeColl;
                string strDef = "Calibration function collection";
                return ValidFileName(strDef + "." + FileDialogs.DateTimeFileName + pm.Ext);
            }
        }
 
        /// <summary>
        /// Follows the same sequence as CalibrationFunctionFileDialogAssign, using the collection
        /// manager and its fixed default name.
        /// </summary>
        private static void CalibrationFunctionTypeCollFileDialogAssign()
        {
            IPathManager pm = PathManagerCalibrationFunctionTypeColl;
            CalibrationFunctionTypeCollFileSelectionDialog_ = new OpenFileDialog();
            CalibrationFunctionTypeCollFileSelectionDialog_.DefaultExt = pm.Ext;
            CalibrationFunctionTypeCollFileSelectionDialog_.InitialDirectory = pm.Directory;
            CalibrationFunctionTypeCollFileSaveDialog_ = new SaveFileDialog();
            CalibrationFunctionTypeCollFileSaveDialog_.InitialDirectory = pm.Directory;
            CalibrationFunctionTypeCollFileSaveDialog_.FileName = CalibrationFunctionTypeCollFileNameDefault;
            CalibrationFunctionTypeCollFileSelectionDialog_.FileOk += OpenFileDialog_FileOk(CalibrationFunctionTypeCollFileSelectionDialog_, CalibrationFunctionTypeCollFileSaveDialog_);
            CalibrationFunctionTypeCollFileSaveDialog_.FileOk += SaveFileDialog_FileOk(CalibrationFunctionTypeCollFileSelectionDialog_, CalibrationFunctionTypeCollFileSaveDialog_);

            // Applies any pending stored state for the two collection keys to the dialogs just
            // created.
            FileDialogDataKnown_UpdateToArray();
        }

        private static IPathManager PathManagerDosePlanReader_ = null;
        /// <summary>
        /// The extension comes from the file extension attributes of every registered dose plan
        /// reader type, merged into one list, and only the first is kept. strsExt[0] needs at least
        /// one declared extension. The directory arguments are empty and the filter lists only all
        /// files.
        /// </summary>
        public static IPathManager PathManagerDosePlanReader
        {
            get
            {
                if (PathManagerDosePlanReader_ == null)
                {
                    string[] strsExt = DosePlanReaderTypes.Types.Convert(ntwox => FileExtensionAttribute.GetExtensions(ntwox.Type)).Merge();
                    String Ext = "DosePlanReaderPath";
                    PathManagerDosePlanReader_ = new PathManager(strsExt[0], Ext, string.Empty, string.Empty);
                    (PathManagerDosePlanReader_ as PathManager).Filter = "All files (*.*)|*.*";
                }
                return PathManagerDosePlanReader_;
            }
        }

        private static OpenFileDialog DosePlanReaderFileSelectionDialog_ = null;
        /// <summary>
        /// Open only: no dose plan save dialog exists, so this key has no save counterpart in
        /// FileDialogArray.
        /// </summary>
        public static OpenFileDialog DosePlanReaderFileSelectionDialog
        {
            get
            {
                if (DosePlanReaderFileSelectionDialog_ == null) DosePlanReaderFileDialogAssign();
                DosePlanReaderFileSelectionDialog_.CheckFileExists = true;
                DosePlanReaderFileSelectionDialog_.Multiselect = false;
                DosePlanReaderFileSelectionDialog_.Title = "Load Treatment Plan";
                DosePlanReaderFileSelectionDialog_.Filter = PathManagerDosePlanReader.Filter;
                return DosePlanReaderFileSelectionDialog_;
            }
        }
 
        /// <summary>
        /// Passes null as the save dialog to the FileOk handler factory because this pair has only
        /// an open dialog.
        /// </summary>
        private static void DosePlanReaderFileDialogAssign()
        {
            IPathManager pm = PathManagerDosePlanReader;
            DosePlanReaderFileSelectionDialog_ = new OpenFileDialog();
            DosePlanReaderFileSelectionDialog_.DefaultExt = pm.Ext;
            DosePlanReaderFileSelectionDialog_.InitialDirectory = pm.Directory;
            DosePlanReaderFileSelectionDialog_.FileOk += OpenFileDialog_FileOk(DosePlanReaderFileSelectionDialog_, null);
            FileDialogDataKnown_UpdateToArray();
        }


        private static IPathManager PathManagerFlatnessSymmetryData_ = null;
        /// <summary>
        /// The folder name is used for both directory arguments and, with "Path" appended, for the
        /// environment variable name. The extension is "fsd".
        /// </summary>
        public static IPathManager PathManagerFlatnessSymmetryData
        {
            get
            {
                if (PathManagerFlatnessSymmetryData_ == null)
                {
                    string strFldr = "FlatnessSymmetryData";
                    string Ext = "fsd";
                    PathManagerFlatnessSymmetryData_ = new PathManager(Ext, strFldr + "Path", strFldr, strFldr);
                    (PathManagerFlatnessSymmetryData_ as PathManager).Filter = "Flatness symmetry data (*." + Ext + ")|*." + Ext + "|All files (*.*)|*.*";
                }
                return PathManagerFlatnessSymmetryData_;
            }
        }

        private static OpenFileDialog FlatnessSymmetryDataFileSelectionDialog_ = null;
        /// <summary>
        /// Creates the flatness-symmetry pair on first read and resets title, filter, selection and
        /// the existence check on each read.
        /// </summary>
        public static OpenFileDialog FlatnessSymmetryDataFileSelectionDialog
        {
            get
            {
                if (FlatnessSymmetryDataFileSelectionDialog_ == null) FlatnessSymmetryDataFileDialogAssign();
                FlatnessSymmetryDataFileSelectionDialog_.CheckFileExists = true;
                FlatnessSymmetryDataFileSelectionDialog_.Multiselect = false;
                FlatnessSymmetryDataFileSelectionDialog_.Title = "Load Flatness Symmetry Data";
                FlatnessSymmetryDataFileSelectionDialog_.Filter = PathManagerFlatnessSymmetryData.Filter;
                return FlatnessSymmetryDataFileSelectionDialog_;
            }
        }

        private static SaveFileDialog FlatnessSymmetryDataFileSaveDialog_ = null;
        /// <summary>
        /// Resets title and filter on each read; creation is shared with the open dialog.
        /// </summary>
        public static SaveFileDialog FlatnessSymmetryDataFileSaveDialog
        {
            get
            {
                if (FlatnessSymmetryDataFileSaveDialog_ == null) FlatnessSymmetryDataFileDialogAssign();
                FlatnessSymmetryDataFileSaveDialog_.Title = "Save Flatness Symmetry Data";
                FlatnessSymmetryDataFileSaveDialog_.Filter = PathManagerFlatnessSymmetryData.Filter;
                return FlatnessSymmetryDataFileSaveDialog_;
            }
        }

        /// <summary>
        /// Returns "Flatness Symmetry.&lt;DateTimeFileName&gt;&lt;ext&gt;" whatever the data holds.
        /// Only the non-null branch passes through ValidFileName.
        /// </summary>
        public static string FlatnessSymmetryDataFileNameDefault(FlatnessSymmetryData FlatnessSymmetryData)
        {
            IPathManager pm = PathManagerFlatnessSymmetryData;
            return FlatnessSymmetryData == null ? "Flatness Symmetry." + FileDialogs.DateTimeFileName + pm.Ext : ValidFileName("Flatness Symmetry." + FileDialogs.DateTimeFileName + pm.Ext);
        }
 
        /// <summary>
        /// Follows the same creation sequence as the other Assign methods, for the
        /// flatness-symmetry pair.
        /// </summary>
        private static void FlatnessSymmetryDataFileDialogAssign()
        {
            IPathManager pm = PathManagerFlatnessSymmetryData;
            FlatnessSymmetryDataFileSelectionDialog_ = new OpenFileDialog();
            FlatnessSymmetryDataFileSelectionDialog_.DefaultExt = pm.Ext;
            FlatnessSymmetryDataFileSelectionDialog_.InitialDirectory = pm.Directory;
            FlatnessSymmetryDataFileSaveDialog_ = new SaveFileDialog();
            FlatnessSymmetryDataFileSaveDialog_.InitialDirectory = pm.Directory;
            FlatnessSymmetryDataFileSaveDialog_.FileName = FlatnessSymmetryDataFileNameDefault(null);
            FlatnessSymmetryDataFileSelectionDialog_.FileOk += OpenFileDialog_FileOk(FlatnessSymmetryDataFileSelectionDialog_, FlatnessSymmetryDataFileSaveDialog_);
            FlatnessSymmetryDataFileSaveDialog_.FileOk += SaveFileDialog_FileOk(FlatnessSymmetryDataFileSelectionDialog_, FlatnessSymmetryDataFileSaveDialog_);

            FileDialogDataKnown_UpdateToArray();
        }


        private static IPathManager PathManagerMlcData_ = null;
        /// <summary>
        /// Folder "MlcData", environment variable "MlcDataPath" and extension "MLC", built the same
        /// way as the other folder-based managers.
        /// </summary>
        public static IPathManager PathManagerMlcData
        {
            get
            {
                if (PathManagerMlcData_ == null)
                {
                    string strFldr = "MlcData";
                    string Ext = "MLC";
                    PathManagerMlcData_ = new PathManager(Ext, strFldr + "Path", strFldr, strFldr);
                    (PathManagerMlcData_ as PathManager).Filter = "MLC data (*." + Ext + ")|*." + Ext + "|All files (*.*)|*.*";
                }
                return PathManagerMlcData_;
            }
        }

        private static OpenFileDialog MlcDataFileSelectionDialog_ = null;
        /// <summary>
        /// Creates the MLC pair on first read and resets title, filter, selection and the existence
        /// check on each read.
        /// </summary>
        public static OpenFileDialog MlcDataFileSelectionDialog
        {
            get
            {
                if (MlcDataFileSelectionDialog_ == null) MlcDataFileDialogAssign();
                MlcDataFileSelectionDialog_.CheckFileExists = true;
                MlcDataFileSelectionDialog_.Multiselect = false;
                MlcDataFileSelectionDialog_.Title = "Load MLC Data";
                MlcDataFileSelectionDialog_.Filter = PathManagerMlcData.Filter;
                return MlcDataFileSelectionDialog_;
            }
        }

        private static SaveFileDialog MlcDataFileSaveDialog_ = null;
        public static SaveFileDialog MlcDataFileSaveDialog
        {
            get
            {
                if (MlcDataFileSaveDialog_ == null) MlcDataFileDialogAssign();
                MlcDataFileSaveDialog_.Title = "Save MLC Data";
                MlcDataFileSaveDialog_.Filter = PathManagerMlcData.Filter;
                return MlcDataFileSaveDialog_;
            }
        }

        /// <summary>
        /// A null argument gives "MLC.&lt;DateTimeFileName&gt;&lt;ext&gt;". Otherwise the trimmed
        /// data name replaces "MLC" and the result is sanitized, so a non-null MlcData needs a
        /// non-null Name.
        /// </summary>
        public static string MlcDataFileNameDefault(MlcData MlcData)
        {
            IPathManager pm = PathManagerMlcData;
            return MlcData == null ? "MLC." + FileDialogs.DateTimeFileName + pm.Ext : ValidFileName(MlcData.Name.Trim() + "." + FileDialogs.DateTimeFileName + pm.Ext);
        }
 
        /// <summary>
        /// Follows the same creation sequence for the MLC pair, ending with the pending-state
        /// update.
        /// </summary>
        private static void MlcDataFileDialogAssign()
        {
            IPathManager pm = PathManagerMlcData;
            MlcDataFileSelectionDialog_ = new OpenFileDialog();
            MlcDataFileSelectionDialog_.DefaultExt = pm.Ext;
            MlcDataFileSelectionDialog_.InitialDirectory = pm.Directory;
            MlcDataFileSaveDialog_ = new SaveFileDialog();
            MlcDataFileSaveDialog_.InitialDirectory = pm.Directory;
            MlcDataFileSaveDialog_.FileName = MlcDataFileNameDefault(null);
            MlcDataFileSelectionDialog_.FileOk += OpenFileDialog_FileOk(MlcDataFileSelectionDialog_, MlcDataFileSaveDialog_);
            MlcDataFileSaveDialog_.FileOk += SaveFileDialog_FileOk(MlcDataFileSelectionDialog_, MlcDataFileSaveDialog_);

            FileDialogDataKnown_UpdateToArray();
        }


        private static IPathManager PathManagerPicketFenceData_ = null;
        /// <summary>
        /// Folder "PicketFenceData" with extension "pfd"; the environment variable name is the
        /// folder name plus "Path".
        /// </summary>
        public static IPathManager PathManagerPicketFenceData
        {
            get
            {
                if (PathManagerPicketFenceData_ == null)
                {
                    string strFldr = "PicketFenceData";
                    string Ext = "pfd";
                    PathManagerPicketFenceData_ = new PathManager(Ext, strFldr + "Path", strFldr, strFldr);
                    (PathManagerPicketFenceData_ as PathManager).Filter = "Picket fence data (*." + Ext + ")|*." + Ext + "|All files (*.*)|*.*";
                }
                return PathManagerPicketFenceData_;
            }
        }

        private static OpenFileDialog PicketFenceDataFileSelectionDialog_ = null;
        /// <summary>
        /// Creates the picket fence pair on first read and resets its settings on each read.
        /// </summary>
        public static OpenFileDialog PicketFenceDataFileSelectionDialog 
        {
            get 
            {
                if (PicketFenceDataFileSelectionDialog_ == null) PicketFenceDataFileDialogAssign();
                PicketFenceDataFileSelectionDialog_.CheckFileExists = true;
                PicketFenceDataFileSelectionDialog_.Multiselect = false;
                PicketFenceDataFileSelectionDialog_.Title = "Load Picket Fence Data";
                PicketFenceDataFileSelectionDialog_.Filter = PathManagerPicketFenceData.Filter;
                return PicketFenceDataFileSelectionDialog_;
            }
        }

        private static SaveFileDialog PicketFenceDataFileSaveDialog_ = null;
        public static SaveFileDialog PicketFenceDataFileSaveDialog
        {
            get
            {
                if (PicketFenceDataFileSaveDialog_ == null) PicketFenceDataFileDialogAssign();
                PicketFenceDataFileSaveDialog_.Title = "Save Picket Fence Data";
                PicketFenceDataFileSaveDialog_.Filter = PathManagerPicketFenceData.Filter;
                return PicketFenceDataFileSaveDialog_;
            }
        }

        /// <summary>
        /// A null argument gives "Picket Fence.&lt;DateTimeFileName&gt;&lt;ext&gt;". Otherwise the
        /// trimmed BitmapManagedName is inserted after the prefix, so an image name " scan 1 "
        /// yields "Picket Fence.scan 1.&lt;DateTimeFileName&gt;&lt;ext&gt;", which is then
        /// sanitized.
        /// </summary>
        public static string PicketFenceDataFileNameDefault(PicketFenceData PicketFenceData)
        {
            IPathManager pm = PathManagerPicketFenceData;
            return PicketFenceData == null ? "Picket Fence." + FileDialogs.DateTimeFileName + pm.Ext : ValidFileName("Picket Fence." + PicketFenceData.BitmapManagedName.Trim() + "." + FileDialogs.DateTimeFileName + pm.Ext);
        }
 
        /// <summary>
        /// Follows the same creation sequence for the picket fence pair.
        /// </summary>
        private static void PicketFenceDataFileDialogAssign()
        {
            IPathManager pm = PathManagerPicketFenceData;
            PicketFenceDataFileSelectionDialog_ = new OpenFileDialog();
            PicketFenceDataFileSelectionDialog_.DefaultExt = pm.Ext;
            PicketFenceDataFileSelectionDialog_.InitialDirectory = pm.Directory;
            PicketFenceDataFileSaveDialog_ = new SaveFileDialog();
            PicketFenceDataFileSaveDialog_.InitialDirectory = pm.Directory;
            PicketFenceDataFileSaveDialog_.FileName = PicketFenceDataFileNameDefault(null);
            PicketFenceDataFileSelectionDialog_.FileOk += OpenFileDialog_FileOk(PicketFenceDataFileSelectionDialog_, PicketFenceDataFileSaveDialog_);
            PicketFenceDataFileSaveDialog_.FileOk += SaveFileDialog_FileOk(PicketFenceDataFileSelectionDialog_, PicketFenceDataFileSaveDialog_);
            FileDialogDataKnown_UpdateToArray();
        }

        private static IPathManager PathManagerStarShotData_ = null;
        /// <summary>
        /// Folder "StarShotData" with extension "ssd". The filter label spells the extension
        /// literally, while the pattern uses Ext.
        /// </summary>
        public static IPathManager PathManagerStarShotData 
        {
            get 
            {
                if (PathManagerStarShotData_ == null)
                {
                    string strFldr = "StarShotData";
                    string Ext = "ssd";
                    PathManagerStarShotData_ = new PathManager(Ext, strFldr + "Path", strFldr, strFldr);
                    (PathManagerStarShotData_ as PathManager).Filter = "Star shot data (*.ssd)|*." + Ext + "|All files (*.*)|*.*";
                }
                return PathManagerStarShotData_;
            }
        }

        private static OpenFileDialog StarShotDataFileSelectionDialog_ = null;
        /// <summary>
        /// Creates the star shot pair on first read and resets its settings on each read.
        /// </summary>
        public static OpenFileDialog StarShotDataFileSelectionDialog 
        {
            get 
            {
                if (StarShotDataFileSelectionDialog_ == null) StarShotDataFileDialogAssign();
                StarShotDataFileSelectionDialog_.CheckFileExists = true;
                StarShotDataFileSelectionDialog_.Multiselect = false;
                StarShotDataFileSelectionDialog_.Title = "Load Star Shot Data";
                StarShotDataFileSelectionDialog_.Filter = PathManagerStarShotData.Filter;
                return StarShotDataFileSelectionDialog_;
            }
        }

        private static SaveFileDialog StarShotDataFileSaveDialog_ = null;
        public static SaveFileDialog StarShotDataFileSaveDialog
        {
            get
            {
                if (StarShotDataFileSaveDialog_ == null) StarShotDataFileDialogAssign();
                StarShotDataFileSaveDialog_.Title = "Save Star Shot Data";
                StarShotDataFileSaveDialog_.Filter = PathManagerStarShotData.Filter;
                return StarShotDataFileSaveDialog_;
            }
        }

        /// <summary>
        /// A null argument gives the prefix "SSD.", and any data object gives "StarShot."; none of
        /// the object's own fields are used.
        /// </summary>
        public static string StarShotDataFileNameDefault(StarShotData StarShotData)
        {
            IPathManager pm = PathManagerStarShotData;
            return StarShotData == null ? "SSD." + FileDialogs.DateTimeFileName + pm.Ext : ValidFileName("StarShot." + FileDialogs.DateTimeFileName + pm.Ext);
        }

        /// <summary>
        /// Follows the same creation sequence for the star shot pair.
        /// </summary>
        private static void StarShotDataFileDialogAssign()
        {
            IPathManager pm = PathManagerStarShotData;
            StarShotDataFileSelectionDialog_ = new OpenFileDialog();
            StarShotDataFileSelectionDialog_.DefaultExt = pm.Ext;
            StarShotDataFileSelectionDialog_.InitialDirectory = pm.Directory;
            StarShotDataFileSaveDialog_ = new SaveFileDialog();
            StarShotDataFileSaveDialog_.InitialDirectory = pm.Directory;
            StarShotDataFileSaveDialog_.FileName = StarShotDataFileNameDefault(null);
            StarShotDataFileSelectionDialog_.FileOk += OpenFileDialog_FileOk(StarShotDataFileSelectionDialog_, StarShotDataFileSaveDialog_);
            StarShotDataFileSaveDialog_.FileOk += SaveFileDialog_FileOk(StarShotDataFileSelectionDialog_, StarShotDataFileSaveDialog_);

            FileDialogDataKnown_UpdateToArray();
        }

        private static IPathManager PathManagerTreatmentCase_ = null;
        /// <summary>
        /// Folder "TreatmentCases" with extension "Case".
        /// </summary>
        public static IPathManager PathManagerTreatmentCase
        {
            get
            {
                if (PathManagerTreatmentCase_ == null)
                {
                    string strFldr = "TreatmentCases";
                    string Ext = "Case";
                    PathManagerTreatmentCase_ = new PathManager(Ext, strFldr + "Path", strFldr, strFldr);
                    (PathManagerTreatmentCase_ as PathManager).Filter = "Treatment cases (*." + Ext + ")|*." + Ext + "|All files (*.*)|*.*";
                }
                return PathManagerTreatmentCase_;
            }
        }

        private static OpenFileDialog TreatmentCaseFileSelectionDialog_ = null;
        /// <summary>
        /// Creates the treatment case pair on first read and resets its settings on each read.
        /// </summary>
        public static OpenFileDialog TreatmentCaseFileSelectionDialog 
        {
            get 
            {
                if (TreatmentCaseFileSelectionDialog_ == null) TreatmentCaseFileDialogAssign();
                TreatmentCaseFileSelectionDialog_.CheckFileExists = true;
                TreatmentCaseFileSelectionDialog_.Multiselect = false;
                TreatmentCaseFileSelectionDialog_.Title = "Load Treatment Case";
                TreatmentCaseFileSelectionDialog_.Filter = PathManagerTreatmentCase.Filter;
                return TreatmentCaseFileSelectionDialog_;
            }
        }

        private static SaveFileDialog TreatmentCaseFileSaveDialog_ = null;
        public static SaveFileDialog TreatmentCaseFileSaveDialog 
        {
            get 
            {
                if (TreatmentCaseFileSaveDialog_ == null) TreatmentCaseFileDialogAssign();
                TreatmentCaseFileSaveDialog_.Title = "Save Treatment Case";
                TreatmentCaseFileSaveDialog_.Filter = PathManagerTreatmentCase.Filter;
                return TreatmentCaseFileSaveDialog_;

            }
        }

        /// <summary>
        /// Picks a name from the case header in three tiers. No case gives
        /// "Case.&lt;DateTimeFileName&gt;&lt;ext&gt;". A header whose patient Id is a null value
        /// gives "Case..." when the whole header is null-valued and
        /// "anonymous.&lt;site&gt;.&lt;guid&gt;&lt;ext&gt;" otherwise. A real Id gives
        /// "&lt;last&gt;.&lt;first&gt;.&lt;site&gt;.&lt;created as yyyy-MM-dd&gt;&lt;ext&gt;" with
        /// each part trimmed. Only the no-case branch skips ValidFileName.
        /// </summary>
        public static string TreatmentCaseFileNameDefault(ITreatmentCase TreatmentCase)
        {
            IPathManager pm = PathManagerTreatmentCase;
            if (TreatmentCase == null) return "Case." + FileDialogs.DateTimeFileName + pm.Ext;

          else
            {
                // Header members are dereferenced directly, so a non-null case needs a non-null
                // Header, and the named branch needs non-null name and site strings.
                TreatmentCaseHeader tch = TreatmentCase.Header;

                if (TreatmentHeader.IsNullValue(tch.Id))
                {
                    if (TreatmentCaseHeader.IsNullValue(tch))
                        return ValidFileName("Case." + FileDialogs.DateTimeFileName + pm.Ext);
                    else
                        return ValidFileName("anonymous." + tch.Site.Trim() + "." + tch.Guid.ToString() + pm.Ext);
                }

                return ValidFileName(tch.Id.PatientLastName.Trim() + "." + tch.Id.PatientFirstName.Trim() + "." + tch.Site.Trim() + "." + tch.Created.ToString("yyyy-MM-dd") + pm.Ext);
            }
        }
 
        /// <summary>
        /// Follows the same creation sequence for the treatment case pair.
        /// </summary>
        private static void TreatmentCaseFileDialogAssign()
        {
            IPathManager pm = PathManagerTreatmentCase;
            TreatmentCaseFileSelectionDialog_ = new OpenFileDialog();
            TreatmentCaseFileSelectionDialog_.DefaultExt = pm.Ext;
            TreatmentCaseFileSelectionDialog_.InitialDirectory = pm.Directory;
            TreatmentCaseFileSaveDialog_ = new SaveFileDialog();
            TreatmentCaseFileSaveDialog_.InitialDirectory = pm.Directory;
            TreatmentCaseFileSaveDialog_.FileName = TreatmentCaseFileNameDefault(null);
            TreatmentCaseFileSelectionDialog_.FileOk += OpenFileDialog_FileOk(TreatmentCaseFileSelectionDialog_, TreatmentCaseFileSaveDialog_);
            TreatmentCaseFileSaveDialog_.FileOk += SaveFileDialog_FileOk(TreatmentCaseFileSelectionDialog_, TreatmentCaseFileSaveDialog_);

            FileDialogDataKnown_UpdateToArray();
        }

        private static IPathManager PathManagerTreatmentCaseTemplateColl_ = null;
        /// <summary>
        /// This manager has its own folder, "TreatmentCaseTemplateColls", but the same "Case"
        /// extension and filter text as treatment cases, so each dialog's filter matches both kinds
        /// of file.
        /// </summary>
        public static IPathManager PathManagerTreatmentCaseTemplateColl
        {
            get
            {
                if (PathManagerTreatmentCaseTemplateColl_ == null)
                {
                    string strFldr = "TreatmentCaseTemplateColls";
                    string Ext = "Case";
                    PathManagerTreatmentCaseTemplateColl_ = new PathManager(Ext, strFldr + "Path", strFldr, strFldr);
                    (PathManagerTreatmentCaseTemplateColl_ as PathManager).Filter = "Treatment cases (*." + Ext + ")|*." + Ext + "|All files (*.*)|*.*";
                }
                return PathManagerTreatmentCaseTemplateColl_;
            }
        }

        private static OpenFileDialog TreatmentCaseTemplateCollFileSelectionDialog_ = null;
        /// <summary>
        /// Creates the template collection pair on first read and resets its settings on each read.
        /// </summary>
        public static OpenFileDialog TreatmentCaseTemplateCollFileSelectionDialog
        {
            get
            {
                if (TreatmentCaseTemplateCollFileSelectionDialog_ == null) TreatmentCaseTemplateCollFileDialogAssign();
                TreatmentCaseTemplateCollFileSelectionDialog_.CheckFileExists = true;
                TreatmentCaseTemplateCollFileSelectionDialog_.Multiselect = false;
                TreatmentCaseTemplateCollFileSelectionDialog_.Title = "Load Treatment Case Template Coillection";
                TreatmentCaseTemplateCollFileSelectionDialog_.Filter = PathManagerTreatmentCaseTemplateColl.Filter;
                return TreatmentCaseTemplateCollFileSelectionDialog_;
            }
        }

        private static SaveFileDialog TreatmentCaseTemplateCollFileSaveDialog_ = null;
        public static SaveFileDialog TreatmentCaseTemplateCollFileSaveDialog
        {
            get
            {
                if (TreatmentCaseTemplateCollFileSaveDialog_ == null) TreatmentCaseTemplateCollFileDialogAssign();
                TreatmentCaseTemplateCollFileSaveDialog_.Title = "Save Treatment Case Template Collection";
                TreatmentCaseTemplateCollFileSaveDialog_.Filter = PathManagerTreatmentCaseTemplateColl.Filter;
                return TreatmentCaseTemplateCollFileSaveDialog_;

            }
        }

        /// <summary>
        /// Uses the same naming tiers as TreatmentCaseFileNameDefault, except that the no-case
        /// result also passes through ValidFileName.
        /// </summary>
        public static string TreatmentCaseTemplateCollFileNameDefault(ITreatmentCase TreatmentCase)
        {
            IPathManager pm = PathManagerTreatmentCaseTemplateColl;


            if (TreatmentCase == null) return ValidFileName("Case." + FileDialogs.DateTimeFileName + pm.Ext);
            else
            { 
                TreatmentCaseHeader tch = TreatmentCase.Header;

                if (TreatmentHeader.IsNullValue(tch.Id))
                {
                    if (TreatmentCaseHeader.IsNullValue(tch))
                    {
                        return ValidFileName("Case." + FileDialogs.DateTimeFileName + pm.Ext);
                    }
                    else
                        return ValidFileName("anonymous." + tch.Site.Trim() + "." + tch.Guid.ToString() + pm.Ext);
                }

                return ValidFileName(tch.Id.PatientLastName.Trim() + "." + tch.Id.PatientFirstName.Trim() + "." + tch.Site.Trim() + "." + tch.Created.ToString("yyyy-MM-dd") + pm.Ext);
            }
        }
 
        /// <summary>
        /// Follows the same creation sequence for the template collection pair.
        /// </summary>
        private static void TreatmentCaseTemplateCollFileDialogAssign()
        {
            IPathManager pm = PathManagerTreatmentCaseTemplateColl;
            TreatmentCaseTemplateCollFileSelectionDialog_ = new OpenFileDialog();
            TreatmentCaseTemplateCollFileSelectionDialog_.DefaultExt = pm.Ext;
            TreatmentCaseTemplateCollFileSelectionDialog_.InitialDirectory = pm.Directory;
            TreatmentCaseTemplateCollFileSaveDialog_ = new SaveFileDialog();
            TreatmentCaseTemplateCollFileSaveDialog_.InitialDirectory = pm.Directory;
            TreatmentCaseTemplateCollFileSaveDialog_.FileName = TreatmentCaseTemplateCollFileNameDefault(null);
            TreatmentCaseTemplateCollFileSelectionDialog_.FileOk += OpenFileDialog_FileOk(TreatmentCaseTemplateCollFileSelectionDialog_, TreatmentCaseTemplateCollFileSaveDialog_);
            TreatmentCaseTemplateCollFileSaveDialog_.FileOk += SaveFileDialog_FileOk(TreatmentCaseTemplateCollFileSelectionDialog_, TreatmentCaseTemplateCollFileSaveDialog_);

            FileDialogDataKnown_UpdateToArray();
        }

        private static IPathManager PathManagerTreatmentObject_ = null;
        /// <summary>
        /// Folder "CaseData" with extension "CaseObj". The filter is built from the manager's Ext
        /// property rather than the local string, so it shows whatever form PathManager gives the
        /// extension.
        /// </summary>
        public static IPathManager PathManagerTreatmentObject 
        {
            get 
            {
                if (PathManagerTreatmentObject_ == null) 
                {
                    string strFldr = "CaseData";
                    string Ext = "CaseObj";
                    PathManagerTreatmentObject_ = new PathManager(Ext, strFldr + "Path", strFldr, strFldr);
                    (PathManagerTreatmentObject_ as PathManager).Filter = "Case objects (*" + PathManagerTreatmentObject_.Ext + ")|*" + PathManagerTreatmentObject_.Ext + "|All files (*.*)|*.*";
                }
                return PathManagerTreatmentObject_;
            }
        }

        private static OpenFileDialog TreatmentObjectFileSelectionDialog_ = null;
        /// <summary>
        /// Creates the treatment object pair on first read and resets its settings on each read.
        /// </summary>
        public static OpenFileDialog TreatmentObjectFileSelectionDialog 
        {
            get 
            {
                if (TreatmentObjectFileSelectionDialog_ == null) TreatmentObjectFileDialogAssign();
                TreatmentObjectFileSelectionDialog_.CheckFileExists = true;
                TreatmentObjectFileSelectionDialog_.Multiselect = false;
                TreatmentObjectFileSelectionDialog_.Title = "Load Treatment Object";
                TreatmentObjectFileSelectionDialog_.Filter = PathManagerTreatmentObject.Filter;
                return TreatmentObjectFileSelectionDialog_;
            }
        }

        private static SaveFileDialog TreatmentObjectFileSaveDialog_ = null;
        public static SaveFileDialog TreatmentObjectFileSaveDialog 
        {
            get 
            {
                if (TreatmentObjectFileSaveDialog_ == null) TreatmentObjectFileDialogAssign();
                TreatmentObjectFileSaveDialog_.Title = "Save Treatment Object";
                TreatmentObjectFileSaveDialog_.Filter = PathManagerTreatmentObject.Filter;
                return TreatmentObjectFileSaveDialog_;
            }
        }

        public static string TreatmentObjectFileNameDefault(ITreatmentObject TreatmentObject)
        {
            IPathManager pm = PathManagerTreatmentObject;
            // Chooses the base name by priority: "TreatmentObject" for null, else the trimmed Name
            // when it is not blank, else the display name of the object's runtime type.
            string strDef = TreatmentObject == null ? "TreatmentObject" : TreatmentObject.Name.IsNullOrTrimmedEmpty() == false ? TreatmentObject.Name.Trim() : TreatmentObject.GetType().DisplayName();
            return ValidFileName(strDef + "." + FileDialogs.DateTimeFileName + PathManagerTreatmentObject.Ext);
        }

        /// <summary>
        /// Follows the same creation sequence for the treatment object pair, then applies any
        /// pending stored state.
        /// </summary>
        private static void TreatmentObjectFileDialogAssign()
        {
            IPathManager pm = PathManagerTreatmentObject;
            TreatmentObjectFileSelectionDialog_ = new OpenFileDialog();
            TreatmentObjectFileSelectionDialog_.DefaultExt = pm.Ext;
            TreatmentObjectFileSelectionDialog_.InitialDirectory = pm.Directory;
            TreatmentObjectFileSaveDialog_ = new SaveFileDialog();
            TreatmentObjectFileSaveDialog_.InitialDirectory = pm.Directory;
            TreatmentObjectFileSaveDialog_.FileName = TreatmentObjectFileNameDefault(null);
            TreatmentObjectFileSelectionDialog_.FileOk += OpenFileDialog_FileOk(TreatmentObjectFileSelectionDialog_, TreatmentObjectFileSaveDialog_);
            TreatmentObjectFileSaveDialog_.FileOk += SaveFileDialog_FileOk(TreatmentObjectFileSelectionDialog_, TreatmentObjectFileSaveDialog_);

            FileDialogDataKnown_UpdateToArray();
        }
 
    }
}
