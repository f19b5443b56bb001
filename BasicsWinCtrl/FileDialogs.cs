/*
 * Keeps the program's file open and save dialogs as static dialogs built on first use. Each pair
 * takes its filter, start folder and default extension from a shared path manager. On creation,
 * Assign wires FileOk handlers so a file chosen in either dialog of a pair sets the start folder
 * of both. ApplyKnown then copies in any state read earlier from the configuration. GetObjectData
 * stores every dialog by a fixed string id as FileDialogData records, and SetObjectData reads them
 * back, applying them at once to existing dialogs while later ones pick them up on creation.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// The program's shared open and save dialogs and the path managers that give their folders.
    /// A dialog keeps the folder the user last took a file from, and the folders of all dialogs
    /// are kept with the configuration (GetObjectData/SetObjectData), together with those of the
    /// dialogs of other classes that hook into GetObjectDataInvoked/SetObjectDataInvoked.
    /// </summary>
    public static class FileDialogs
    {
        #region FileDialogData
        /// <summary>
        /// The remembered state of one dialog: its folder, file name and filter.
        /// </summary>
        public class FileDialogData : IRecurSerializable
        {
            public FileDialogData() { }
            /// <summary>
            /// The key that ties a record to a dialog; ApplyKnown and DialogsData look records up
            /// by it and take the first match.
            /// </summary>
            public string Id { get; set; }
            public string InitialDirectory { get; set; }
            public string FileName { get; set; }
            /// <summary>
            /// FileDialog.FilterIndex is 1-based, so the default selects the first filter pair;
            /// CopyTo skips values of 0 or below and the dialog keeps its own index.
            /// </summary>
            public int FilterIndex { get; set; } = 1;

            /// <summary>
            /// Gives the dialog the remembered folder (if it still exists), file name and filter.
            /// </summary>
            public void CopyTo(FileDialog Dialog)
            {
                if (Dialog == null) return;
                // A folder deleted since it was stored is skipped, so the dialog keeps the start
                // folder it already had, e.g. the path manager's.
                if (!string.IsNullOrEmpty(InitialDirectory) && Directory.Exists(InitialDirectory)) Dialog.InitialDirectory = InitialDirectory;
                // Only the name part is given, e.g. a stored "C:\scans\a.tif" becomes "a.tif"; the
                // folder comes from InitialDirectory above.
                if (!string.IsNullOrEmpty(FileName)) Dialog.FileName = Path.GetFileName(FileName);
                if (FilterIndex > 0) Dialog.FilterIndex = FilterIndex;
            }

            /// <summary>
            /// Written under key 0 but only read and discarded by SetObjectData.
            /// </summary>
            private const int ClassVersion = 0;
            public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
            {
                // With prefix "X" the keys are "X_0" to "X_4"; SetObjectData must read them under
                // the same numbers and types.
                prefix += "_";
                info.AddValue(prefix + 0, ClassVersion);
                info.AddValue(prefix + 1, Id);
                info.AddValue(prefix + 2, InitialDirectory);
                info.AddValue(prefix + 3, FileName);
                info.AddValue(prefix + 4, FilterIndex);
            }
            public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
            {
                prefix += "_";
                // The stored version is read and not used.
                info.GetInt32(prefix + 0);
                Id = info.GetString(prefix + 1);
                InitialDirectory = info.GetString(prefix + 2);
                FileName = info.GetString(prefix + 3);
                FilterIndex = info.GetInt32(prefix + 4);
            }
        }

        /// <summary>
        /// The state of the dialog under the id.
        /// </summary>
        public static FileDialogData ToFileDialogData(this FileDialog Dialog, string Id)
        {
            // A rooted file name gives its own folder, e.g. "D:\scans\a.tif" stores "D:\scans"; a
            // bare or empty name falls back to the dialog's InitialDirectory.
            return new FileDialogData()
            {
                Id = Id,
                InitialDirectory = !string.IsNullOrEmpty(Dialog.FileName) && Path.IsPathRooted(Dialog.FileName) ? Path.GetDirectoryName(Dialog.FileName) : Dialog.InitialDirectory,
                FileName = Dialog.FileName,
                FilterIndex = Dialog.FilterIndex,
            };
        }
        #endregion FileDialogData

        #region Names
        /// <summary>
        /// The present time as part of a file name.
        /// </summary>
        public static string DateTimeFileName => DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
        /// <summary>
        /// Stem of the file a control reads at start (e.g. the default report template).
        /// </summary>
        public const string AutoLoadFileNameWithoutExtension = "AutoLoad";
        #endregion Names

        #region Path managers
        /// <summary>
        /// Passed to all four path managers below.
        /// </summary>
        private const string EnvironmentVariable = "FilmQaPath";
        private const string DirectoryShared = "FilmQA";

        /// <summary>
        /// Built on the first read of PathManagerBitmap and never reset in this class.
        /// </summary>
        private static PathManager PathManagerBitmap_;
        /// <summary>
        /// Folders of the image files.
        /// </summary>
        public static IPathManager PathManagerBitmap
        {
            get
            {
                if (PathManagerBitmap_ == null)
                    PathManagerBitmap_ = new PathManager("tif", EnvironmentVariable, "Images", DirectoryShared) { Filter = BitmapFilter };
                return PathManagerBitmap_;
            }
        }
        /// <summary>
        /// The image path manager as PathManager, whose folders the other kinds of files share.
        /// </summary>
        public static IPathManager PathManagerBitmapManaged => PathManagerBitmap;

        /// <summary>
        /// Pairs of description and pattern split by "|": index 1 shows every listed image type
        /// together, index 2 all files.
        /// </summary>
        private const string BitmapFilter = "Images (*.tif;*.tiff;*.png;*.bmp;*.jpg;*.gif;*.fit;*.fits;*.dcm)|*.tif;*.tiff;*.png;*.bmp;*.jpg;*.gif;*.fit;*.fits;*.dcm|All files (*.*)|*.*";

        private static PathManager PathManagerDocument_;
        /// <summary>
        /// Folders of the written reports.
        /// </summary>
        public static IPathManager PathManagerDocument
        {
            get
            {
                if (PathManagerDocument_ == null)
                    PathManagerDocument_ = new PathManager("pdf", EnvironmentVariable, "Documents", DirectoryShared) { Filter = "PDF document (*.pdf)|*.pdf|Bitmap (*.bmp)|*.bmp|All files (*.*)|*.*" };
                return PathManagerDocument_;
            }
        }
        private static PathManager PathManagerDocumentorCmp_;
        /// <summary>
        /// Folders of the dose to plan comparison report templates.
        /// </summary>
        public static IPathManager PathManagerDocumentorCmp
        {
            get
            {
                // The Cmp and Ssd managers pass the same "Templates" argument and differ only in
                // extension and filter.
                if (PathManagerDocumentorCmp_ == null)
                    PathManagerDocumentorCmp_ = new PathManager("cmp", EnvironmentVariable, "Templates", DirectoryShared) { Filter = "Comparison report template (*.cmp)|*.cmp|All files (*.*)|*.*" };
                return PathManagerDocumentorCmp_;
            }
        }
        private static PathManager PathManagerDocumentorSsd_;
        /// <summary>
        /// Folders of the report templates of the physics QA reports.
        /// </summary>
        public static IPathManager PathManagerDocumentorSsd
        {
            get
            {
                if (PathManagerDocumentorSsd_ == null)
                    PathManagerDocumentorSsd_ = new PathManager("ssd", EnvironmentVariable, "Templates", DirectoryShared) { Filter = "Report template (*.ssd)|*.ssd|All files (*.*)|*.*" };
                return PathManagerDocumentorSsd_;
            }
        }
        #endregion Path managers

        #region Dialogs
        /// <summary>
        /// Null until their getter is first read; DialogsData and SetObjectData treat null as a
        /// dialog not created yet.
        /// </summary>
        private static OpenFileDialog BitmapFileSelectionDialog_, DocumentorCmpFileSelectionDialog_, DocumentorSsdFileSelectionDialog_, DicomFileSelectionDialog_;
        private static SaveFileDialog BitmapFileSaveDialog_, DocumentFileSaveDialog_, DocumentorCmpFileSaveDialog_, DocumentorSsdFileSaveDialog_;

        private static void Assign(ref OpenFileDialog Open, ref SaveFileDialog Save, string IdOpen, string IdSave, IPathManager PathManager)
        {
            // The open dialog is always made new, while the save dialog is made only when the
            // caller's reference is null; only opening requires the chosen file to exist.
            Open = new OpenFileDialog() { Filter = PathManager.Filter, InitialDirectory = PathManager.Directory, DefaultExt = PathManager.Ext.TrimStart('.'), CheckFileExists = true };
            Save = Save ?? new SaveFileDialog() { Filter = PathManager.Filter, InitialDirectory = PathManager.Directory, DefaultExt = PathManager.Ext.TrimStart('.') };
            // Both handlers capture both dialogs, so a file chosen in either one moves the start
            // folder of the pair.
            Open.FileOk += OpenFileDialog_FileOk(Open, Save);
            Save.FileOk += SaveFileDialog_FileOk(Open, Save);
            // Runs after the path manager's folder is set, so a remembered folder, name and filter
            // override it.
            ApplyKnown(IdOpen, Open);
            ApplyKnown(IdSave, Save);
        }

        public static OpenFileDialog BitmapFileSelectionDialog
        {
            get
            {
                // One Assign call builds both dialogs of the pair, so whichever getter runs first
                // leaves the other's field set.
                if (BitmapFileSelectionDialog_ == null) Assign(ref BitmapFileSelectionDialog_, ref BitmapFileSaveDialog_, "BitmapLoad", "BitmapSave", PathManagerBitmap);
                // The title is set on every read, so a title changed by a caller lasts only until
                // the next read.
                BitmapFileSelectionDialog_.Title = "Open image";
                return BitmapFileSelectionDialog_;
            }
        }
        public static SaveFileDialog BitmapFileSaveDialog
        {
            get
            {
                if (BitmapFileSaveDialog_ == null) Assign(ref BitmapFileSelectionDialog_, ref BitmapFileSaveDialog_, "BitmapLoad", "BitmapSave", PathManagerBitmap);
                BitmapFileSaveDialog_.Title = "Save image";
                return BitmapFileSaveDialog_;
            }
        }
        public static OpenFileDialog DicomFileSelectionDialog
        {
            get
            {
                if (DicomFileSelectionDialog_ == null)
                {
                    // Assign replaces this null with a save dialog that only this local and the
                    // open dialog's handler hold; ApplyKnown skips it because its id is null.
                    SaveFileDialog none = null;
                    Assign(ref DicomFileSelectionDialog_, ref none, "DicomLoad", null, PathManagerBitmap);
                    // Set after Assign, so a FilterIndex restored there stays and now indexes into
                    // this DICOM filter.
                    DicomFileSelectionDialog_.Filter = "DICOM (*.dcm)|*.dcm|All files (*.*)|*.*";
                }
                DicomFileSelectionDialog_.Title = "Open DICOM file";
                return DicomFileSelectionDialog_;
            }
        }
        public static SaveFileDialog DocumentFileSaveDialog
        {
            get
            {
                if (DocumentFileSaveDialog_ == null)
                {
                    OpenFileDialog none = null;
                    // Report saving has no open partner, so the dialog is built here with a fixed
                    // "pdf" extension instead of through Assign.
                    DocumentFileSaveDialog_ = new SaveFileDialog() { Filter = PathManagerDocument.Filter, InitialDirectory = PathManagerDocument.Directory, DefaultExt = "pdf" };
                    // The null open dialog is skipped by RememberFolder, so only this dialog's
                    // folder is updated.
                    DocumentFileSaveDialog_.FileOk += SaveFileDialog_FileOk(none, DocumentFileSaveDialog_);
                    ApplyKnown("DocumentSave", DocumentFileSaveDialog_);
                }
                DocumentFileSaveDialog_.Title = "Save report";
                return DocumentFileSaveDialog_;
            }
        }
        public static OpenFileDialog DocumentorCmpFileSelectionDialog
        {
            get
            {
                if (DocumentorCmpFileSelectionDialog_ == null) Assign(ref DocumentorCmpFileSelectionDialog_, ref DocumentorCmpFileSaveDialog_, "DocumentorCmpLoad", "DocumentorCmpSave", PathManagerDocumentorCmp);
                DocumentorCmpFileSelectionDialog_.Title = "Open report template";
                return DocumentorCmpFileSelectionDialog_;
            }
        }
        public static SaveFileDialog DocumentorCmpFileSaveDialog
        {
            get
            {
                if (DocumentorCmpFileSaveDialog_ == null) Assign(ref DocumentorCmpFileSelectionDialog_, ref DocumentorCmpFileSaveDialog_, "DocumentorCmpLoad", "DocumentorCmpSave", PathManagerDocumentorCmp);
                DocumentorCmpFileSaveDialog_.Title = "Save report template";
                return DocumentorCmpFileSaveDialog_;
            }
        }
        public static OpenFileDialog DocumentorSsdFileSelectionDialog
        {
            get
            {
                if (DocumentorSsdFileSelectionDialog_ == null) Assign(ref DocumentorSsdFileSelectionDialog_, ref DocumentorSsdFileSaveDialog_, "DocumentorSsdLoad", "DocumentorSsdSave", PathManagerDocumentorSsd);
                DocumentorSsdFileSelectionDialog_.Title = "Open report template";
                return DocumentorSsdFileSelectionDialog_;
            }
        }
        public static SaveFileDialog DocumentorSsdFileSaveDialog
        {
            get
            {
                if (DocumentorSsdFileSaveDialog_ == null) Assign(ref DocumentorSsdFileSelectionDialog_, ref DocumentorSsdFileSaveDialog_, "DocumentorSsdLoad", "DocumentorSsdSave", PathManagerDocumentorSsd);
                DocumentorSsdFileSaveDialog_.Title = "Save report template";
                return DocumentorSsdFileSaveDialog_;
            }
        }

        /// <summary>
        /// On OK of the open dialog, both dialogs of the pair start from the file's folder next
        /// time.
        /// </summary>
        public static CancelEventHandler OpenFileDialog_FileOk(OpenFileDialog OpenFileDialog, SaveFileDialog SaveFileDialog)
        {
            // The sender is cast back; if it is not a FileDialog the name is null and
            // RememberFolder does nothing.
            return (s, e) => RememberFolder((s as FileDialog)?.FileName, OpenFileDialog, SaveFileDialog);
        }
        /// <summary>
        /// Same handling as the open dialog's: a saved file's folder becomes the start folder of
        /// both dialogs.
        /// </summary>
        public static CancelEventHandler SaveFileDialog_FileOk(OpenFileDialog OpenFileDialog, SaveFileDialog SaveFileDialog)
        {
            return (s, e) => RememberFolder((s as FileDialog)?.FileName, OpenFileDialog, SaveFileDialog);
        }
        private static void RememberFolder(string FileName, params FileDialog[] Dialogs)
        {
            // A cancelled or empty choice leaves every start folder as it was.
            if (string.IsNullOrEmpty(FileName)) return;
            // E.g. "D:\reports\r.pdf" gives "D:\reports".
            string dir = Path.GetDirectoryName(FileName);
            // Null entries stand for a missing partner, as for the report save dialog.
            foreach (FileDialog d in Dialogs) if (d != null) d.InitialDirectory = dir;
        }
        #endregion Dialogs

        #region Serialization
        /// <summary>
        /// Empty until SetObjectData replaces the whole array; ApplyKnown and DialogsData read it.
        /// </summary>
        private static FileDialogData[] FileDialogDataKnown_ = new FileDialogData[0];
        private static void ApplyKnown(string Id, FileDialog Dialog)
        {
            if (Id == null) return;
            // The first record with the id wins; with no match the dialog is left unchanged.
            FileDialogData fdd = FileDialogDataKnown_.FirstOrDefault(fx => fx != null && fx.Id == Id);
            fdd?.CopyTo(Dialog);
        }
        private static FileDialogData[] DialogsData()
        {
            // These ids must match those passed to Assign and ApplyKnown in the getters and the
            // list in SetObjectData, or stored state goes to the wrong dialog or is lost.
            var pairs = new[]
            {
                Tuple.Create("BitmapLoad", (FileDialog)BitmapFileSelectionDialog_), Tuple.Create("BitmapSave", (FileDialog)BitmapFileSaveDialog_),
                Tuple.Create("DicomLoad", (FileDialog)DicomFileSelectionDialog_), Tuple.Create("DocumentSave", (FileDialog)DocumentFileSaveDialog_),
                Tuple.Create("DocumentorCmpLoad", (FileDialog)DocumentorCmpFileSelectionDialog_), Tuple.Create("DocumentorCmpSave", (FileDialog)DocumentorCmpFileSaveDialog_),
                Tuple.Create("DocumentorSsdLoad", (FileDialog)DocumentorSsdFileSelectionDialog_), Tuple.Create("DocumentorSsdSave", (FileDialog)DocumentorSsdFileSaveDialog_),
            };
            // A dialog not created yet keeps the data read for it.
            return pairs.Select(px => px.Item2 != null ? px.Item2.ToFileDialogData(px.Item1) : FileDialogDataKnown_.FirstOrDefault(fx => fx != null && fx.Id == px.Item1)).Where(fx => fx != null).ToArray();
        }

        /// <summary>
        /// Raised by GetObjectData so that the dialogs of other classes are stored with these.
        /// </summary>
        public static event RecurSerializable.GetObjectData GetObjectDataInvoked;
        /// <summary>
        /// Raised by SetObjectData so that the dialogs of other classes are restored with these.
        /// </summary>
        public static event RecurSerializable.SetObjectData SetObjectDataInvoked;

        private const int ClassVersion = 0;
        /// <summary>
        /// With prefix "Cfg" the version goes under "Cfg_0" and the dialog records under "Cfg_1".
        /// </summary>
        public static void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, DialogsData());
            // Subscribers get the next key, e.g. "Cfg_2", as their own prefix and add their own
            // "_".
            GetObjectDataInvoked?.Invoke(prefix + 2, info, context);
        }
        public static void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // The stored version is read and not used.
            info.GetInt32(prefix + 0);
            // A missing value or one of another type leaves an empty array, so no dialog gets
            // remembered state.
            FileDialogDataKnown_ = info.GetValue(prefix + 1, typeof(FileDialogData[])) as FileDialogData[] ?? new FileDialogData[0];
            // Dialogs already created are updated now; those still null read FileDialogDataKnown_
            // through ApplyKnown when their getter first builds them.
            foreach (var px in new[]
            {
                Tuple.Create("BitmapLoad", (FileDialog)BitmapFileSelectionDialog_), Tuple.Create("BitmapSave", (FileDialog)BitmapFileSaveDialog_),
                Tuple.Create("DicomLoad", (FileDialog)DicomFileSelectionDialog_), Tuple.Create("DocumentSave", (FileDialog)DocumentFileSaveDialog_),
                Tuple.Create("DocumentorCmpLoad", (FileDialog)DocumentorCmpFileSelectionDialog_), Tuple.Create("DocumentorCmpSave", (FileDialog)DocumentorCmpFileSaveDialog_),
                Tuple.Create("DocumentorSsdLoad", (FileDialog)DocumentorSsdFileSelectionDialog_), Tuple.Create("DocumentorSsdSave", (FileDialog)DocumentorSsdFileSaveDialog_),
            })
                if (px.Item2 != null) ApplyKnown(px.Item1, px.Item2);
            // Subscribers run after this class's records are loaded, under the same "_2" key that
            // GetObjectData passed them.
            SetObjectDataInvoked?.Invoke(prefix + 2, info, context);
        }
        #endregion Serialization
    }
}
