/*
 * Hosts a treatment-case editor built from a splitter. Its side panel holds a case tree and a
 * logo, and its main panel shows the tool control chosen for the selected treatment object.
 * Assigning TreatmentCase moves event subscriptions to the new case, pushes it into the tree and
 * picks a tool through ActiveControl, which detaches, pauses and reattaches client controls
 * whenever the panel is swapped. Static helpers load, merge and save case files and keep the
 * shared case header list in step, while GetObjectData and SetObjectData persist layout and
 * options under numbered keys. Menu handlers add Panel, File, Data and Help entries each time a
 * drop-down opens, and several boolean flags stop handlers from re-entering one another.
 */
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl.Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Until Loaded is true, a case assigned to this container is parked in
    /// TreatmentCase_AssignAtLoad or named by TreatmentCase_AssignAtLoad_FileName. The delayed
    /// loading step set up in this_Load picks it up from there.
    /// </summary>
    public class TreatmentObjectContainerWinCtrl : BaseControlTreatmentCaseRef
	{
        #region Fields
        /// <summary>
        /// Dialogs shared by every instance of the container. Each is created on the first read of
        /// its property and then reused, so edits made through one container's menu use the same
        /// dialog object as any other.
        /// </summary>
        private static InputDialog TreatmentHeaderGridInputDialog_;
        private static InputDialog TreatmentCaseHeaderGridInputDialog_;
        private static InputDialog ScannerHeaderGridInputDialog_;
        /// <summary>
        /// Version written under key "_0". SetObjectData reads keys "_2" to "_4" only for versions
        /// below 3, key "_22" only from version 1 on and key "_23" only from version 2 on.
        /// </summary>
        private const int ClassVersion = 3;
        /// <summary>
        /// Caps how many entries the File menu's "Recent treatment cases" submenu shows; any
        /// further headers are left out.
        /// </summary>
        public const int RecentTreatmentCases_LengthMax = 16;
        /// <summary>
        /// Logo size in pixels. It places the logo in the bottom-right corner of the side panel
        /// and, with a floor of 50, sets the minimum size of the splitter's second panel.
        /// </summary>
        private static int logoH = 44;
        private static int logoW = 96;
        /// <summary>
        /// Static re-entry guard of TreatmentCase_Serialize, shared by all instances: a save
        /// requested while another save is running returns false without writing.
        /// </summary>
        private static bool TreatmentCase_Serialize_Active = false;
        /// <summary>
        /// These three options are static, so every container shares them. They are saved under
        /// keys "_21" to "_23", and restoring one instance's settings changes them for all
        /// instances.
        /// </summary>
        public static bool RecententTreatmentCaseUseFileName = true;
        public static bool TreatmentCase_IncludeUnkownType = false;
        public static bool TreatmentCase_AllowPartialTObj = false;

        private TreatmentCaseTreeViewWinCtrl tctv_TreatmentCase;
        private BaseControl bc_Panel;
        private PictureBox dorbeliaLogo;
        private SplitContainerWinCtrl sc_Splitter;
        /// <summary>
        /// Placeholder for the main splitter panel when no tool is shown. ActiveControl turns null
        /// into this control, and comparisons against it decide whether a real tool is present, for
        /// example in the caption and in ActiveControlReassign.
        /// </summary>
        private Control ActiveControl_Null = new Control();
        /// <summary>
        /// Width and height in pixels that the side panel had before its orientation last changed.
        /// SplitterOrientation uses them to restore that size on the new side. Both start at 150
        /// and are saved under keys "_11" and "_12".
        /// </summary>
        private int bmars_TreatObj_Width_LastKnown = 150;
        private int bmars_TreatObj_Height_LastKnown = 150;
        /// <summary>
        /// Tool last used per treatment object type. TreatmentToolType_Default returns the stored
        /// entry before trying any default, and this_Disposed disposes and clears the stored
        /// entries.
        /// </summary>
        private ArrayOfAnyType<TypeLoaderWinCtrl.NamedType, TreatmentObjectToolTypes.NamedTypeWithControlObj> ToolType_LastUsed = new ArrayOfAnyType<TypeLoaderWinCtrl.NamedType, TreatmentObjectToolTypes.NamedTypeWithControlObj>();
        /// <summary>
        /// Copy of the parent form's exit-prompt option. It is read from the form before saving and
        /// written back to the form after restoring and when toggled in the File menu.
        /// </summary>
        private bool AskBeforeExiting = false;
        /// <summary>
        /// When true, SetObjectData schedules the case file stored under key "_18" to be loaded
        /// again. The option is toggled from File &gt; Configuration.
        /// </summary>
        private bool TreatmentCase_ReloadWhenDeserialized = true;
        /// <summary>
        /// Re-entry guards. Each flag is set while its method runs, so events raised by that
        /// method's own assignments return early instead of calling it again.
        /// </summary>
        private bool SetObjectDataActive = false;
        private bool TreatmentCaseActive = false;
        private bool bc_Panel_UpdateControl_Active = false;
        private bool UpdateCaseTreeDataActive = false;
        private bool UpdateTreatmentToolSelectionActive = false;
        private bool tctv_TreatmentCase_TreatmentCaseChangeActive = false;
        #endregion

        #region Constructor and Serialization
        public TreatmentObjectContainerWinCtrl()
        {
            // Registering the default tool types may throw; the failure is swallowed so the
            // control is still built.
            try
            {
                TreatmentObjectToolTypes.Types_Assign(TreatmentObjectToolTypes.DefaultTypes);
            }
            catch { }
            // The side panel bc_Panel holds the case tree and the logo. The splitter pairs it with
            // the placeholder, which later gives way to a tool control, and starts with
            // orientation Right and SplitRatio 0.25.
            tctv_TreatmentCase = new TreatmentCaseTreeViewWinCtrl() { ShowTitleNodeTool = false, ShowTitleNodeData = false, Text = "Case data selector", BackColor = this.BackColor };
            tctv_TreatmentCase.TreeView.BorderStyle = BorderStyle.Fixed3D;
            bc_Panel = new BaseControl();
            dorbeliaLogo = new PictureBox();
            dorbeliaLogo.Image = Resources.pngImages.PreDef.dorbeliaLogo;
            dorbeliaLogo.Width = logoW;
            dorbeliaLogo.Height = logoH;
            dorbeliaLogo.SizeMode = PictureBoxSizeMode.Zoom;
            bc_Panel.Controls_Add(tctv_TreatmentCase);
            bc_Panel.Controls_Add(dorbeliaLogo);
            sc_Splitter = new SplitContainerWinCtrl(bc_Panel, ActiveControl_Null) { Orientation = SplitContainerWinCtrl.PanelOrientation.Right, SplitRatio = 0.25f };
            Controls_Add(sc_Splitter);
            // The context menu's items are rebuilt each time it opens, by
            // TreatmentObjectContainerWinCtrl_ContextMenuStrip_Opening.
            ContextMenuStrip = ContextMenuStripNew(new CancelEventHandler(TreatmentObjectContainerWinCtrl_ContextMenuStrip_Opening));
            // Every handler is attached once here. Case changes flow between the tree and this
            // container in both directions, and the guard flags stop the two from assigning the
            // case back and forth.
            Load += this_Load;
            BackColorChanged += UpdateColor;
            FontChanged += UpdateFont;
            FontLabelChanged += UpdateFont;
            SizeChanged += UpdateControl;
            TreatmentCaseChange += this_TreatmentCaseChange;
            Disposed += this_Disposed;
            bc_Panel.SizeChanged += bc_Panel_UpdateControl;
            tctv_TreatmentCase.TreatmentCaseChange += tctv_TreatmentCase_TreatmentCaseChange;
            tctv_TreatmentCase.TreatmentObjectToolChanged += tctv_TreatmentCase_TreatmentObjectToolChanged;
            // This is a static event, so the type registry keeps a reference to this instance's
            // handler.
            TreatmentObjectToolTypes.TypesChanged += TreatmentObjectToolTypes_TypesChanged;
            MainMenuStripChanged += TreatmentObjectContainerWinCtrl_MainMenuStripChanged;
            try
            {
                // The patient list and case list are read from their default paths when those
                // files exist. Any exception is swallowed, so a broken list does not stop
                // construction.
                TreatmentHeaderColl_Access(TreatmentHeaderColl.PathManager.Path("FilmQAPatientColl"));
            }
            catch { }
            try
            {
                TreatmentCaseHeaderColl_Access(TreatmentCaseHeaderColl.PathManager.Path("FilmQACaseColl"));
            }
            catch { }
        }
        /// <summary>
        /// Writes the state under prefix + "_" + number. With prefix "Main" the version goes to
        /// "Main_0", the tree writes under "Main_1", the fields go to "Main_11" up to "Main_23" and
        /// the panel type name to "Main_40". The numbers must match the keys SetObjectData reads.
        /// </summary>
        public override void GetObjectData(string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context)
        {
            // The parent form's current exit option is taken over first, so the saved value
            // matches what was last set on the form.
            FormFromControl ffc = ParentForm as FormFromControl;
            if (ffc != null) AskBeforeExiting = ffc.AskBeforeExiting;
            int tObjCount = 0;
            // Only the object count of the current case is written, 0 when there is none.
            // SetObjectData reads it back without keeping it.
            if (TreatmentCase_ != null) tObjCount = TreatmentCase_.TObj.Length;
            prefix += "_";
            info.AddValue(prefix + "0", ClassVersion);
            tctv_TreatmentCase.GetObjectData(prefix + "1", info, context);
            info.AddValue(prefix + "11", bmars_TreatObj_Width_LastKnown);
            info.AddValue(prefix + "12", bmars_TreatObj_Height_LastKnown);
            info.AddValue(prefix + "13", AskBeforeExiting);
            info.AddValue(prefix + "14", TreatmentCase_ReloadWhenDeserialized);
            info.AddValue(prefix + "15", sc_Splitter.SplitRatio);
            info.AddValue(prefix + "16", (int)SelectorLocation);
            info.AddValue(prefix + "17", tObjCount);
            string caseFileName = string.Empty;
            // Only the case's file name is stored, not its data. An unsaved case gives an empty
            // name, which SetObjectData treats as nothing to reload.
            if (TreatmentCase != null) caseFileName = TreatmentCase.Header.LastKnownFileName;
            info.AddValue(prefix + "18", caseFileName);
            info.AddValue(prefix + "19", TreatmentHeaderColl.LastKnownFileName);
            info.AddValue(prefix + "20", TreatmentCaseHeaderColl.LastKnownFileName);
            info.AddValue(prefix + "21", RecententTreatmentCaseUseFileName);
            info.AddValue(prefix + "22", TreatmentCase_IncludeUnkownType);
            info.AddValue(prefix + "23", TreatmentCase_AllowPartialTObj);
            // Type name of the control in the main panel; when no tool is shown, this is the
            // placeholder's type.
            info.AddValue(prefix + "40", ActiveControl.GetType().FullName);
        }
        /// <summary>
        /// The guard also makes TreatmentObjectToolTypes_TypesChanged ignore the type-list changes
        /// raised while older versions restore their tool, object and reader type lists.
        /// </summary>
        public override void SetObjectData(string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context)
        {
            if (SetObjectDataActive) return;
            try
            {
                SetObjectDataActive = true;
                // The panel is cleared first, so the current tool lets go of the case before the
                // tree and the type lists are replaced.
                ActiveControl = ActiveControl_Null;
                // The current case is kept and assigned again at the end. The reload branch below
                // sets this to null, because the case file will replace it.
                ITreatmentCase tcAssign = TreatmentCase_;
                prefix += "_";
                // Layout of the container and the tree stays suspended until every value is read,
                // so the new sizes and orientation are applied in one pass.
                SuspendLayout();
                tctv_TreatmentCase.SuspendLayout();
                int version = info.GetInt32(prefix + "0");
                tctv_TreatmentCase.SetObjectData(prefix + "1", info, context);
                // Versions below 3 also stored the tool, object and reader type lists under keys
                // "_2" to "_4". GetObjectData with ClassVersion 3 does not write these keys.
                if (version < 3)
                {
                    TreatmentObjectToolTypes.SetObjectData(prefix + "2", info, context);
                    TreatmentObjectTypes.SetObjectData(prefix + "3", info, context);
                    DosePlanReaderTypes.SetObjectData(prefix + "4", info, context);
                }
                bmars_TreatObj_Width_LastKnown = info.GetInt32(prefix + "11");
                bmars_TreatObj_Height_LastKnown = info.GetInt32(prefix + "12");
                AskBeforeExiting = info.GetBoolean(prefix + "13");
                TreatmentCase_ReloadWhenDeserialized = info.GetBoolean(prefix + "14");
                sc_Splitter.SplitRatio = info.GetSingle(prefix + "15");
                SelectorLocation = (AlignmentDirection)info.GetInt32(prefix + "16");
                // The object count is read here, and the panel type name further down, but neither
                // value is kept.
                info.GetInt32(prefix + "17");
                string caseFileName = info.GetString(prefix + "18");
                string patientListFileName = info.GetString(prefix + "19");
                string caseListFileName = info.GetString(prefix + "20");
                RecententTreatmentCaseUseFileName = info.GetBoolean(prefix + "21");
                if (version >= 1) TreatmentCase_IncludeUnkownType = info.GetBoolean(prefix + "22");
                if (version >= 2) TreatmentCase_AllowPartialTObj = info.GetBoolean(prefix + "23");
                // Types is assigned to itself so that its setter runs once more with
                // AlwaysIncludeDefault in effect.
                if (TreatmentObjectToolTypes.AlwaysIncludeDefault) TreatmentObjectToolTypes.Types = TreatmentObjectToolTypes.Types;
                // After load, a repaint is queued through InvokeSmart. An exception from it is
                // reported, not thrown.
                if (Loaded)
                {
                    InvokeSmart(new EventHandler((ss, ee) =>
                    {
                        try
                        {
                            Invalidate();
                        }
                        catch (Exception ex) { ExceptionRequest(GetType().Name + ".SetObjectData: Exception updating Windows panel after deserialization.", ex); }
                    }));
                }
                // Another patient or case list is opened only when the stored name is non-empty
                // and differs from the list already loaded.
                if (patientListFileName != string.Empty && patientListFileName != TreatmentHeaderColl.LastKnownFileName) TreatmentHeaderColl_Access(patientListFileName);
                if (caseListFileName != string.Empty && caseListFileName != TreatmentCaseHeaderColl.LastKnownFileName) TreatmentCaseHeaderColl_Access(caseListFileName);
                // The stored case file is considered only when its name is non-empty and no file
                // is already waiting to be loaded at startup.
                if (caseFileName != string.Empty && TreatmentCase_AssignAtLoad_FileName.IsNullOrTrimmedEmpty())
                {
                    try
                    {
                        // With reload enabled and the file present, the kept case is dropped.
                        // Unless Ctrl is held, the file name is recorded in
                        // TreatmentCase_AssignAtLoad_FileName, which this_Load reads. When already
                        // loaded, the shown case is first replaced by a new empty case.
                        if (TreatmentCase_ReloadWhenDeserialized && File.Exists(caseFileName))
                        {
                            tcAssign = null;
                            // Holding Ctrl while the settings are restored skips the reload and
                            // only reports it in the status line.
                            if (Control.ModifierKeys == Keys.Control) ProgressStatusRequest("Ctrl pressed, treatment case Not loaded.");
                            else if (!TreatmentCase_AssignAtLoad_FileName.IsNullOrTrimmedEmpty() || !File.Exists(TreatmentCase_AssignAtLoad_FileName))
                            {
                                if (Loaded) TreatmentCase = null;
                                TreatmentCase_AssignAtLoad_FileName = caseFileName;
                            }
                        }
                    }
                    catch (Exception ex) { ExceptionRequest($"TreatmentObjectContainerWinCtrl.SetObjectData: Exception loading treatment case from '{caseFileName}'.", ex); }
                }
                info.GetString(prefix + "40");
                tctv_TreatmentCase.ResumeLayout();
                ResumeLayout();
                FormFromControl ffc = ParentForm as FormFromControl;
                // The restored exit option is pushed back to the parent form.
                if (ffc != null) ffc.AskBeforeExiting = AskBeforeExiting;
                // Once loaded, the case goes through the TreatmentCase setter at once. Before load
                // it is parked for this_Load, but only when nothing is parked yet.
                if (Loaded)
                {
                    TreatmentCase = tcAssign;
                }
                else if (TreatmentCase_AssignAtLoad == null)
                {
                    TreatmentCase_AssignAtLoad = tcAssign;
                }
                // The caption is rebuilt on the UI thread to show the restored case and panel.
                InvokeSmart(new EventHandler(UpdateFormCaption));
                // A full collection is forced after a restore that may have released a large case.
                GC.Collect();
            }
            catch (Exception ex)
            {
                ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + ".SetObjectData: Exception deserializing configuration.", ex);
            }
            finally
            {
                // Cleared in finally, so a failed restore does not block later ones.
                SetObjectDataActive = false;
            }
        }
        #endregion

        #region Dialogs and Case Files
        /// <summary>
        /// Display name of a case header, used in status messages and as recent-case item text.
        /// </summary>
        private static string TreatmentCaseHeaderToName(TreatmentCaseHeader tch)
        {
            return tch.ToString();
        }
        /// <summary>
        /// On first access the patient dialog is built and centered on the first open form, if
        /// there is one. Later accesses reuse it and only set its icon again.
        /// </summary>
        public static InputDialog TreatmentHeaderGridInputDialog
        {
            get
            {
                if (TreatmentHeaderGridInputDialog_ == null)
                {
                    TreatmentHeaderGridInputDialog_ = new InputDialog(new TreatmentHeaderGridWinCtrl());
                    TreatmentHeaderGridInputDialog_.Text = "Patient data";
                    FormCollection openForms = Application.OpenForms;
                    if (openForms.Count > 0) TreatmentHeaderGridInputDialog_.CenterToForm(openForms[0]);
                }
                TreatmentHeaderGridInputDialog_.Icon = Resources.Icons.PreDef.User1;
                return TreatmentHeaderGridInputDialog_;
            }
        }
        /// <summary>
        /// Built and centered like the patient dialog. It uses TreatmentCaseHeaderIcon, the same
        /// icon the Data menu shows for case data.
        /// </summary>
        public static InputDialog TreatmentCaseHeaderGridInputDialog
        {
            get
            {
                if (TreatmentCaseHeaderGridInputDialog_ == null)
                {
                    TreatmentCaseHeaderGridInputDialog_ = new InputDialog(new TreatmentCaseHeaderGridWinCtrl());
                    TreatmentCaseHeaderGridInputDialog_.Text = "Case data";
                    FormCollection openForms = Application.OpenForms;
                    if (openForms.Count > 0) TreatmentCaseHeaderGridInputDialog_.CenterToForm(openForms[0]);
                }
                TreatmentCaseHeaderGridInputDialog_.Icon = TreatmentCaseHeaderIcon;
                return TreatmentCaseHeaderGridInputDialog_;
            }
        }
        /// <summary>
        /// Unlike the other two dialogs, the scanner dialog copies settings from the first open
        /// form on every access, not only when it is created.
        /// </summary>
        public static InputDialog ScannerHeaderGridInputDialog
        {
            get
            {
                FormCollection openForms = Application.OpenForms;
                if (ScannerHeaderGridInputDialog_ == null)
                {
                    ScannerHeaderGridInputDialog_ = new InputDialog(new ScannerHeaderGridWinCtrl());
                    ScannerHeaderGridInputDialog_.Text = "Scanner data";
                    if (openForms.Count > 0) ScannerHeaderGridInputDialog_.CenterToForm(openForms[0]);
                }
                if (openForms.Count > 0) ScannerHeaderGridInputDialog_.CopyFrom(openForms[0]);
                ScannerHeaderGridInputDialog_.Icon = Resources.Icons.PreDef.ScannerBlue;
                return ScannerHeaderGridInputDialog_;
            }
        }
        /// <summary>
        /// Saves tc to FileName and returns true on success. It returns false at once when tc is
        /// null or another save is still running; the guard is static, so saves from different
        /// containers cannot overlap.
        /// </summary>
        public static bool TreatmentCase_Serialize(string FileName, ITreatmentCase tc, Control Parent)
        {
            if (TreatmentCase_Serialize_Active || tc == null) return false;
            TreatmentCase_Serialize_Active = true;
            try
            {
                // A concrete TreatmentCase writes itself. Any other case is written flat through
                // its IRecurSerializable.GetObjectData; a case without that interface fails the
                // cast and ends in the catch below.
                if (tc is TreatmentCase tcConcrete) tcConcrete.Serialize(FileName);
                else RecurSerializable.SerializeFlatToFile(FileName, new RecurSerializable.GetObjectData(((IRecurSerializable)tc).GetObjectData));
                // After writing, the header records the new file name and replaces the case-list
                // entry with the same Guid. The list therefore holds one entry per case.
                tc.Header.LastKnownFileName = FileName;
                TreatmentCaseHeaderColl.Remove(tc.Header.Guid);
                TreatmentCaseHeaderColl.Add(tc.Header);
                if (Parent is IProgressReporter reporter)
                {
                    FileInfo fi = new FileInfo(FileName);
                    // Size in megabytes with at most one decimal: a 2,400,000 byte file shows as
                    // 2.4 MB and a 3,000,000 byte file as 3 MB.
                    reporter.ProgressStatusRequest($"Case data are saved to '{FileName}' {(fi.Length / 1E6).ToString("0.#")} MB, 'Case list' updated.");
                }
                // The caption is refreshed on Parent itself when it is a container, otherwise on
                // the container that FindParentOfType finds above Parent.
                TreatmentObjectContainerWinCtrl container = Parent is TreatmentObjectContainerWinCtrl ? Parent as TreatmentObjectContainerWinCtrl : Parent != null ? Parent.FindParentOfType<TreatmentObjectContainerWinCtrl>(10) : null;
                if (container != null) container.UpdateFormCaption();
                return true;
            }
            catch (Exception ex)
            {
                // When Parent can report exceptions the error goes there and false is returned;
                // otherwise the exception is thrown on to the caller.
                if (Parent is IExceptionRequester requester) requester.ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(TreatmentCase_Serialize)}: Exception saving treatment case to '{FileName}'.", ex);
                else throw ex;
                return false;
            }
            finally
            {
                TreatmentCase_Serialize_Active = false;
            }
        }
        /// <summary>
        /// Asks for a file name and saves there. The name is prefilled with the case's last file,
        /// or with a default name in the case directory for a case never saved. Returns false when
        /// tc is null, the dialog is cancelled or the save fails.
        /// </summary>
        public static bool TreatmentCase_FileSaveWithDialog(ITreatmentCase tc, Control Parent)
        {
            if (tc == null)
            {
                if (Parent is IProgressReporter reporter) reporter.ProgressStatusRequest("No case data available to save.");
                return false;
            }
            string fileName = tc.Header.LastKnownFileName;
            if (fileName.Length == 0) fileName = FileDialogsFilmQa.PathManagerTreatmentCase.Path(FileDialogsFilmQa.TreatmentCaseFileNameDefault(tc));
            SaveFileDialog dlg = FileDialogsFilmQa.TreatmentCaseFileSaveDialog;
            dlg.FileName = fileName;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // Repaints the parent where the closed dialog was before the save starts, since
                // the save may take a while.
                Parent.Update();
                return TreatmentCase_Serialize(dlg.FileName, tc, Parent);
            }
            if (Parent is IProgressReporter reporterNotSaved) reporterNotSaved.ProgressStatusRequest("Case data not saved.");
            return false;
        }
        /// <summary>
        /// Builds the save prompt from the header. A last name of "N/A" or empty shows 'Anonymous',
        /// and a site of "none" or empty shows "(unspecified site)". Returns the Yes, No or Cancel
        /// answer.
        /// </summary>
        public static DialogResult TreatmentCase_FileSaveMessageBox(ITreatmentCase TreatmentCase)
        {
            TreatmentCaseHeader tch = TreatmentCase.Header;
            string txt = string.Empty;
            if (tch.Id.PatientLastName != "N/A" && tch.Id.PatientLastName != string.Empty) txt += $"'{tch.Id.PatientLastName}, {tch.Id.PatientFirstName}'";
            else txt += "'Anonymous'";
            if (tch.Site != "none" && tch.Site != string.Empty) txt += $" ({tch.Site.CapitalizeFirst()})";
            else txt += " (unspecified site)";
            return MessageBox.Show(txt + " case data are changed. \n\nDo you want to save this case?", "Save treatment case", MessageBoxButtons.YesNoCancel, MessageBoxIcon.None);
        }
        /// <summary>
        /// Loads FileName as the new current case, replacing rather than merging with the old one.
        /// </summary>
        public static bool TreatmentCase_Access(string FileName, Control Parent)
        {
            return TreatmentCase_Access(FileName, Parent, false);
        }
        /// <summary>
        /// Reads a case file and assigns it to Parent when Parent is an ITreatmentCaseRef; returns
        /// true once the file was read. Errors go to Parent as IExceptionRequester, or are thrown
        /// on when it is not one. With Append, the current case's objects are combined with the
        /// loaded ones into the loaded case.
        /// </summary>
        public static bool TreatmentCase_Access(string FileName, Control Parent, bool Append)
        {
            IExceptionRequester requester = Parent as IExceptionRequester;
            IProgressReporter reporter = Parent as IProgressReporter;
            ITreatmentCaseRef parentRef = Parent as ITreatmentCaseRef;
            try
            {
                // An empty name or a missing file is reported and gives false, and the current
                // case stays as it is.
                if (FileName == string.Empty)
                {
                    if (requester != null) requester.ExceptionRequest("Case file name is empty.");
                    return false;
                }
                if (!File.Exists(FileName))
                {
                    if (requester != null) requester.ExceptionRequest($"Case file '{FileName}' not found.");
                    return false;
                }
                // Without Append, a current case that holds objects is unloaded, by assigning
                // null, before the file is read.
                if (!Append && parentRef != null && parentRef.TreatmentCase != null && parentRef.TreatmentCase.TObj.Length > 0)
                {
                    if (reporter != null) reporter.ProgressStatusRequest("Case '" + parentRef.TreatmentCase.Header + "' unloaded.");
                    parentRef.TreatmentCase = null;
                }
                FileInfo fi = new FileInfo(FileName);
                if (reporter != null) reporter.ProgressStatusRequest($"Loading case from {FileName}, {(fi.Length / 1E6).ToString("0.#")} MB.");
                // The static partial-read option is passed to TreatmentCase before the file is
                // read. When it is set, a corrupted file is read up to the first corrupted
                // treatment object.
                FilmQaWinCtrl.TreatmentCase.SetObjectData_AllowPartialTObj = TreatmentCase_AllowPartialTObj;
                TreatmentCase tcLoaded = new TreatmentCase(FileName);
                // Headers that are not the null value are added to the shared case list, so the
                // file appears among the recent cases.
                if (!TreatmentCaseHeader.IsNullValue(tcLoaded.Header)) TreatmentCaseHeaderColl.Add(tcLoaded.Header, true);
                // The case file dialogs then start in the directory of the loaded file.
                FileDialogsFilmQa.PathManagerTreatmentCase.Directory = Path.GetDirectoryName(FileName);
                if (reporter != null) reporter.ProgressStatusRequest($"Treatment case '{TreatmentCaseHeaderToName(tcLoaded.Header)}' with {(fi.Length / 1E6).ToString("0.#")} MB loaded, assigning data.");
                if (parentRef != null)
                {
                    // To append, the current objects are taken out and the current case's array is
                    // set to null. The combined array becomes the loaded case's objects, and the
                    // loaded case is then assigned.
                    if (Append && parentRef.TreatmentCase != null && parentRef.TreatmentCase.TObj.Length > 0)
                    {
                        ITreatmentObject[] tobjCurrent = ~parentRef.TreatmentCase.TObj;
                        parentRef.TreatmentCase.TObj = null;
                        tcLoaded.TObj = (ArrayReadOnlyScalar<ITreatmentObject>)tobjCurrent.Append(~tcLoaded.TObj);
                        parentRef.TreatmentCase = tcLoaded;
                        if (reporter != null) reporter.ProgressStatusRequest($"Treatment case '{TreatmentCaseHeaderToName(tcLoaded.Header)}' loaded and current case appended.");
                    }
                    else
                    {
                        parentRef.TreatmentCase = tcLoaded;
                        if (reporter != null) reporter.ProgressStatusRequest($"Treatment case '{TreatmentCaseHeaderToName(tcLoaded.Header)}' loaded and assigned.");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (requester != null) requester.ExceptionRequest($"Exception loading treatment case from '{FileName}'.", ex);
                else throw ex;
                return false;
            }
        }
        /// <summary>
        /// Builds one item per known case header that has a file name. With
        /// RecententTreatmentCaseUseFileName the item text is the file name and the tooltip the
        /// header name, otherwise the reverse. The item whose file equals LastKnownFileName is
        /// checked.
        /// </summary>
        public static ToolStripMenuItem[] ToolStripMenuItem_RecentTreatmentCaseLoad(bool RecententTreatmentCaseUseFileName, string LastKnownFileName, Control Parent)
        {
            TreatmentCaseHeader[] headers = (~TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable).Filter(tchx => tchx.LastKnownFileName != string.Empty);
            return headers.Convert(tchx => ToolStripMenuItemNew(RecententTreatmentCaseUseFileName ? tchx.LastKnownFileName : TreatmentCaseHeaderToName(tchx), new EventHandler((ss, ee) =>
            {
                // A changed current case is offered for saving first, as when a case is opened
                // from file; Cancel or a failed save keeps it.
                ITreatmentCase tc = (Parent as ITreatmentCaseRef)?.TreatmentCase;
                if (tc is IChangeable changeable && changeable.DataChanged)
                {
                    DialogResult rslt = TreatmentCase_FileSaveMessageBox(tc);
                    if (rslt == DialogResult.Cancel || (rslt == DialogResult.Yes && !TreatmentCase_FileSaveWithDialog(tc, Parent))) return;
                }
                TreatmentCase_Access(tchx.LastKnownFileName, Parent);
            }), LastKnownFileName == tchx.LastKnownFileName, true, !RecententTreatmentCaseUseFileName ? tchx.LastKnownFileName : TreatmentCaseHeaderToName(tchx)));
        }
        /// <summary>
        /// Inserts the toggle for the partial-read option at pos and returns how many items were
        /// added, which is 1. A negative pos or one past the end appends: with 5 items, pos -1 and
        /// pos 9 both become 5.
        /// </summary>
        public static int AddMenuItem_TreatmentCase_AllowPartialTObj(ToolStripItemCollection tsic, int pos)
        {
            int countStart = tsic.Count;
            if (pos < 0) pos = countStart;
            pos = Math.Min(pos, countStart);
            tsic.Insert(pos++, ToolStripMenuItemNew(Resources.Icons.PreDef.DocBreak.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.Radiation.ToBitmap(ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft), "Try to read partial treatment cases", new EventHandler((ss, ee) => TreatmentCase_AllowPartialTObj = !TreatmentCase_AllowPartialTObj), TreatmentCase_AllowPartialTObj, true, "When selected corrupted treatment case files can be loaded up to the first corrupted treatment object."));
            return tsic.Count - countStart;
        }
        /// <summary>
        /// Icon shared by the case data dialog, the Data menu item and the recent cases submenu.
        /// </summary>
        public static Icon TreatmentCaseHeaderIcon { get { return Resources.Icons.PreDef.Radiation; } }
        /// <summary>
        /// Returns the file name and last change time of every case-list header that has a file
        /// name, in the list's order.
        /// </summary>
        public static recentCaseData[] getMostRecentlyUsedCases()
        {
            TreatmentCaseHeader[] headers = (~TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable).Filter(tchx => tchx.LastKnownFileName != string.Empty);
            recentCaseData[] result = new recentCaseData[headers.Length];
            for (int i = 0; i < headers.Length; i++)
            {
                recentCaseData rcd = default(recentCaseData);
                rcd.Path = headers[i].LastKnownFileName;
                rcd.lastUpdated = headers[i].LastChange;
                result[i] = rcd;
            }
            return result;
        }
        /// <summary>
        /// Pair of a case file path and its header's last change time, as returned by
        /// getMostRecentlyUsedCases.
        /// </summary>
        public struct recentCaseData
        {
            public string Path { get; set; }
            public DateTime lastUpdated { get; set; }
        }
        #endregion

        #region TreatmentCase 
        /// <summary>
        /// Backing store of TreatmentCase. It stays null until the first assignment after load;
        /// from then on the setter never stores null, because null is replaced by a new case.
        /// </summary>
        private ITreatmentCase TreatmentCase_ = null;
        /// <summary>
        /// A case or file name handed over before Load. The delayed step in this_Load prefers the
        /// file when it exists, otherwise uses the parked case, and then clears both.
        /// </summary>
        public ITreatmentCase TreatmentCase_AssignAtLoad = null;
        public string TreatmentCase_AssignAtLoad_FileName { get { return TreatmentCase_AssignAtLoad_FileName_; } set { TreatmentCase_AssignAtLoad_FileName_ = value; } }
        private string TreatmentCase_AssignAtLoad_FileName_ = null;
        /// <summary>
        /// One-shot timer that runs the delayed case loading after Load and disposes itself once it
        /// has fired.
        /// </summary>
        private System.Threading.Timer tim_Load = null;
        /// <summary>
        /// Re-entrant assignments are ignored. Before load, the value (or a new case for null) is
        /// parked only if nothing is parked yet. After load, subscriptions move from the old case
        /// to the new one, the main panel switches to the image editor, the tree and the tool
        /// selection are updated, and the base property is set last.
        /// </summary>
        public override ITreatmentCase TreatmentCase
        {
            get { return TreatmentCase_; }
            set
            {
                if (TreatmentCaseActive) return;
                try
                {
                    TreatmentCaseActive = true;

                    if (value is null)
                    {
                        value = new TreatmentCase();
                        // A new empty case gets one treatment object of the startup type.
                        // StartupType returns null for the modes without one (None,
                        // TreatmentCaseAtLoad, ...), whose new case stays empty.
                        if (StartupType(StartupMode) != null)
                        {
                            value.TObjAdd(StartupType(StartupMode));
                        }
                    }
                    if (Loaded)
                    {
                        // The old case's exception and progress forwarding and its three event
                        // subscriptions are removed before the field changes, so the old case no
                        // longer drives this container.
                        if (TreatmentCase_ is object)
                        {
                            ExceptionInvoker_Remove(TreatmentCase_ as IExceptionRequester);
                            ProgressReporter_Remove(TreatmentCase_ as IProgressReporter);
                            TreatmentCase_.SelectedIndexChange -= TreatmentCase_SelectedIndexChange;
                            TreatmentCase_.TObjChanged -= TreatmentCase_TObjChanged;
                            TreatmentCase_.HeaderChanged -= TreatmentCase_HeaderChanged;
                        }
                        TreatmentCase_ = value;
                        if (TreatmentCase_ is object)
                        {
                            ExceptionInvoker_Add(TreatmentCase_ as IExceptionRequester);
                            ProgressReporter_Add(TreatmentCase_ as IProgressReporter);
                            TreatmentCase_.SelectedIndexChange += TreatmentCase_SelectedIndexChange;
                            TreatmentCase_.TObjChanged += TreatmentCase_TObjChanged;
                            TreatmentCase_.HeaderChanged += TreatmentCase_HeaderChanged;

                            // With the option on, the types of all objects in the new case are
                            // added to the known treatment object types.
                            if (TreatmentCase_IncludeUnkownType)
                                TreatmentObjectTypes.Types_Append((~TreatmentCase_.TObj).Convert(tox => tox.GetType()));

                            // In DoseToPlanComparisonAtLoad mode the calibrator tool is shown
                            // first; otherwise the image editor is. Its position comes from
                            // TreatmentToolTypeIndex, so the tool type must be registered.
                            Type typeImageEditor = StartupMode == StartupMode.DoseToPlanComparisonAtLoad ? typeof(TreatmentToolWinCtrl_Calibrator) : typeof(TreatmentToolWinCtrl_ImageEditor);
                            TreatmentObjectToolTypes.NamedTypeWithControlObj ntwco = TreatmentObjectToolTypes.Types[TreatmentToolTypeIndex(typeImageEditor)];
                            try
                            {
                                // If creating or attaching the tool control throws, the error is
                                // reported together with whether the control had been created, and
                                // the placeholder is shown instead.
                                ActiveControl = ntwco.Control;
                            }
                            catch (Exception ex)
                            {
                                ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + ".set_TreatmentCase: Exception assigning image editor as active control (" + nameof(ntwco.ControlCreated) + $"={ntwco.ControlCreated}).", ex);
                                ActiveControl = ActiveControl_Null;
                            }
                        }
                        else ActiveControl = ActiveControl_Null;
                        // The tree gets the case before the tool selection runs. The tool
                        // selection may then replace the image editor with a tool that applies to
                        // the selected object.
                        UpdateCaseTreeData();
                        UpdateTreatmentToolSelection(TreatmentToolSelectionOrigins.NewCase);

                        // The base property is set only after the panels are updated, so anything
                        // reacting to it sees them ready.
                        base.TreatmentCase = value;

                        // A full collection is forced after the swap, which may have released a
                        // large case.
                        GC.Collect();
                    }
                    else if (TreatmentCase_AssignAtLoad == null)
                    {
                        TreatmentCase_AssignAtLoad = value;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + ".set_TreatmentCase: Exception assigning treatment case.", ex);
                }
                finally
                {
                    TreatmentCaseActive = false;
                }
            }
        }
        /// <summary>
        /// Maps a startup mode to the treatment object type a new empty case starts with. None,
        /// TreatmentCaseAtLoad and the modes that name no object type give null.
        /// </summary>
        static Type StartupType(StartupMode mode)
        {
            Type type = null;
            switch (mode)
            {
                case StartupMode.DoseToPlanComparisonAtLoad: type = typeof(TreatmentObject_DoseToPlanComparison); break;
                case StartupMode.StarShotAtLoad: type = typeof(TreatmentObject_StarShotMultipleBitmap); break;
                case StartupMode.PicketFenceAtLoad: type = typeof(TreatmentObject_PicketFence); break;
                case StartupMode.FlatSymAtLoad: type = typeof(TreatmentObject_FlatnessSymmetryMultipleBitmap); break;
                case StartupMode.ImageOnlyAtLoad: type = typeof(TreatmentObject_ImageOnlyMultipleBitmap); break;
                case StartupMode.LateralCorrectionAtLoad: type = typeof(TreatmentObject_MultipleStripLateralCorrectionCalibration); break;
                case StartupMode.None:
                case StartupMode.TreatmentCaseAtLoad: break;
                default: break;
            }
            return type;
        }
        /// <summary>
        /// Tools applicable to the treatment object type
        /// </summary>
        private TreatmentObjectToolTypes.NamedTypeWithControlObj[] WorkCtrlType_Applicable(Type TreatmentObjectType)
        {
            try
            {
                // A null type gives an empty array. Any exception while checking also gives an
                // empty array, after it is reported.
                if (TreatmentObjectType == null) return new TreatmentObjectToolTypes.NamedTypeWithControlObj[0];

                ArrayList al = new ArrayList();
                // Tools stay in registry order, which the Panel menu shows as is.
                foreach (TreatmentObjectToolTypes.NamedTypeWithControlObj item in TreatmentObjectToolTypes.Types)
                {
                    if (item.IsApplicableTo(TreatmentObjectType))
                        al.Add(item);
                }
                return al.ToArray(typeof(TreatmentObjectToolTypes.NamedTypeWithControlObj)) as TreatmentObjectToolTypes.NamedTypeWithControlObj[];
            }
            catch (Exception ex)
            {
                ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + "." + nameof(WorkCtrlType_Applicable) + $": Exception verifying '{TreatmentObjectType.Name}'.", ex);
                return new TreatmentObjectToolTypes.NamedTypeWithControlObj[0];
            }
        }
        /// <summary>
        /// Wraps the display name and type in a NamedType and applies the reuse rule of the
        /// overload below.
        /// </summary>
        private TreatmentObjectToolTypes.NamedTypeWithControlObj NamedTypeWithControlObjNew(string DisplayName, Type Type, bool ReuseControlObj)
        {
            return NamedTypeWithControlObjNew(new TypeLoaderWinCtrl.NamedType(DisplayName, Type), ReuseControlObj);
        }
        /// <summary>
        /// With ReuseControlObj, the new entry shares the control instance of the registered tool
        /// with the same Type.FullName, so both entries drive the same panel. Without a match, or
        /// without reuse, a separate entry is created.
        /// </summary>
        private TreatmentObjectToolTypes.NamedTypeWithControlObj NamedTypeWithControlObjNew(TypeLoaderWinCtrl.NamedType nt, bool ReuseControlObj)
        {
            if (ReuseControlObj)
            {
                string g = nt.Type.FullName;
                for (int xtype = 0; xtype < TreatmentObjectToolTypes.Types.Length; xtype++) // Loop for every item of array
                {
                    if (TreatmentObjectToolTypes.Types[xtype].Type.FullName == g)
                    {
                        return new TreatmentObjectToolTypes.NamedTypeWithControlObj(nt, TreatmentObjectToolTypes.Types[xtype].Control);
                    }
                }
            }
            return new TreatmentObjectToolTypes.NamedTypeWithControlObj(nt);
        }
        #endregion

        #region BitmapManaged Grid Management
        /// <summary>
        /// Get the proper aspect ratio based on the orientation
        /// </summary>
        /// <param name="Orientation">either vertical or horizontal</param>
        /// <returns>
        /// bmars_TreatObj_ApsectRatioVertical when Orientation == orientation.Vertical
        /// bmars_TreatObj_ApsectRatioHorizontal when Orientation == orientation.Horizontal
        /// 1 otherwise
        /// </returns>
        private float BitmapManagedArrayAspectRatioFromOrientation(Orientation Orientation)
        {
            switch (Orientation)
            {
                case Orientation.Vertical: return bmars_TreatObj_ApsectRatioVertical;
                case Orientation.Horizontal: return bmars_TreatObj_ApsectRatioHorizontal;
                default: return 1;
            }
        }
        /// <summary>
        /// Read-only access to the TreatmentObjectArray of TreatmentCase_
        /// </summary>
        public Basics.ArrayReadOnlyScalar<ITreatmentObject> TreatmentObjectArray{ get { return TreatmentCase_.TObj; } }
        #endregion

        #region Splitter Configuration
        /// <summary>
        /// Switching sides first records the side panel's width (left or right) or height (top or
        /// bottom) under the old orientation, then restores it on the new side. Example: with an
        /// 800 pixel wide container, a 4 pixel splitter bar and 150 pixels remembered, moving to
        /// the left sets the splitter distance to 800 - 150 - 4 = 646.
        /// </summary>
        private BasicsWinCtrl.SplitContainerWinCtrl.PanelOrientation SplitterOrientation
        {
            get { return sc_Splitter.Orientation; }
            set
            {
                // Sizes are recorded only while the splitter has a real size, so a zero-size
                // layout does not overwrite the remembered values.
                if (sc_Splitter.Width > 0 && sc_Splitter.Height > 0)
                {
                    switch (sc_Splitter.Orientation)
                    {
                        case SplitContainerWinCtrl.PanelOrientation.Right: bmars_TreatObj_Width_LastKnown = sc_Splitter.SplitContainer.SplitterDistance; break;
                        case SplitContainerWinCtrl.PanelOrientation.Left: bmars_TreatObj_Width_LastKnown = sc_Splitter.SplitContainer.Width - sc_Splitter.SplitContainer.SplitterDistance - sc_Splitter.SplitContainer.SplitterRectangle.Width; break;
                        case SplitContainerWinCtrl.PanelOrientation.Bottom: bmars_TreatObj_Height_LastKnown = sc_Splitter.SplitContainer.SplitterDistance; break;
                        case SplitContainerWinCtrl.PanelOrientation.Top: bmars_TreatObj_Height_LastKnown = sc_Splitter.SplitContainer.Height - sc_Splitter.SplitContainer.SplitterDistance - sc_Splitter.SplitContainer.SplitterRectangle.Height; break;
                        default: break;
                    }
                }
                // Once loaded, the splitter is hidden while it is rearranged and shown again
                // afterwards, so the intermediate layout is not drawn.
                if (Loaded && sc_Splitter.Panel2 != null) sc_Splitter.Visible = false;
                SuspendLayout();
                tctv_TreatmentCase.SuspendLayout();
                sc_Splitter.SuspendLayout();

                sc_Splitter.Orientation = value;
                tctv_TreatmentCase.Width = ClientSize.Width;

                switch (value)
                {
                    case SplitContainerWinCtrl.PanelOrientation.Right:
                        // Distances are clamped: at most the container's width or height for right
                        // and bottom, at least 0 for left and top.
                        sc_Splitter.SplitContainer.SplitterDistance = Math.Min(sc_Splitter.SplitContainer.Width, bmars_TreatObj_Width_LastKnown);
                        ProgressStatusRequest(tctv_TreatmentCase.Text + " moved to the right.");
                        break;
                    case SplitContainerWinCtrl.PanelOrientation.Left:
                        sc_Splitter.SplitContainer.SplitterDistance = Math.Max(0, sc_Splitter.SplitContainer.Width - bmars_TreatObj_Width_LastKnown - sc_Splitter.SplitContainer.SplitterRectangle.Width);
                        ProgressStatusRequest(tctv_TreatmentCase.Text + " moved to the left.");
                        break;
                    case SplitContainerWinCtrl.PanelOrientation.Bottom:
                        sc_Splitter.SplitContainer.SplitterDistance = Math.Min(sc_Splitter.SplitContainer.Height, bmars_TreatObj_Height_LastKnown);
                        ProgressStatusRequest(tctv_TreatmentCase.Text + " moved to the bottom.");
                        break;
                    case SplitContainerWinCtrl.PanelOrientation.Top:
                        sc_Splitter.SplitContainer.SplitterDistance = Math.Max(0, sc_Splitter.SplitContainer.Height - bmars_TreatObj_Height_LastKnown - sc_Splitter.SplitContainer.SplitterRectangle.Height);
                        ProgressStatusRequest(tctv_TreatmentCase.Text + " moved to the top.");
                        break;
                }
                if (Loaded && sc_Splitter.Panel2 != null) sc_Splitter.Visible = true;
                tctv_TreatmentCase.ResumeLayout();
                sc_Splitter.ResumeLayout();
                ResumeLayout();
                // Raised after layout resumes, when the new orientation is in place.
                SplitterOrientationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private event EventHandler SplitterOrientationChanged;
        /// <summary>
        /// Aspect ratios returned by BitmapManagedArrayAspectRatioFromOrientation: 2 for vertical,
        /// 0.5 for horizontal.
        /// </summary>
        private const float bmars_TreatObj_ApsectRatioVertical = 2F;
        private const float bmars_TreatObj_ApsectRatioHorizontal = 0.5F;
        #endregion
        #region ControlSelection
        /// <summary>
        /// Side on which the case tree sits, converted to and from the splitter's panel orientation
        /// and saved as an int under key "_16". Setting the current value does nothing. Unlike
        /// SplitterOrientation, this setter does not use the remembered sizes; it only updates the
        /// minimum panel size.
        /// </summary>
        public BasicsWinCtrl.AlignmentDirection SelectorLocation
        {
            get { return sc_Splitter.Orientation.ToStartAlignment(); }
            set
            {
                SplitContainerWinCtrl.PanelOrientation splitterOrientationNew = value.ToPanelOrientationFromHere();
                if (sc_Splitter.Orientation == splitterOrientationNew) return;
                SuspendLayout();
                tctv_TreatmentCase.SuspendLayout();
                sc_Splitter.SuspendLayout();

                sc_Splitter.Orientation = splitterOrientationNew;
                UpdateSplitterMinSize();

                tctv_TreatmentCase.ResumeLayout();
                sc_Splitter.ResumeLayout();
                ResumeLayout();
                SelectorLocationChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler SelectorLocationChanged;

        /// <summary>
        /// Tool control shown in the splitter's main panel; null is stored as the placeholder.
        /// </summary>
        private Control ActiveControl
        {
            get { return sc_Splitter.Panel2; }
            set
            {
                if (value == null) value = ActiveControl_Null;
                // Assigning the control already shown does not swap anything; it only hands over a
                // changed case.
                if (value.Equals(ActiveControl))
                {
                    if (ActiveControl is ITreatmentObjectContainerClientWinCtrl wctoc_ActiveControl)
                    {
                        if (wctoc_ActiveControl.TreatmentCase != TreatmentCase)
                        {
                            wctoc_ActiveControl.TreatmentCase = TreatmentCase;
                        }
                        // No need to change focus.
                    }
                    return;
                }
                // Before the swap, lock watching of the old control stops, and the main menu and
                // the case tree are enabled again.
                if (ActiveControl is ILockableControl dcActiveControl) LockWatch_Remove(dcActiveControl);
                if (MainMenuStrip != null) MainMenuStrip.Enabled = true;
                tctv_TreatmentCase.Enabled = true;

                // Drawing of the splitter is suspended until the swap is done. The old client
                // loses its context-menu hook and its case.
                BaseControl.SuspendDrawing(sc_Splitter);
                if (ActiveControl is ITreatmentObjectContainerClientWinCtrl dofpWCTOCCW)
                {
                    ContextMenuStrip_ActiveControl_Opening -= ActiveControl_ContextMenuStrip_Opening;
                    dofpWCTOCCW.TreatmentCase = null;
                }
                // control is paused
                ActiveControl.ControlsIterate<IPausable>(true, px => px.Pause = true);
                // The new control takes the main panel. It then gets the context-menu hook and the
                // case, its IPausable descendants resume, and lock watching starts. Errors in
                // these steps are reported, and drawing still resumes afterwards.
                sc_Splitter.Panel2 = value;
                try
                {
                    if (ActiveControl is ITreatmentObjectContainerClientWinCtrl dCtrl)
                    {
                        ContextMenuStrip_ActiveControl_Opening += ActiveControl_ContextMenuStrip_Opening;
                        dCtrl.TreatmentCase = TreatmentCase;
                    }
                    ActiveControl.ControlsIterate<IPausable>(true, px => px.Pause = false);
                    if (ActiveControl is ILockableControl dcActiveControlX) LockWatch_Add(dcActiveControlX);
                }
                catch (Exception ex) { ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + "." + nameof(ActiveControl) + ": Exception assigning case data to panel.", ex); }
                BaseControl.ResumeDrawing(sc_Splitter);
                // The status line names the new tool by its registered display name. The
                // placeholder and DoseToPlanComparisonDocumentorWinCtrl both report an empty
                // control.
                if (!value.Equals(ActiveControl_Null) && (value.GetType() != typeof(DoseToPlanComparisonDocumentorWinCtrl)))
                {
                    ProgressStatusRequest($"Panel switched to '{TreatmentObjectToolTypes.Types[TreatmentToolTypeIndex(value.GetType())].DisplayName}'.");
                }
                else
                {
                    ProgressStatusRequest("Panel switched to empty control.");
                }
                // The caption is refreshed only once the control is loaded and its handle created.
                if (Loaded && Created) InvokeSmart(new EventHandler(UpdateFormCaption));
            }
        }

        /// <summary>
        /// Rebuilds the panel by switching to the placeholder and back. The tree's tool for the
        /// selected object is shown when there is one, otherwise the previous control again. The
        /// "Rebuilt panel" menu item calls this.
        /// </summary>
        private void ActiveControlReassign()
        {
            if (ActiveControl == ActiveControl_Null) return; // to avoid any "to be disposed event" of the control
            Control ctrlAC = ActiveControl;
            ActiveControl = ActiveControl_Null;
            TreatmentObjectToolTypes.NamedTypeWithControlObj ntwcoDCTO = tctv_TreatmentCase.TreatmentCaseTObjToolType;
            ActiveControl = ntwcoDCTO == null ? ctrlAC : ntwcoDCTO.Control;
        }
        /// <summary>
        /// Returns the position of the registered tool whose Type.FullName matches, or -1. Callers
        /// index Types with the result directly, so an unregistered type throws there.
        /// </summary>
        private int TreatmentToolTypeIndex(Type ControlType)
        {
            return TreatmentToolTypeIndex(ControlType.FullName);
        }
        /// <summary>
        /// Returns the first registered entry whose Type.FullName compares equal to the given name.
        /// </summary>
        private int TreatmentToolTypeIndex(string ControlType_FullName)
        {
            for (int i = 0; i < TreatmentObjectToolTypes.Types.Length; i++)
            {
                if (ControlType_FullName.CompareTo(TreatmentObjectToolTypes.Types[i].Type.FullName) == 0) return i;
            }
            return -1;
        }
        private Rectangle RegionReferenceScreen { get { return this.RectangleScreen(); } }
        /// <summary>
        /// Splits the container's screen rectangle into four triangles that meet at its center.
        /// Left spans the top edge, Right the bottom edge, Top the left edge and Bottom the right
        /// edge.
        /// </summary>
        private ArrayOfAnyType<AlignmentDirection, Triangle> RegionTrianglesScreen
        {
            get
            {
                ArrayOfAnyType<AlignmentDirection, Triangle> result = new ArrayOfAnyType<AlignmentDirection, Triangle>();
                Rectangle rRegion = RegionReferenceScreen;
                result[AlignmentDirection.Left] = new Triangle(rRegion.TopLeft(), rRegion.MiddleCenter(), rRegion.TopRight());
                result[AlignmentDirection.Right] = new Triangle(rRegion.BottomLeft(), rRegion.MiddleCenter(), rRegion.BottomRight());
                result[AlignmentDirection.Top] = new Triangle(rRegion.TopLeft(), rRegion.MiddleCenter(), rRegion.BottomLeft());
                result[AlignmentDirection.Bottom] = new Triangle(rRegion.TopRight(), rRegion.MiddleCenter(), rRegion.BottomRight());
                return result;
            }
        }
        /// <summary>
        /// Four rectangles built from corners of the container's screen rectangle. Left and Right
        /// keep the full width with height scaled by SplitRatio; Top and Bottom keep the full
        /// height with width scaled. At 1000 by 600 with ratio 0.25, Top and Bottom are 250 by 600
        /// and Left and Right 1000 by 150.
        /// </summary>
        private ArrayOfAnyType<AlignmentDirection, Rectangle> RegionRectanglesScreen
        {
            get
            {
                ArrayOfAnyType<AlignmentDirection, Rectangle> result = new ArrayOfAnyType<AlignmentDirection, Rectangle>();
                Rectangle rRegion = RegionReferenceScreen;
                float splitRatio = sc_Splitter.SplitRatio;
                Size sHalfWidth = new Size((int)(rRegion.Width * splitRatio), rRegion.Height);
                Size sHalfHeight = new Size(rRegion.Width, (int)(rRegion.Height * splitRatio));
                result[AlignmentDirection.Left] = rRegion.TopLeft().ToRectangle(sHalfHeight, ContentAlignment.TopLeft);
                result[AlignmentDirection.Right] = rRegion.BottomLeft().ToRectangle(sHalfHeight, ContentAlignment.BottomLeft);
                result[AlignmentDirection.Top] = rRegion.TopLeft().ToRectangle(sHalfWidth, ContentAlignment.TopLeft);
                result[AlignmentDirection.Bottom] = rRegion.TopRight().ToRectangle(sHalfWidth, ContentAlignment.TopRight);
                return result;
            }
        }
        /// <summary>
        /// Tests the triangles in the order Left, Right, Top, Bottom and returns the first that
        /// contains the point. A point in none of them gives -1 cast to AlignmentDirection.
        /// </summary>
        private AlignmentDirection AlignmentDirectionFromRegions(Point pt_Screen, ArrayOfAnyType<AlignmentDirection, Triangle> Regions)
        {
            if (Regions[AlignmentDirection.Left].Contains(pt_Screen)) return AlignmentDirection.Left;
            else if (Regions[AlignmentDirection.Right].Contains(pt_Screen)) return AlignmentDirection.Right;
            else if (Regions[AlignmentDirection.Top].Contains(pt_Screen)) return AlignmentDirection.Top;
            else if (Regions[AlignmentDirection.Bottom].Contains(pt_Screen)) return AlignmentDirection.Bottom;
            else return (AlignmentDirection)(-1);
        }
        #endregion
        #region Data Management
        /// <summary>
        /// Loads the shared case list only when the file exists; a missing file is skipped without
        /// a message, and read errors are reported.
        /// </summary>
        private void TreatmentCaseHeaderColl_Access(string FileName)
        {
            if (File.Exists(FileName))
            {
                try
                {
                    TreatmentCaseHeaderColl.Access(FileName);
                    ProgressStatusRequest($"'Case list' loaded from '{FileName}'.");
                }
                catch (Exception ex) { ExceptionRequest($"Exception loading 'Case list' from '{FileName}'.", ex); }
            }
        }
        /// <summary>
        /// Same as the case list loader, for the shared patient list.
        /// </summary>
        private void TreatmentHeaderColl_Access(string FileName)
        {
            if (File.Exists(FileName))
            {
                try
                {
                    TreatmentHeaderColl.Access(FileName);
                    ProgressStatusRequest($"'Patient list' loaded from '{FileName}'.");
                }
                catch (Exception ex) { ExceptionRequest($"Exception loading 'Patient list' from '{FileName}'.", ex); }
            }
        }
        /// <summary>
        /// Edits the current case's header in the shared dialog, which first copies settings from
        /// this container. The header is written back only on OK. A missing case throws inside the
        /// try, and the error is reported.
        /// </summary>
        private void TreatmentCaseHeaderEdit()
        {
            try
            {
                InputDialog dlg = TreatmentCaseHeaderGridInputDialog;
                dlg.CopyFrom(this);
                TreatmentCaseHeaderGridWinCtrl tchgwc = dlg.InputWinCtrl.ClientControl as TreatmentCaseHeaderGridWinCtrl;
                tchgwc.TreatmentCaseHeader = TreatmentCase.Header;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    Update();
                    TreatmentCase.Header = tchgwc.TreatmentCaseHeader;
                }
            }
            catch (Exception ex) { ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + "." + nameof(TreatmentCaseHeaderEdit) + ": Exception editing " + nameof(TreatmentCaseHeader) + " data.", ex); }
        }
        /// <summary>
        /// Edits only the patient part (Id) of the current case's header, written back on OK.
        /// </summary>
        private void TreatmentHeaderEdit()
        {
            try
            {
                InputDialog dlg = TreatmentHeaderGridInputDialog;
                dlg.CopyFrom(this);
                TreatmentHeaderGridWinCtrl gwc = dlg.InputWinCtrl.ClientControl as TreatmentHeaderGridWinCtrl;
                gwc.TreatmentHeader = TreatmentCase.Header.Id;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    Update();
                    TreatmentCase.Header.Id = gwc.TreatmentHeader;
                }
            }
            catch (Exception ex) { ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + "." + nameof(TreatmentHeaderEdit) + ": Exception editing " + nameof(TreatmentHeader) + " data.", ex); }
        }
        /// <summary>
        /// Shows the scanner dialog. No case data are passed in or read back here; OK only repaints
        /// the container.
        /// </summary>
        private void ScannerHeaderEdit()
        {
            try
            {
                InputDialog dlg = ScannerHeaderGridInputDialog;
                dlg.CopyFrom(this);
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    Update();
                }
            }
            catch (Exception ex) { ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + "." + nameof(ScannerHeaderEdit) + ": Exception editing ScannerHeader data.", ex); }
        }
        #endregion
        #region Method Interface
        /// <summary>
        /// Picks the tool for a treatment object type. The tool last used for that type comes
        /// first. Otherwise the image editor is chosen, unless this object type excludes it.
        /// </summary>
        private TreatmentObjectToolTypes.NamedTypeWithControlObj TreatmentToolType_Default(TypeLoaderWinCtrl.NamedType TreatmentObjectType)
        {
            try
            {
                TreatmentObjectToolTypes.NamedTypeWithControlObj ntwcoLastUsed = ToolType_LastUsed[TreatmentObjectType];
                if (ntwcoLastUsed != ToolType_LastUsed.Null) return ntwcoLastUsed;
                Type toolTypeDefault = typeof(TreatmentToolWinCtrl_ImageEditor);
                // If the image editor is excluded for this object type, the type's preferred tool
                // is used, and the image editor again when there is no preference.
                if (TreatmentToolExcludeAttribute.GetExcludedTreatmentToolTypes(TreatmentObjectType.Type).First(tx => tx.IsAssignableFrom(toolTypeDefault)) != null)
                    toolTypeDefault = TreatmentToolPreferenceAttribute.GetPreferredTreatmentToolType(TreatmentObjectType.Type);
                if (toolTypeDefault == null) toolTypeDefault = typeof(TreatmentToolWinCtrl_ImageEditor); // prevent exception
                // The chosen tool type is looked up among the registered tools. If it is absent, a
                // new entry is created for it and reported in the status line.
                TreatmentObjectToolTypes.NamedTypeWithControlObj ntwcoToolTypeDefault = TreatmentObjectToolTypes.Types.First(ntwco => ntwco.Type == toolTypeDefault);
                if (ntwcoToolTypeDefault != null) return ntwcoToolTypeDefault;
                // Tool type not yet known, Common.Types needs to be updated. Alternatively, the tool must not be included in the app. configuration file.
                ntwcoToolTypeDefault = new TreatmentObjectToolTypes.NamedTypeWithControlObj(toolTypeDefault);
                TreatmentObjectToolTypes.Types_Append();
                ProgressStatusRequest($"New tool '{ntwcoToolTypeDefault.DisplayName}' with code base '{toolTypeDefault.Assembly.CodeBase}' added.");
                return ntwcoToolTypeDefault;
            }
            catch (Exception ex)
            {
                // Errors give null, which makes UpdateTreatmentToolSelection show the placeholder.
                ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".ToolType_Default: Exception determining default tool for treatment object '{TreatmentObjectType.DisplayName}'.", ex);
                return null;
            }
        }
        /// <summary>
        /// Builds the window title: the fixed product text, then patient name and site, or else the
        /// case file name, or else "Anonymous", then the shown tool's display name. A file name
        /// over 75 characters is shortened to the name without folder and extension; one of 75 or
        /// fewer is shown whole.
        /// </summary>
        private void UpdateFormCaption()
        {
            try
            {
                // Falls back to the parent form when no form of the application is active.
                Form cntFrm = Form.ActiveForm;
                if (cntFrm is null) cntFrm = ParentForm;
                if (cntFrm is object)
                {
                    string txt = "FilmQA Pro";
                    // the caption displays the active case of the active window regardless of the window owning the active object
                    // thus windows and its objects must not be shared among instances
                    ITreatmentCase tc = TreatmentCase;
                    if (tc != null)
                    {
                        TreatmentCaseHeader tch = tc.Header;
                        if (tch.Id.PatientLastName != "N/A" && !tch.Id.PatientLastName.IsNullOrTrimmedEmpty())
                        {
                            txt += $" - {tch.Id.PatientLastName}, {tch.Id.PatientFirstName}";
                            if (tch.Site != "none" && tch.Site != String.Empty) txt += $" - {tch.Site.CapitalizeFirst()}";
                            else txt += " - unspecified site";
                        }
                        else if (!tch.LastKnownFileName.IsNullOrTrimmedEmpty()) txt += $" - {(tch.LastKnownFileName.Length > 75 ? Path.GetFileNameWithoutExtension(tch.LastKnownFileName) : tch.LastKnownFileName)}";
                        else txt += $" - Anonymous";

                    }
                    if (!(ActiveControl_Null.Equals(ActiveControl)))
                    {
                        txt += $" - {ActiveControl.GetType().DisplayName()}";
                    }
                    // The title is set on the UI thread through InvokeSmart.
                    InvokeSmart(new EventHandler((s, e) => { cntFrm.Text = txt; }));
                }
            }
            catch (Exception ex)
            {
                ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(UpdateFormCaption)}: Exception generating form caption.", ex);
            }
        }
        private void UpdateFormCaption(object sender, EventArgs args)
        {
            UpdateFormCaption();
        }
        /// <summary>
        /// Keeps the splitter filling the client area whenever the container is resized.
        /// </summary>
        private void UpdateControl(object sender, EventArgs args)
        {
            UpdateControl();
        }
        private void UpdateControl()
        {
            sc_Splitter.Size = ClientSize;
        }
        /// <summary>
        /// Lays out the side panel: the logo keeps its 96 by 44 size in the bottom-right corner and
        /// the tree takes the rest. With a 200 by 600 client area the logo goes to (104, 556). The
        /// flipped splitter orientation decides whether the tree gives up height (Vertical) or
        /// width (Horizontal). The guard ignores the size events this layout raises itself.
        /// </summary>
        private void bc_Panel_UpdateControl(object sender, EventArgs args)
        {
            if (bc_Panel_UpdateControl_Active) return;
            try
            {
                bc_Panel_UpdateControl_Active = true;
                bc_Panel.SuspendLayout();
                tctv_TreatmentCase.SuspendLayout();
                Rectangle rLogo = default(Rectangle);
                rLogo.Width = logoW;
                rLogo.Height = logoH;
                switch (SplitterOrientation.ToOrientation().Flip())
                {
                    case Orientation.Vertical:
                        rLogo.Location = new Point(bc_Panel.ClientRectangle.Right - logoW, bc_Panel.ClientRectangle.Bottom - logoH);
                        dorbeliaLogo.Location = rLogo.Location;
                        tctv_TreatmentCase.Size = new Size(bc_Panel.ClientRectangle.Width, rLogo.Top - dY - ClientRectangle.Top);
                        break;
                    case Orientation.Horizontal:
                        rLogo.Location = new Point(bc_Panel.ClientRectangle.Right - rLogo.Width, bc_Panel.ClientRectangle.Bottom - rLogo.Height);
                        dorbeliaLogo.Location = rLogo.Location;
                        tctv_TreatmentCase.Size = new Size(rLogo.Left - bc_Panel.ClientRectangle.Left - dX, bc_Panel.Height);
                        break;
                }
            }
            catch (Exception ex)
            {
                ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(bc_Panel_UpdateControl)}: Exception updating location and size of the controls.", ex);
            }
            finally
            {
                tctv_TreatmentCase.ResumeLayout();
                bc_Panel.ResumeLayout();
                bc_Panel_UpdateControl_Active = false;
            }
        }
        /// <summary>
        /// Pushes the current case into the tree. While the flag is set, case and tree events are
        /// ignored by this container, so the case is not assigned back from the tree.
        /// </summary>
        private void UpdateCaseTreeData()
        {
            if (UpdateCaseTreeDataActive) return;
            try
            {
                UpdateCaseTreeDataActive = true;
                tctv_TreatmentCase.TreatmentCase = TreatmentCase_;
            }
            catch (Exception ex)
            {
                ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(UpdateCaseTreeData)}: Exception assigning treatment case data.", ex);
            }
            finally
            {
                UpdateCaseTreeDataActive = false;
            }
        }
        /// <summary>
        /// Keeps the shown tool when it applies to the selected object. Otherwise it shows the
        /// default tool for the object's type, registering an unknown object type first, and
        /// returns. When the tool stays, or no object is selected, the shown client is only given
        /// the current case.
        /// </summary>
        private void UpdateTreatmentToolSelection(TreatmentToolSelectionOrigins treatmentToolSelectionOrigin)
        {
            if (UpdateTreatmentToolSelectionActive) return;
            try
            {
                UpdateTreatmentToolSelectionActive = true;
                if (TreatmentCase_ != null)
                {
                    ITreatmentObject to = TreatmentCase_.SelectedTreatmentObject;
                    if (to != null)
                    {
                        TreatmentObjectToolTypes.NamedTypeWithControlObj[] applicable = WorkCtrlType_Applicable(to.GetType());
                        // A negative index means the shown control is not among the tools for this
                        // object type.
                        int idxActive = TreatmentObjectToolTypes.NamedTypeWithControlObj.IndexOf(ActiveControl, applicable);
                        if (idxActive < 0)
                        {
                            Type objType = to.GetType();
                            TypeLoaderWinCtrl.NamedType ntObj = TreatmentObjectTypes.Types.First(nt => nt.Type == objType);
                            if (ntObj == null)
                            {
                                TreatmentObjectTypes.Types_Append(objType);
                                ProgressStatusRequest($"Treatment object type '{objType.DisplayName()}' with code base '{objType.Assembly.CodeBase}' added.");
                                // If the type still cannot be found after appending, a NamedType
                                // is made for it directly.
                                ntObj = TreatmentObjectTypes.Types.First(nt => nt.Type == objType) ?? new TypeLoaderWinCtrl.NamedType(objType);
                            }
                            TreatmentObjectToolTypes.NamedTypeWithControlObj ntwcoDefault = TreatmentToolType_Default(ntObj);
                            ActiveControl = ntwcoDefault != null ? ntwcoDefault.Control : ActiveControl_Null;
                            return;
                        }
                    }
                }
                ITreatmentObjectContainerClientWinCtrl client = ActiveControl as ITreatmentObjectContainerClientWinCtrl;
                if (client != null)
                {
                    if (client.TreatmentCase != TreatmentCase) client.TreatmentCase = TreatmentCase;
                }
            }
            catch (Exception ex)
            {
                ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(UpdateTreatmentToolSelection)}: Exception assigning treatment tool.", ex);
            }
            finally
            {
                UpdateTreatmentToolSelectionActive = false;
            }
        }
        /// <summary>
        /// Keeps the tree's background in step with the container's.
        /// </summary>
        private void UpdateColor(object sender, EventArgs args)
        {
            tctv_TreatmentCase.BackColor = this.BackColor;
        }
        private void UpdateFont(object sender, EventArgs args)
        {
            UpdateSplitterMinSize();
        }
        /// <summary>
        /// Minimum size of the splitter's second panel. A vertical orientation uses the logo width
        /// 96, a horizontal one the logo height 44, and neither goes below 50, so horizontal gives
        /// 50.
        /// </summary>
        private void UpdateSplitterMinSize()
        {
            int minSize = 0;
            switch (SplitterOrientation.ToOrientation())
            {
                case Orientation.Vertical: minSize = logoW; break;
                case Orientation.Horizontal: minSize = logoH; break;
            }
            sc_Splitter.SplitContainer.Panel2MinSize = Math.Max(50, minSize);
        }
        /// <summary>
        /// Updates the text within the current panel
        /// </summary>
        /// <param name="targetControl">Controls to look inside to find a textfield labeled "EmptyWinCtrl"</param>
        /// <param name="controlName">text to put into the "EmptyWinCtrl"</param>
        private void UpdateEmptyCtrlText(Control targetControl, string controlName)
        {
            EmptyWinCtrl emptyCtrl = targetControl.Controls.Find("EmptyWinCtrl", true).FirstOrDefault() as EmptyWinCtrl;
            if (emptyCtrl != null)
            {
                emptyCtrl.UpdateText(controlName);
                // The mode follows the name. "Calibration film" and "Treatment plan" choose their
                // own modes, any name containing "Correction Strip" chooses lateral correction,
                // and every other name chooses the dose map mode. Without a matching child control
                // nothing happens.
                if (controlName == "Calibration film") emptyCtrl.FilmCalibrationMode();
                else if (controlName == "Treatment plan") emptyCtrl.FilmComparisonMode();
                else if (controlName.Contains("Correction Strip")) emptyCtrl.LateralCorrectionnMode();
                else emptyCtrl.DoseMapMode();
            }
        }
        #endregion

        #region Menus
        /// <summary>
        /// Runs when a main menu is attached and does nothing for an empty menu. It makes sure a
        /// Panel menu follows File, then hooks the Panel, File, Data and Help menus so their items
        /// are added each time they open. File, Data and Help must exist; a missing one throws, and
        /// the exception is reported.
        /// </summary>
        private void TreatmentObjectContainerWinCtrl_MainMenuStripChanged(object sender, EventArgs args)
        {
            try
            {
                MenuStrip ms = MainMenuStrip;
                ToolStripItemCollection items = ms.Items;
                if (items.Count > 0)
                {
                    ToolStripMenuItem mi_Panel;
                    FormFromControl ffc_ParentForm = ParentForm as FormFromControl;
                    int idxPanel = ToolStripItemIdxFromText("Panel", items);
                    if (idxPanel >= 0) mi_Panel = items[idxPanel] as ToolStripMenuItem;
                    else
                    {
                        mi_Panel = ToolStripMenuItemNew(Resources.Icons.PreDef.PanelBlank.ToBitmap(ToolStripMenuItemIconSize), "Panel");
                        items.Insert(ToolStripItemIdxFromText("File", items) + 1, mi_Panel);
                    }
                    // The Panel drop-down is cleared and rebuilt on every opening, so it always
                    // reflects the current case, selection and permissions.
                    mi_Panel.DropDownOpening += (s, e) =>
                    {
                        try
                        {
                            TreatmentObjectToolTypes.NamedTypeWithControlObj[] WorkCtrlType;
                            mi_Panel.DropDownItems.Clear();
                            string nameActive = null;
                            if (ActiveControl != null) nameActive = ActiveControl.GetType().FullName;
                            ITreatmentObject toSelected = null;
                            if (TreatmentCase_ != null) toSelected = TreatmentCase_.SelectedTreatmentObject;
                            // Only tools that apply to the selected object are listed. With no
                            // case or no selected object, the tool part stays empty.
                            if (toSelected != null) WorkCtrlType = WorkCtrlType_Applicable(toSelected.GetType());
                            else WorkCtrlType = new TreatmentObjectToolTypes.NamedTypeWithControlObj[0];
                            EventHandler eh_mi_Panel_Click = (ss, ee) =>
                            {
                                // Each tool item carries its tool's Type.FullName in Name. The click
                                // handler maps it back through the list captured when the menu
                                // opened.
                                string nameRequested = (ss as ToolStripMenuItem).Name;
                                for (int i = 0; i < WorkCtrlType.Length; i++)
                                {
                                    if (nameRequested.CompareTo(WorkCtrlType[i].Type.FullName) == 0)
                                    {
                                        ActiveControl = WorkCtrlType[i].Control;
                                        return;
                                    }
                                }
                                ExceptionRequest("PureSubstanceContainerWinCtrl.eh_mi_Panel_Click: WorkCtrlType with requested type '" + nameRequested + "' does not exists.");
                            };
                            // Tools are inserted at index 0 from last to first, so the menu keeps
                            // their order: for [A, B, C], inserting C, then B, then A gives A, B,
                            // C.
                            for (int i = WorkCtrlType.Length - 1; i >= 0; i--)
                            {
                                ToolStripMenuItem mi = ToolStripMenuItemNew(WorkCtrlType[i].DisplayName, eh_mi_Panel_Click, WorkCtrlType[i].Type.FullName == nameActive);
                                mi.Name = WorkCtrlType[i].Type.FullName;
                                mi.ToolTipText = WorkCtrlType[i].Type.Description();
                                // Tools other than the one shown get a half-transparent icon; the
                                // checked tool keeps none.
                                if (!mi.Checked) mi.Image = WorkCtrlType[i].Icon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize).MakeTransparent(0.5f);
                                mi_Panel.DropDownItems.Insert(0, mi);
                            }
                            // A separator is added only when tools were listed.
                            if (mi_Panel.DropDownItems.Count > 0) mi_Panel.DropDownItems.Add(new ToolStripSeparator());

                            // Each management submenu is built every time, but is added only when
                            // its permission flag is set.
                            ToolStripMenuItem mi_Tools = ToolStripMenuItemNew(Resources.Icons.PreDef.Tools2.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Tool management");
                            mi_Tools.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.Tools2.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Tool type management", new EventHandler((ss, ee) =>
                            {
                                TreatmentObjectToolTypes.TypeDialogEdit(this);
                                // The tree is refreshed after the tool types are edited, as it
                                // shows tools per object.
                                tctv_TreatmentCase.UpdateCaseTree(false);
                            })));
                            mi_Tools.DropDownItems.Add(new ToolStripSeparator());
                            mi_Tools.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.Undo.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Reset to default tools", new EventHandler((ss, ee) =>
                            {
                                TreatmentObjectToolTypes.Types_Assign(TreatmentObjectToolTypes.DefaultTypes);
                            })));
                            mi_Tools.DropDownItems.Add(ToolStripMenuItemNew("Always include default tools", new EventHandler((ss, ee) =>
                            {
                                TreatmentObjectToolTypes.AlwaysIncludeDefault = !TreatmentObjectToolTypes.AlwaysIncludeDefault;
                                if (TreatmentObjectToolTypes.AlwaysIncludeDefault)
                                {
                                    // Types is assigned to itself so its setter runs again with
                                    // the defaults now required.
                                    TreatmentObjectToolTypes.Types = TreatmentObjectToolTypes.Types;
                                    tctv_TreatmentCase.UpdateCaseTree(false);
                                }
                            }), TreatmentObjectToolTypes.AlwaysIncludeDefault));
                            if (TreatmentObjectToolTypes.TypeManagementPermission_TreatmentTool) mi_Panel.DropDownItems.Add(mi_Tools);

                            ToolStripMenuItem mi_Objects = ToolStripMenuItemNew(Resources.Icons.PreDef.DocNew.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Treatment object management");
                            mi_Objects.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DocNew.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Object type management", new EventHandler((ss, ee) => TreatmentObjectTypes.TypeDialogEdit(this))));
                            mi_Objects.DropDownItems.Add(new ToolStripSeparator());
                            mi_Objects.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.Undo.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Reset to default treatment object types", new EventHandler((ss, ee) => TreatmentObjectTypes.Types_Assign(TreatmentObjectTypes.DefaultTypes))));
                            mi_Objects.DropDownItems.Add(ToolStripMenuItemNew("Always include default treatment object types", new EventHandler((ss, ee) =>
                            {
                                TreatmentObjectTypes.AlwaysIncludeDefault = !TreatmentObjectTypes.AlwaysIncludeDefault;
                                if (TreatmentObjectTypes.AlwaysIncludeDefault) TreatmentObjectTypes.Types = TreatmentObjectTypes.Types;
                            }), TreatmentObjectTypes.AlwaysIncludeDefault));
                            mi_Objects.DropDownItems.Add(ToolStripMenuItemNew("Add new treatment object types of read cases", new EventHandler((ss, ee) =>
                            {
                                TreatmentCase_IncludeUnkownType = !TreatmentCase_IncludeUnkownType;
                                // Turning the option on with a case open adds that case's object
                                // types at once.
                                if (TreatmentCase_IncludeUnkownType && TreatmentCase != null) TreatmentObjectTypes.Types_Append((~TreatmentCase.TObj).Convert(tox => tox.GetType()));
                            }), TreatmentCase_IncludeUnkownType));
                            if (TreatmentObjectToolTypes.TypeManagementPermission_TreatmentTool) mi_Panel.DropDownItems.Add(mi_Objects);

                            ToolStripMenuItem mi_Readers = ToolStripMenuItemNew(Resources.Icons.PreDef.DoseReader.ToBitmap(ToolStripMenuItemIconSize), "Dose plan reader management");
                            mi_Readers.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DoseReader.ToBitmap(ToolStripMenuItemIconSize), "Reader type management", new EventHandler((ss, ee) => DosePlanReaderTypes.TypeDialogEdit(this))));
                            mi_Readers.DropDownItems.SeparatorAdd();
                            mi_Readers.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.Undo.ToBitmap(ToolStripMenuItemIconSize), "Reset to default reader types", new EventHandler((ss, ee) => DosePlanReaderTypes.Types_Assign(DosePlanReaderTypes.DefaultTypes))));
                            mi_Readers.DropDownItems.Add(ToolStripMenuItemNew("Always include default reader types", new EventHandler((ss, ee) =>
                            {
                                DosePlanReaderTypes.AlwaysIncludeDefault = !DosePlanReaderTypes.AlwaysIncludeDefault;
                                if (DosePlanReaderTypes.AlwaysIncludeDefault) DosePlanReaderTypes.Types = DosePlanReaderTypes.Types;
                            }), DosePlanReaderTypes.AlwaysIncludeDefault));
                            mi_Readers.DropDownItems.Add(ToolStripMenuItemNew("Show menu to preselect reader type", new EventHandler((ss, ee) => TreatmentObject_DoseToPlanComparison.DosePlanReaderPreselectionMenu = !TreatmentObject_DoseToPlanComparison.DosePlanReaderPreselectionMenu), TreatmentObject_DoseToPlanComparison.DosePlanReaderPreselectionMenu));
                            if (DosePlanReaderTypes.TypeManagementPermission_DosePlanReader) mi_Panel.DropDownItems.Add(mi_Readers);

                            ToolStripMenuItem mi_Writers = ToolStripMenuItemNew(Resources.Icons.PreDef.ProfileWriter.ToBitmap(ToolStripMenuItemIconSize), "Profile writer management");
                            mi_Writers.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.ProfileWriter.ToBitmap(ToolStripMenuItemIconSize), "Writer type management", new EventHandler((ss, ee) => UnitNumberProfileFileHandlerColl.TypeDialogEdit(this))));
                            mi_Writers.DropDownItems.SeparatorAdd();
                            mi_Writers.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.Undo.ToBitmap(ToolStripMenuItemIconSize), "Reset to default writer types", new EventHandler((ss, ee) => UnitNumberProfileFileHandlerColl.HandlerTypes = (ArrayReadOnlyScalar<Type>)UnitNumberProfileFileHandlerColl.HandlerTypesDefault)));
                            if (UnitNumberProfileFileHandlerColl.TypeManagementPermission_ProfileWriter) mi_Panel.DropDownItems.Add(mi_Writers);

                            ToolStripMenuItem mi_Calibration = ToolStripMenuItemNew(Resources.Icons.PreDef.FilmCalibrationDose.ToBitmap(ToolStripMenuItemIconSize), "Calibration function management");
                            mi_Calibration.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.FilmCalibrationDose.ToBitmap(ToolStripMenuItemIconSize), "Calibration function management", new EventHandler((ss, ee) => CalibrationFunctionEquationWinCtrl.TypeDialogEdit(this))));
                            mi_Calibration.DropDownItems.SeparatorAdd();
                            mi_Calibration.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.Undo.ToBitmap(ToolStripMenuItemIconSize), "Reset to default calibration function types", new EventHandler((ss, ee) => CalibrationFunctionEquationWinCtrl.CalibrationEquationTypes_Default = CalibrationFunctionEquationWinCtrl.CalibrationEquationTypes_DefaultDefault)));
                            mi_Calibration.DropDownItems.Add(ToolStripMenuItemNew("Always include default calibration function types", new EventHandler((ss, ee) =>
                            {
                                CalibrationFunctionEquationWinCtrl.AlwaysIncludeDefault = !CalibrationFunctionEquationWinCtrl.AlwaysIncludeDefault;
                                if (CalibrationFunctionEquationWinCtrl.AlwaysIncludeDefault) CalibrationFunctionEquationWinCtrl.CalibrationEquationTypes_Default = CalibrationFunctionEquationWinCtrl.CalibrationEquationTypes_Default;
                            }), CalibrationFunctionEquationWinCtrl.AlwaysIncludeDefault));
                            if (CalibrationFunctionEquationWinCtrl.TypeManagementPermission_CalibrationFunction) mi_Panel.DropDownItems.Add(mi_Calibration);

                            ToolStripMenuItem mi_ComparisonMap = ToolStripMenuItemNew(Resources.Icons.PreDef.ComparerDeltaMap.ToBitmap(ToolStripMenuItemIconSize), "Bitmap comparison map management");
                            mi_ComparisonMap.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.ComparerDeltaMap.ToBitmap(ToolStripMenuItemIconSize), "Bitmap comparison map management", new EventHandler((ss, ee) => BitmapComparerMappingButtonWinCtrl.TypeDialogEdit(this))));
                            mi_ComparisonMap.DropDownItems.SeparatorAdd();
                            mi_ComparisonMap.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.Undo.ToBitmap(ToolStripMenuItemIconSize), "Reset to default comparison map types", new EventHandler((ss, ee) => BitmapComparerMappingButtonWinCtrl.BitmapComparerMapping_TypesKnown = BitmapComparerMappingButtonWinCtrl.BitmapComparerMapping_TypesKnown_Default)));
                            mi_ComparisonMap.DropDownItems.Add(ToolStripMenuItemNew("Always include default comparison map types", new EventHandler((ss, ee) =>
                            {
                                BitmapComparerMappingButtonWinCtrl.AlwaysIncludeDefault = !BitmapComparerMappingButtonWinCtrl.AlwaysIncludeDefault;
                                if (BitmapComparerMappingButtonWinCtrl.AlwaysIncludeDefault) BitmapComparerMappingButtonWinCtrl.BitmapComparerMapping_TypesKnown = (ArrayReadOnlyScalar<TypeLoaderWinCtrl.NamedTypeWithObj>)~BitmapComparerMappingButtonWinCtrl.BitmapComparerMapping_TypesKnown;
                            }), BitmapComparerMappingButtonWinCtrl.AlwaysIncludeDefault));
                            if (BitmapComparerMappingButtonWinCtrl.TypeManagementPermission) mi_Panel.DropDownItems.Add(mi_ComparisonMap);

                            // The tree-location submenu and "Rebuilt panel" always close the Panel
                            // menu.
                            mi_Panel.DropDownItems.SeparatorAddIfNonEmpty();
                            mi_Panel.DropDownItems.Add(ToolStripMenuItem_SelectorLocation);
                            mi_Panel.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.PanelBlank.ToBitmap(ToolStripBarIconSize).MakeTransparent(0.5f).Overlay(Resources.Icons.PreDef.New1.ToBitmap(ToolStripBarIconSize), 0.5f, ContentAlignment.BottomLeft), "Rebuilt panel", new EventHandler((ss, ee) => ActiveControlReassign()), false, ActiveControl != ActiveControl_Null || tctv_TreatmentCase.TreatmentCaseTObjToolType != null));
                        }
                        catch (Exception ex)
                        {
                            ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(TreatmentObjectContainerWinCtrl_MainMenuStripChanged)}.mi_Panel.DropDownOpening: Exception adding items to tool strip item.", ex);
                        }
                    };

                    // On every opening of File, the load, save and new-case items go to the top,
                    // followed by up to 16 recent cases and a separator. "Ask before exit" goes
                    // directly below Exit, and the reload option into the Configuration submenu.
                    ToolStripMenuItem mi_File = items[ToolStripItemIdxFromText("File", items)] as ToolStripMenuItem;
                    mi_File.DropDownOpening += (s, e) =>
                    {
                        try
                        {
                            int idx = 0;
                            ToolStripItem[] loadSaveItems = ToolStripMenuItem_TreatmentCaseLoadSaveClose();
                            for (int i = 0; i < loadSaveItems.Length; i++) mi_File.DropDownItems.Insert(idx++, loadSaveItems[i]);
                            ToolStripMenuItem mi_Recent = ToolStripMenuItemNew(TreatmentCaseHeaderIcon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize), "Recent treatment cases");
                            ToolStripMenuItem[] recentItems = ToolStripMenuItem_RecentTreatmentCaseLoad(RecententTreatmentCaseUseFileName, TreatmentCase != null ? TreatmentCase.Header.LastKnownFileName : string.Empty, this);
                            for (int i = 0; i < Math.Min(RecentTreatmentCases_LengthMax, recentItems.Length); i++) mi_Recent.DropDownItems.Add(recentItems[i]);
                            if (mi_Recent.DropDownItems.Count > 0)
                            {
                                mi_Recent.DropDownItems.SeparatorAdd();
                                mi_Recent.DropDownItems.Add(ToolStripMenuItemNew("Show recent cases " + (RecententTreatmentCaseUseFileName ? "treatment headers" : "file names"), new EventHandler((ss, ee) => RecententTreatmentCaseUseFileName = !RecententTreatmentCaseUseFileName)));
                                mi_File.DropDownItems.Insert(idx++, mi_Recent);
                            }
                            mi_File.DropDownItems.SeparatorAdd(idx++);
                            if (ffc_ParentForm != null)
                            {
                                AskBeforeExiting = ffc_ParentForm.AskBeforeExiting;
                                // "Ask before exit" is placed directly below the Exit item and
                                // writes its state to both this container and the form.
                                idx = ToolStripItemIdxFromText("Exit", mi_File.DropDownItems) + 1;
                                mi_File.DropDownItems.Insert(idx++, ToolStripMenuItemNew("Ask before exit", new EventHandler((ss, ee) =>
                                {
                                    AskBeforeExiting = !AskBeforeExiting;
                                    ffc_ParentForm.AskBeforeExiting = AskBeforeExiting;
                                }), ffc_ParentForm.AskBeforeExiting));
                            }
                            ToolStripMenuItem mi_Configuration = mi_File.DropDownItems[ToolStripItemIdxFromText("Configuration", mi_File.DropDownItems)] as ToolStripMenuItem;
                            // The reload option goes two places after the index returned by
                            // SeparatorIndexFromTop(1) in the Configuration submenu.
                            idx = mi_Configuration.DropDownItems.SeparatorIndexFromTop(1) + 2;
                            mi_Configuration.DropDownItems.Insert(idx++, ToolStripMenuItemNew("Reload last case with configuration", new EventHandler((ss, ee) => TreatmentCase_ReloadWhenDeserialized = !TreatmentCase_ReloadWhenDeserialized), TreatmentCase_ReloadWhenDeserialized));
                        }
                        catch (Exception ex)
                        {
                            ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(TreatmentObjectContainerWinCtrl_MainMenuStripChanged)}.mi_File.DropDownOpening: Exception adding items to tool strip item.", ex);
                        }
                    };

                    // On every opening of Data, the patient, case and scanner editors go to the
                    // top. A separator and the partial-read toggle go into Preferences > File
                    // management.
                    ToolStripMenuItem mi_Data = items[ToolStripItemIdxFromText("Data", items)] as ToolStripMenuItem;
                    mi_Data.DropDownOpening += (s, e) =>
                    {
                        try
                        {
                            int idx = 0;
                            mi_Data.DropDownItems.Insert(idx++, ToolStripMenuItemNew(Resources.Icons.PreDef.User1.ToBitmap(ToolStripBarIconSize), "Patient data", new EventHandler((ss, ee) => TreatmentHeaderEdit())));
                            mi_Data.DropDownItems.Insert(idx++, ToolStripMenuItemNew(TreatmentCaseHeaderIcon.ToBitmap(ToolStripBarIconSize), "Treatment case data", new EventHandler((ss, ee) => TreatmentCaseHeaderEdit())));
                            mi_Data.DropDownItems.Insert(idx++, ToolStripMenuItemNew(Resources.Icons.PreDef.ScannerBlue.ToBitmap(ToolStripBarIconSize), "Scanner data", new EventHandler((ss, ee) => ScannerHeaderEdit())));
                            ToolStripMenuItem mi_Preferences = mi_Data.DropDownItems[ToolStripItemIdxFromText("Preferences", mi_Data.DropDownItems)] as ToolStripMenuItem;
                            ToolStripMenuItem mi_FileManagement = mi_Preferences.DropDownItems[ToolStripItemIdxFromText("File management", mi_Preferences.DropDownItems)] as ToolStripMenuItem;
                            mi_FileManagement.DropDownItems.SeparatorAdd(idx++);
                            idx += AddMenuItem_TreatmentCase_AllowPartialTObj(mi_FileManagement.DropDownItems, idx);
                        }
                        catch (Exception ex)
                        {
                            ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(TreatmentObjectContainerWinCtrl_MainMenuStripChanged)}.mi_Data.DropDownOpening: Exception adding items to tool strip item.", ex);
                        }
                    };

                    // On every opening of Help, a user guide item goes to the top, followed by a
                    // separator, and a web pages submenu is placed two items after "Generate
                    // license data". Each link item starts an external process with its fixed
                    // address, shows that address as its tooltip, and reports a failure to start.
                    ToolStripMenuItem mi_Help = items[ToolStripItemIdxFromText("Help", items)] as ToolStripMenuItem;
                    mi_Help.DropDownOpening += (s, e) =>
                    {
                        try
                        {
                            string Dorbelia_add = "www.vendor.example";
                            string Minetra_add = "http://film.example/";
                            string FilmQAPro_add = "www.guide.example";
                            ToolStripMenuItem mi_Guide = ToolStripMenuItemNew(Resources.Icons.PreDef.MineTraFramed.ToBitmap(ToolStripMenuItemIconSize), "FilmQA Pro User's Guide", new EventHandler((ss, ee) =>
                            {
                                try
                                {
                                    System.Diagnostics.Process.Start("IExplore.exe", FilmQAPro_add);
                                }
                                catch (Exception ex) { ExceptionRequest($"TreatmentObjectContainerWinCtrl.MainMenuStripChanged: Exception starting internet explorer to access '{FilmQAPro_add}'.", ex); }
                            }));
                            mi_Guide.ToolTipText = FilmQAPro_add;
                            ToolStripMenuItem mi_Dorbelia = ToolStripMenuItemNew(Resources.Icons.PreDef.DorbeliaB.ToBitmap(ToolStripMenuItemIconSize), "Dorbelia", new EventHandler((ss, ee) =>
                            {
                                try
                                {
                                    System.Diagnostics.Process.Start("IExplore.exe", Dorbelia_add);
                                }
                                catch (Exception ex) { ExceptionRequest($"TreatmentObjectContainerWinCtrl.MainMenuStripChanged: Exception starting internet explorer to access '{Dorbelia_add}'.", ex); }
                            }));
                            mi_Dorbelia.ToolTipText = Dorbelia_add;
                            ToolStripMenuItem mi_Minetra = ToolStripMenuItemNew(Resources.Icons.PreDef.MineTra.ToBitmap(ToolStripMenuItemIconSize), "MineTra", new EventHandler((ss, ee) =>
                            {
                                try
                                {
                                    System.Diagnostics.Process.Start("IExplore.exe", Minetra_add);
                                }
                                catch (Exception ex) { ExceptionRequest($"TreatmentObjectContainerWinCtrl.MainMenuStripChanged: Exception starting internet explorer to access '{Minetra_add}'.", ex); }
                            }));
                            mi_Minetra.ToolTipText = Minetra_add;
                            ToolStripMenuItem mi_WebPages = ToolStripMenuItemNew(Resources.Icons.PreDef.GlobeConnected.ToBitmap(ToolStripMenuItemIconSize), "Web pages");
                            mi_WebPages.DropDownItems.Add(mi_Dorbelia);
                            mi_WebPages.DropDownItems.Add(mi_Minetra);
                            int idx = ToolStripItemIdxFromText("Generate license data", mi_Help.DropDownItems);
                            mi_Help.DropDownItems[idx].ToolTipText = "Generates data to apply for a license to run FilmQA software locally.\nThis might take a minute.";
                            idx += 2;
                            mi_Help.DropDownItems.Insert(idx++, mi_WebPages);
                            mi_Help.DropDownItems.Insert(idx++, new ToolStripSeparator());
                            idx = 0;
                            mi_Help.DropDownItems.Insert(idx++, mi_Guide);
                            mi_Help.DropDownItems.SeparatorAdd(idx++);
                        }
                        catch (Exception ex)
                        {
                            ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(TreatmentObjectContainerWinCtrl_MainMenuStripChanged)}.mi_Help.DropDownOpening: Exception adding items to tool strip item.", ex);
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(TreatmentObjectContainerWinCtrl_MainMenuStripChanged)}: Exception adding items to main menu strip.", ex);
            }
        }
        /// <summary>
        /// Adds the tree-location submenu and returns how many items were added, which is 1.
        /// </summary>
        public int AddMenuItem_SelectorLocation(ToolStripItemCollection tsic)
        {
            int countStart = tsic.Count;
            tsic.Add(ToolStripMenuItem_SelectorLocation);
            return tsic.Count - countStart;
        }
        public int AddMenuItem_Options(ToolStripItemCollection tsic)
        {
            return AddMenuItem_Options(tsic, true);
        }
        /// <summary>
        /// Looks up an existing Options item by text, clearing its drop-down, or creates one. When
        /// the submenu has items and AddAsSubmenu is false, its items move into tsic and the
        /// submenu is disposed. Returns how many items tsic gained.
        /// </summary>
        public int AddMenuItem_Options(ToolStripItemCollection tsic, bool AddAsSubmenu)
        {
            int countStart = tsic.Count;
            ToolStripMenuItem mi_Options;
            int idxOptions = ToolStripItemIdxFromText(ToolStripMenuItemText_Options, tsic);
            if (idxOptions >= 0)
            {
                mi_Options = tsic[idxOptions] as ToolStripMenuItem;
                mi_Options.DropDownItems.Clear();
            }
            else mi_Options = ToolStripMenuItemNew(ToolStripMenuItemText_Options);
            if (mi_Options.DropDownItems.Count > 0)
            {
                if (!AddAsSubmenu)
                {
                    tsic.AddRange(mi_Options.DropDownItems.RemoveAll());
                    mi_Options.Dispose();
                }
                else if (idxOptions < 0) tsic.Add(mi_Options);
            }
            return tsic.Count - countStart;
        }
        /// <summary>
        /// Submenu with one item per AlignmentDirection value. The item for the current location is
        /// checked, and choosing one sets SelectorLocation.
        /// </summary>
        private ToolStripMenuItem ToolStripMenuItem_SelectorLocation
        {
            get
            {
                Bitmap bmp = SelectorLocation.ToPanelOrientationToHere().ToIcon().ToBitmap(ToolStripMenuItemIconSize);
                string txt = tctv_TreatmentCase.Text + " location";
                ToolStripItem[] locationItems = (Enum.GetValues(typeof(AlignmentDirection)) as AlignmentDirection[]).Convert(adx => ToolStripMenuItemNew(adx.ToPanelOrientationToHere().ToIcon().ToBitmap(ToolStripMenuItemIconSize), adx.DisplayName(), new EventHandler((s, ea) => SelectorLocation = adx), SelectorLocation == adx));
                return ToolStripMenuItemNew(bmp, txt, locationItems);
            }
        }
        /// <summary>
        /// "Load" is always offered. With a case, "New empty case" and "Save as" follow, and "Save"
        /// with Ctrl+S only when the case already has a file name. Patient names appear in the text
        /// unless the last name is "N/A".
        /// </summary>
        public ToolStripMenuItem[] ToolStripMenuItem_TreatmentCaseLoadSaveClose()
        {
            ArrayList al = new ArrayList();
            al.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpenRadiation.ToBitmap(ToolStripMenuItemIconSize), "Load treatment case from file", new EventHandler((s, e) => tctv_TreatmentCase.OpenTreatmentCase())));
            if (TreatmentCase != null)
            {
                string caseName = "treatment case";
                if (TreatmentCase.Header.Id.PatientLastName != "N/A") caseName = $"'{TreatmentCase.Header.Id.PatientLastName}, {TreatmentCase.Header.Id.PatientFirstName}' case";
                al.Add(ToolStripMenuItemNew(NewEmptyCaseMenuIcon(), "New empty case", new EventHandler(NewEmptyCaseEventHandler)));
                Image imgSave = Resources.Icons.PreDef.DiskSave.ToBitmap(FormFromControl.ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.OverlayRadiation.ToBitmap(ToolStripMenuItemIconSize));
                if (TreatmentCase.Header.LastKnownFileName != string.Empty)
                {
                    ToolStripMenuItem mi_Save = ToolStripMenuItemNew(imgSave, "Save " + caseName, new EventHandler((s, e) =>
                    {
                        try
                        {
                            TreatmentCase_Serialize(TreatmentCase.Header.LastKnownFileName, TreatmentCase, this);
                            UpdateFormCaption();
                        }
                        catch (Exception ex) { ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(ToolStripMenuItem_TreatmentCaseLoadSaveClose)}: Exception saving case data.", ex); }
                    }));
                    mi_Save.ShortcutKeys = Keys.S | Keys.Control;
                    mi_Save.ShowShortcutKeys = true;
                    mi_Save.ShortcutKeyDisplayString = "Ctrl+S";
                    al.Add(mi_Save);
                    // Once "Save" has taken the save icon, "Save as" gets none.
                    imgSave = null;
                }
                al.Add(ToolStripMenuItemNew(imgSave, "Save " + caseName + " as ...", new EventHandler((s, e) => TreatmentCase_FileSaveWithDialog(TreatmentCase, this))));
            }
            return al.ToArray(typeof(ToolStripMenuItem)) as ToolStripMenuItem[];
        }
        private static Image NewEmptyCaseMenuIcon()
        {
            return Resources.Icons.PreDef.New1.ToBitmap(ToolStripMenuItemIconSize).MakeTransparent(0.5f).Overlay(Resources.Icons.PreDef.OverlayRadiation.ToBitmap(ToolStripMenuItemIconSize));
        }
        /// <summary>
        /// A changed case is offered for saving first. Cancel, or Yes followed by a failed or
        /// cancelled save, keeps it; No discards the changes.
        /// </summary>
        private void NewEmptyCaseEventHandler(object sender, EventArgs e)
        {
            try
            {
                if (((IChangeable)TreatmentCase).DataChanged)
                {
                    switch (TreatmentCase_FileSaveMessageBox(TreatmentCase))
                    {
                        case DialogResult.Yes:
                            if (!TreatmentCase_FileSaveWithDialog(TreatmentCase, this)) return;
                            break;
                        case DialogResult.Cancel:
                            return;
                    }
                }
                // Assigning null makes the setter create a new case, holding one object of the
                // startup type when the startup mode names one.
                TreatmentCase = null;
            }
            catch (Exception ex)
            {
                ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(ToolStripMenuItem_TreatmentCaseLoadSaveClose)}: Exception nulling case data.", ex);
            }
        }
        public event CancelEventHandler ContextMenuStrip_Opening;
        public event CancelEventHandler ContextMenuStrip_Logo_Opening;
        /// <summary>
        /// Forwards subscriptions by reflection to the shown control's
        /// add_/remove_ContextMenuStrip_Opening accessors. A control without them is left alone, so
        /// no handler is attached.
        /// </summary>
        private event CancelEventHandler ContextMenuStrip_ActiveControl_Opening
        {
            add
            {
                System.Reflection.MethodInfo mi = ActiveControl.GetType().GetMethod("add_ContextMenuStrip_Opening");
                if (mi != null) mi.Invoke(ActiveControl, new object[] { value });
            }
            remove
            {
                System.Reflection.MethodInfo mi = ActiveControl.GetType().GetMethod("remove_ContextMenuStrip_Opening");
                if (mi != null) mi.Invoke(ActiveControl, new object[] { value });
            }
        }
        /// <summary>
        /// Rebuilds the context menu on every opening and lets ContextMenuStrip_Opening subscribers
        /// add items. A menu still empty afterwards is not shown.
        /// </summary>
        private void TreatmentObjectContainerWinCtrl_ContextMenuStrip_Opening(object sender, CancelEventArgs args)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();
            AddMenuItem_Options(tsic, true);
            ContextMenuStrip_Opening?.Invoke(sender, args);
            if (tsic.Count == 0) args.Cancel = true;
        }
        /// <summary>
        /// The shown control's context menu is cancelled when it has no items.
        /// </summary>
        private void ActiveControl_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            if (tsic.Count == 0) e.Cancel = true;
        }
        #endregion

        #region Form Events
        /// <summary>
        /// On load, sets a minimum side-panel size of 100, schedules the delayed case loading when
        /// something is waiting, hooks the exit check into the parent form, and in
        /// TreatmentCaseAtLoad mode shows the image editor with a new empty case.
        /// </summary>
        private void this_Load(object sender, EventArgs e)
        {
            try
            {
                Invalidate(true);
                SuspendLayout();
                sc_Splitter.SplitContainer.Panel1MinSize = 100;
                EventHandler thisLoadCase = (a, b) => // Operation could last very long when bitmaps generating time stamps are currently under construction!
                {
                    try
                    {
                        // Holding Ctrl when the timer fires skips loading and only reports it.
                        if (Control.ModifierKeys != Keys.Control)
                        {
                            ITreatmentCase tcase = null;
                            string txtTreatmentCase = string.Empty;
                            // A waiting file that exists wins over a parked case object. A read
                            // error is reported and leaves tcase null.
                            if (!TreatmentCase_AssignAtLoad_FileName.IsNullOrTrimmedEmpty() && File.Exists(TreatmentCase_AssignAtLoad_FileName))
                            {
                                FileInfo fiCaseLoad = new FileInfo(TreatmentCase_AssignAtLoad_FileName);
                                try
                                {
                                    ProgressStatusRequest($"Loading treatment case from '{TreatmentCase_AssignAtLoad_FileName}', size = {(fiCaseLoad.Length / 1E6).ToString("0.#")} MB.");
                                    tcase = new TreatmentCase(TreatmentCase_AssignAtLoad_FileName);
                                    txtTreatmentCase = $"Treatment case loaded from '{TreatmentCase_AssignAtLoad_FileName}', size = {(fiCaseLoad.Length / 1E6).ToString("0.#")} MB.";
                                }
                                catch (Exception ex) { ExceptionRequest($"Exception loading treatment case from '{TreatmentCase_AssignAtLoad_FileName}', size = {(fiCaseLoad.Length / 1E6).ToString("0.#")} MB.", ex); }
                            }
                            else if (TreatmentCase_AssignAtLoad != null)
                            {
                                ProgressStatusRequest($"Treatment case '{TreatmentCaseHeaderToName(TreatmentCase_AssignAtLoad.Header)}' loaded, assigning data.");
                                tcase = TreatmentCase_AssignAtLoad;
                                txtTreatmentCase = $"Treatment case '{TreatmentCaseHeaderToName(TreatmentCase_AssignAtLoad.Header)}' loaded and assigned.";
                            }
                            // Both hand-over values are cleared whether or not loading succeeded,
                            // so the step runs only once.
                            TreatmentCase_AssignAtLoad = null;
                            TreatmentCase_AssignAtLoad_FileName = null;
                            // The case is assigned on the UI thread. A null tcase makes the setter
                            // create a new case, and the tree then selects its first node.
                            InvokeSmart(new EventHandler((d, s) =>
                            {
                                TreatmentCase = tcase;
                                ProgressStatusRequest(txtTreatmentCase);
                                tctv_TreatmentCase.SelectFirstNode();
                            }));
                        }
                        else
                        {
                            ProgressStatusRequest("Ctrl key pressed, treatment case reload suppressed.");
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(TreatmentObjectContainerWinCtrl)}_LoadCase: Exception loading treatment case.", ex);
                    }
                    finally
                    {
                        // The parent form and this control are enabled again in every case, also
                        // after an error.
                        if (ParentForm != null) ParentForm.Enabled = true;
                        Enabled = true;
                    }
                };
                // The timer is set up only when a file exists or a case is parked.
                if (!TreatmentCase_AssignAtLoad_FileName.IsNullOrTrimmedEmpty() && File.Exists(TreatmentCase_AssignAtLoad_FileName) || TreatmentCase_AssignAtLoad != null)
                {
                    // Fires once, after 1900 ms in TreatmentCaseAtLoad mode and after 500 ms
                    // otherwise; the period Infinite stops it from repeating.
                    int duration = StartupMode == StartupMode.TreatmentCaseAtLoad ? 1900 : 500;
                    tim_Load = new System.Threading.Timer(new System.Threading.TimerCallback((object obj) =>
                    {
                        // The timer runs on a thread-pool thread; Invoke moves the loading step
                        // onto the UI thread.
                        Invoke(thisLoadCase);
                        if (tim_Load != null)
                        {
                            tim_Load.Dispose();
                            tim_Load = null;
                        }
                    }), null, duration, System.Threading.Timeout.Infinite);
                    ProgressStatusRequest("Preparing to load treatment case.");
                }
                // In TreatmentCaseAtLoad mode a new case is created at once if none is set.
                if (TreatmentCase == null && StartupMode == StartupMode.TreatmentCaseAtLoad)
                {
                    TreatmentCase = new TreatmentCase();
                }
                if (ParentForm != null)
                {
                    // A FormFromControl is asked through OnApplicationExitInitiating; other forms
                    // through Closing. Either way ParentForm_Exiting can cancel the exit.
                    if (ParentForm is FormFromControl ffc) ffc.OnApplicationExitInitiating += ParentForm_Exiting;
                    else ParentForm.Closing += ParentForm_Exiting;
                }
                if (StartupMode == StartupMode.TreatmentCaseAtLoad)
                {
                    // supress annoying "fall back behavior" of UpdateTreatmentToolSelection when startup case file defines the control
                    ActiveControl = TreatmentObjectToolTypes.Types[TreatmentToolTypeIndex(typeof(TreatmentToolWinCtrl_ImageEditor))].Control;
                }
            }
            catch (Exception ex) { ExceptionRequest(nameof(TreatmentObjectContainerWinCtrl) + $".{nameof(TreatmentObjectContainerWinCtrl)}_Load: Exception loading container panel.", ex); }
            finally { ResumeLayout(); }
        }
        /// <summary>
        /// Runs before the application or form closes. It offers to save a changed case, then saves
        /// the shared case and patient lists when they changed. Setting e.Cancel stops the exit.
        /// </summary>
        private void ParentForm_Exiting(object sender, CancelEventArgs e)
        {
            ITreatmentCase tc = TreatmentCase;
            if (tc is object)
            {
                // The prompt appears only when the case changed and at least one object holds a
                // non-empty bitmap.
                if (((IChangeable)tc).DataChanged && tc.TObj.First(tox => tox.BitmapManagedArray.First(bmx => bmx.IsNotNullOrEmpty()) != null) != null)
                {
                    System.Windows.Forms.DialogResult rslt_DialogResult = TreatmentCase_FileSaveMessageBox(tc);
                    // Yes cancels the exit when the save fails or is cancelled. Cancel stops the
                    // exit, and No continues without saving.
                    if (rslt_DialogResult == DialogResult.Yes) e.Cancel = !TreatmentCase_FileSaveWithDialog(tc, this);
                    else if (rslt_DialogResult == DialogResult.Cancel) e.Cancel = true;
                    if (e.Cancel) ProgressStatusRequest($"Application exit cancelled.");
                }
            }
            try
            {
                // The lists are saved whatever the case answer was. A failed save is reported and
                // cancels the exit.
                if (TreatmentCaseHeaderColl.DataChanged)
                {
                    ProgressStatusRequest($"Saving 'Case list' to {TreatmentCaseHeaderColl.LastKnownFileName}.");
                    TreatmentCaseHeaderColl.Save();
                }
            }
            catch (Exception ex) { ExceptionRequest($"Exception saving 'Case list', closing application cancelled.", ex); e.Cancel = true; }
            try
            {
                if (TreatmentHeaderColl.DataChanged)
                {
                    ProgressStatusRequest($"Saving 'Patient list' to {TreatmentHeaderColl.LastKnownFileName}.");
                    TreatmentHeaderColl.Save();
                }
            }
            catch (Exception ex) { ExceptionRequest($"Exception saving 'Patient list', closing application cancelled.", ex); e.Cancel = true; }
        }
        /// <summary>
        /// Disposes the remembered tool entries, then clears and disposes the table and drops it.
        /// </summary>
        private void this_Disposed(object sender, EventArgs e)
        {
            if (ToolType_LastUsed != null)
            {
                ToolType_LastUsed.ToObjectArray().Dispose();
                ToolType_LastUsed.Clear();
                ToolType_LastUsed.Dispose();
                ToolType_LastUsed = null;
            }
        }
        /// <summary>
        /// Refreshes the caption whenever TreatmentCaseChange is raised.
        /// </summary>
        private void this_TreatmentCaseChange(object sender, EventArgs e)
        {
            UpdateFormCaption();
        }

        #region Events of contained and assigned objects
        /// <summary>
        /// When the shown control's type is no longer registered, the first tool that applies to
        /// the selected object is shown instead. Ignored while SetObjectData runs.
        /// </summary>
        private void TreatmentObjectToolTypes_TypesChanged(object sender, EventArgs e)
        {
            if (SetObjectDataActive) return;
            Type ActiveControlType = null;
            if (ActiveControl != null) ActiveControlType = ActiveControl.GetType();
            if (TreatmentObjectToolTypes.Types.First(ntwcox => ntwcox.Type == ActiveControlType) == null)
            {
                if (TreatmentCase is object)
                {
                    ITreatmentObject to = TreatmentCase.SelectedTreatmentObject;
                    if (to != null)
                    {
                        Type SelectedTreatmentObjectType = to.GetType();
                        TreatmentObjectToolTypes.NamedTypeWithControlObj ntwco = TreatmentObjectToolTypes.Types.First(ntwcox => ntwcox.IsApplicableTo(SelectedTreatmentObjectType));
                        if (ntwco != null) ActiveControl = ntwco.Control;
                    }
                }
            }
        }
        /// <summary>
        /// Changes raised while this container assigns the case or fills the tree are ignored;
        /// other selection changes re-run the tool selection.
        /// </summary>
        private void TreatmentCase_SelectedIndexChange(object sender, EventArgs args)
        {
            if (TreatmentCaseActive || UpdateCaseTreeDataActive) return;
            UpdateTreatmentToolSelection(TreatmentToolSelectionOrigins.NewObject);
        }
        private void TreatmentCase_TObjChanged(object sender, EventArgs e)
        {
            if (TreatmentCaseActive || UpdateCaseTreeDataActive) return;
            UpdateTreatmentToolSelection(TreatmentToolSelectionOrigins.NewObject);
        }
        /// <summary>
        /// Header edits such as the patient name or site change the caption.
        /// </summary>
        private void TreatmentCase_HeaderChanged(object sender, EventArgs e)
        {
            UpdateFormCaption();
        }
        /// <summary>
        /// A case chosen in the tree becomes the container's case. The extra flag ignores the
        /// tree's events raised by that very assignment.
        /// </summary>
        private void tctv_TreatmentCase_TreatmentCaseChange(object sender, EventArgs e)
        {
            if (TreatmentCaseActive || UpdateCaseTreeDataActive || tctv_TreatmentCase_TreatmentCaseChangeActive) return;
            try
            {
                tctv_TreatmentCase_TreatmentCaseChangeActive = true;
                TreatmentCase = tctv_TreatmentCase.TreatmentCase;
            }
            finally
            {
                tctv_TreatmentCase_TreatmentCaseChangeActive = false;
            }
        }
        /// <summary>
        /// A given target control is shown directly. Otherwise the tool's control is shown when
        /// ChangeTool is set, and the empty panel's text and mode follow the given name.
        /// </summary>
        private void tctv_TreatmentCase_TreatmentObjectToolChanged(object sender, TreatmentObjectToolTypes.NamedTypeWithControlObjEventArgs args)
        {
            if (TreatmentCaseActive) return;
            if (args.TargetControl != null)
            {
                ActiveControl = args.TargetControl;
            }
            else
            {
                if (args.ChangeTool)
                {
                    ActiveControl = args.TreatmentObjectToolType.Control;
                }
                UpdateEmptyCtrlText(ActiveControl, args.Name);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Source of a tool-selection request, passed to UpdateTreatmentToolSelection.
        /// </summary>
        private enum TreatmentToolSelectionOrigins
        {
            Undefined = -1,
            NewCase = 0,
            NewObject = 1,
            NewBitmap = 2,
            DirectToolRequest = 3,
        }
    }
}
