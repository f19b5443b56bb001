/*
 * Keeps one process-wide static collection of treatment case templates in a single array, which
 * the static constructor seeds with one built-in default. Templates enter through Add, directly or
 * after a name prompt, and leave through Remove, RemoveRange or Clear; these raise CollChanged
 * when they change the array. Save and Access write and read the whole array as one flat
 * serialized file whose location is resolved through a lazily built path manager, and both record
 * that path in LastKnownFileName. DataChanged marks unsaved edits and is cleared by serialization.
 * Errors go to ExceptionOccurred subscribers, or are thrown when there are none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    public class TreatmentCaseTemplateColl
    {
        private static IPathManager PathManager_ = null;
        public const string DataBaseNameDefault = "FilmQATemplateColl";
        /// <summary>
        /// Every change in this class assigns a new array instead of writing into the existing one,
        /// so an array handed out earlier keeps its old contents.
        /// </summary>
        private static TreatmentCaseTemplate[] tct_Coll = new TreatmentCaseTemplate[0];
        private static bool DataChanged_ = false;
        /// <summary>
        /// Set to the resolved full path only after Access or Save succeeds.
        /// </summary>
        public static string LastKnownFileName = string.Empty;

        static TreatmentCaseTemplateColl()
        {
            // The ~ operator of ArrayReadOnlyScalar yields the array that becomes the working
            // collection, so until a file is read the collection holds just the single default
            // template.
            tct_Coll = ~TreatmentCaseTemplatesDefault;
        }

        #region Access to file system

        public static Basics.IPathManager PathManager
        {
            get
            {
                if (PathManager_ == null)
                {
                    // The new manager borrows the environment variable name, the shared directory
                    // and the current directory from the treatment case manager but uses its own
                    // extension; the cast relies on that manager being a Basics.PathManager.
                    Basics.PathManager pmn = FileDialogsFilmQa.PathManagerTreatmentCase as Basics.PathManager;
                    string Ext = ".CaseTemp";
                    PathManager_ = new Basics.PathManager(Ext, pmn.Name_EnvironmentVarariable, pmn.Directory_Shared, pmn.Directory_Shared);
                    // The filter assignment below reads PathManager.Ext through this same getter;
                    // it does not recurse because PathManager_ is already set at that point.
                    PathManager_.Directory = pmn.Directory;
                    (PathManager_ as Basics.PathManager).Filter = "Case template collection (*" + PathManager.Ext + ")|*" + PathManager.Ext + "|All files (*.*)|*.*";
                }
                return PathManager_;
            }
        }

        #endregion

        #region Add templates

        /// <summary>
        /// Prompts for a name until the user gives an answer: cancelling the prompt returns null,
        /// an empty name reopens it, and a name already in use asks Yes/No/Cancel, where Yes
        /// replaces the old template, No reopens the prompt and Cancel returns null. A new or
        /// replacing template is added with Override true, so Add does not report a duplicate.
        /// </summary>
        public static TreatmentCaseTemplate AddFromTreatmentCaseWithDialog(ITreatmentCase TreatmentCase, string DialogText)
        {
            if (DialogText == null) DialogText = String.Empty;
            if (DialogText.Length == 0) DialogText = "Enter name of the new template.";

            BasicsWinCtrl.StringInputDialog sid = new StringInputDialog(String.Empty, DialogText, "Name of treatment case template");
            sid.Text = "New Treatment Case Template";
            sid.Icon = Resources.Icons.PreDef.DocRadiation;
            System.Windows.Forms.FormCollection fc = System.Windows.Forms.Application.OpenForms;
            if (fc.Count > 0)
            {
                // Takes its look from the first open form and centres on it; with no open forms
                // the dialog keeps its own defaults.
                sid.CopyFrom(fc[0]);
                sid.CenterToForm(fc[0]);
            }

            string Name = String.Empty;
            TreatmentCaseTemplate res;
            while (true)
            {
                if (sid.ShowDialog() != DialogResult.OK)
                {
                    res = null;
                    break;
                }
                Name = sid.StringInput;
                if (Name.Length == 0) continue;

                TreatmentCaseTemplate newTCT;
                if (TreatmentCaseTemplates.First(tctx => tctx.Name == Name) != null)
                {
                    switch (MessageBox.Show("Template with the name\n'" + Name + "'\nalready exists.\nDo you want to overwrite existing template?", "Override Existing Template '" + Name + "'", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning))
                    {
                        case DialogResult.Yes:
                            newTCT = new TreatmentCaseTemplate(Name, TreatmentCase);
                            Add(newTCT, true);
                            res = newTCT;
                            break;

                        case DialogResult.Cancel:
                            res = null;
                            break;

                        // Covers No: continue reopens the name prompt so a different name can be
                        // entered.
                        default:
                            continue;
                    }
                }
                else
                {
                    newTCT = new TreatmentCaseTemplate(Name, TreatmentCase);
                    Add(newTCT, true);
                    res = newTCT;
                }
                // Reached after Yes, Cancel or a fresh name, and ends the loop with res already
                // set.
                break;                    
            }
            return res;
        }

        #endregion

        #region IRecurSerializable

        /// <summary>
        /// Stores the whole array under one key, prefix plus "_1"; for example prefix "Coll" gives
        /// "Coll_1". DataChanged is cleared because the contents are now written out.
        /// </summary>
        public static void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + 1.ToString(), tct_Coll);
            DataChanged = false;
        }

        public static void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // Reads the same key that GetObjectData writes and replaces the collection wholesale;
            // loaded data counts as unchanged.
            tct_Coll = info.GetValue(prefix + 1.ToString(), typeof(TreatmentCaseTemplate[])) as TreatmentCaseTemplate[];
            DataChanged = false;
       }

        #endregion

        #region Interface

        public static bool DataChanged
        {
            get
            {
                return DataChanged_;
            }
            set
            {
                // DataChangedChanged fires only when the flag actually flips, not on repeated
                // assignments of the same value.
                if (DataChanged_ == value) return;
                DataChanged_ = value;
                if (DataChangedChanged != null) DataChangedChanged(typeof(TreatmentCaseTemplateColl), EventArgs.Empty);                
            }
        }

        public static event System.EventHandler DataChangedChanged;

        #region Error reporting

        public static event Basics.ExceptionOccurredEventHandler ExceptionOccurred;

        static void ExceptionRequest(string message)
        {
            Exception ex = new Exception(message);
            ExceptionRequest(ex);
        }

        static void ExceptionRequest(string message, Exception ex)
        {
            Exception new_ex = new Exception(message, ex);
            ExceptionRequest(new_ex);
        }

        /// <summary>
        /// With a subscriber the exception is only reported and the calling method continues to its
        /// own fallback, such as returning false; without one it propagates to the caller.
        /// </summary>
        static void ExceptionRequest(Exception ex)
        {
            if (ExceptionOccurred != null) ExceptionOccurred(typeof(TreatmentCaseTemplateColl), ex);               
            else throw ex;
        }

        #endregion

        #region File IO

        public static bool Exists()
        {
            return Exists(DataBaseNameDefault);
        }

        /// <summary>
        /// Resolves the name through PathManager before checking the disk; failures during
        /// resolution are reported and give false.
        /// </summary>
        public static bool Exists(string FileNameColl)
        {
            try
            {
                FileNameColl = PathManager.Path(FileNameColl);
                return System.IO.File.Exists(FileNameColl);
            }
            catch (Exception ex)
            {
                ExceptionRequest("TreatmentCaseTemplateColl.Exists: Exception verifying data base at '" + FileNameColl + "'.", ex);
                return false;
            }
        }

        public static bool Access()
        {
            return Access(DataBaseNameDefault);
        }

        /// <summary>
        /// A missing file is reported and leaves the collection as it was; on success SetObjectData
        /// replaces the array, then CollChanged notifies listeners.
        /// </summary>
        public static bool Access(string FileNameColl)
        {
            try
            {
                FileNameColl = PathManager.Path(FileNameColl);
                if (System.IO.File.Exists(FileNameColl))
                {
                    Basics.RecurSerializable.DeserializeFlatFromFile(FileNameColl, new RecurSerializable.SetObjectData(SetObjectData));
                    LastKnownFileName = FileNameColl;
                }
                else
                {
                    ExceptionRequest("TreatmentCaseTemplateColl.Access: File not found, file name = " + FileNameColl + ".");
                    return false;
                }
                if (CollChanged != null) CollChanged(typeof(TreatmentCaseTemplateColl), EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionRequest("TreatmentCaseTemplateColl.Access: Exception accessing data base at '" + FileNameColl + "'.", ex);
                return false;
            }
        }

        public static bool Save()
        {
            return Save(DataBaseNameDefault);
        }

        /// <summary>
        /// Before writing, an existing file is renamed to the same name plus ".bak", after deleting
        /// any older backup; any failure in that backup step is swallowed so that the save itself
        /// still goes ahead.
        /// </summary>
        public static bool Save(string FileNameColl)
        {
            try
            {
                FileNameColl = PathManager.Path(FileNameColl);
                if (System.IO.File.Exists(FileNameColl))
                {
                    try
                    {
                        string FileNameCollBak = FileNameColl + ".bak";
                        if (System.IO.File.Exists(FileNameCollBak)) System.IO.File.Delete(FileNameCollBak);
                        // The move runs only if the old backup is really gone, because File.Move
                        // fails when the target already exists.
                        if (!System.IO.File.Exists(FileNameCollBak)) System.IO.File.Move(FileNameColl, FileNameCollBak);
                    }
                    catch { };
                }
                // GetObjectData runs inside the serializer and clears DataChanged once the array
                // is stored.
                RecurSerializable.SerializeFlatToFile(FileNameColl, new RecurSerializable.GetObjectData(GetObjectData));
                LastKnownFileName = FileNameColl;
                return true;
            }
            catch (Exception ex)
            {
                ExceptionRequest("TreatmentCaseTemplateColl.Access: Exception writting data base to '" + FileNameColl + "'.", ex);
                return false;
            }
        }

        #endregion

        /// <summary>
        /// On an empty collection this returns at once without raising CollChanged; otherwise it
        /// empties the array and marks it unchanged.
        /// </summary>
        public static void Clear()
        {
            if (tct_Coll.Length == 0) return;
            tct_Coll = new TreatmentCaseTemplate[0];
            DataChanged = false;
            if (CollChanged != null) CollChanged(typeof(TreatmentCaseTemplateColl), EventArgs.Empty);
        }

        public static int Length
        {
            get
            {
                return tct_Coll.Length;
            }
        }

        /// <summary>
        /// Each read builds a fresh wrapper holding one new default template, so callers never
        /// share one instance.
        /// </summary>
        public static ArrayReadOnlyScalar<TreatmentCaseTemplate> TreatmentCaseTemplatesDefault
        {
            get
            {
                return new ArrayReadOnlyScalar<TreatmentCaseTemplate>(new TreatmentCaseTemplate[] { 
                    new TreatmentCaseTemplate("Dose plan comparison standard case", new Type[] { typeof(TreatmentObject_DoseToPlanComparison) })
                });
            }
        }

        public static ArrayReadOnlyScalar<TreatmentCaseTemplate> TreatmentCaseTemplates
        {
            get
            {
                return new ArrayReadOnlyScalar<TreatmentCaseTemplate>(tct_Coll);
            }
            set
            {
                // A null value becomes an empty collection; this setter neither sets DataChanged
                // nor raises CollChanged.
                if (value == null) value = new ArrayReadOnlyScalar<TreatmentCaseTemplate>(new TreatmentCaseTemplate[] { });
                tct_Coll = ~value;
            }
        }

        /// <summary>
        /// Returns a new array of matching templates, so changing it does not touch the collection.
        /// </summary>
        public static TreatmentCaseTemplate[] Query(Func<TreatmentCaseTemplate, bool> Selector)
        {
            return tct_Coll.Where(Selector).ToArray();
        }

        /// <summary>
        /// Names are matched by string comparison. With Override, every template of the same name
        /// is dropped and the new one goes to the front; for example [A, B] plus a new B gives [B,
        /// A]. Without Override a duplicate is reported and nothing changes.
        /// </summary>
        public static void Add(TreatmentCaseTemplate tct, bool Override)
        {
            if (tct.Name == string.Empty)
            {
                ExceptionRequest("TreatmentCaseTemplateColl.Add: Template without name cannot be added to the collection.");
                return;
            }            
            TreatmentCaseTemplate[] test = tct_Coll.Where(tctx => { return tctx.Name.CompareTo(tct.Name) == 0; }).ToArray();
            if ((test.Length != 0) && (!Override))
            {
                ExceptionRequest("TreatmentCaseHeaderColl.Add: Template with name = " + tct.Name + " already exists.");
                return;
            }
            System.Collections.ArrayList final = new ArrayList(tct_Coll);            
            for (int j = 0; j < test.Length; j++) final.Remove(test[j]);
            final.Insert(0, tct);
            tct_Coll = final.ToArray(typeof(TreatmentCaseTemplate)) as TreatmentCaseTemplate[];
            DataChanged = true;
            if (CollChanged != null) CollChanged(typeof(TreatmentCaseTemplateColl), EventArgs.Empty);            
        }

        #region Remove templates

        /// <summary>
        /// Removes every template whose name equals Name exactly; an unknown name is a silent no-op
        /// without an event. For example [A, B] minus A leaves [B] with DataChanged true, while
        /// removing the last template leaves DataChanged false.
        /// </summary>
        public static void Remove(string Name)
        {
            TreatmentCaseTemplate[] test = tct_Coll.Where(th => { return th.Name == Name; }).ToArray();
            if (test.Length == 0) return;
            System.Collections.ArrayList final = new ArrayList(tct_Coll);
            for (int j = 0; j < test.Length; j++) final.Remove(test[j]);
            tct_Coll = final.ToArray(typeof(TreatmentCaseTemplate)) as TreatmentCaseTemplate[];
            DataChanged = tct_Coll.Length == 0 ? false : true;
            if (CollChanged != null) CollChanged(typeof(TreatmentCaseTemplateColl), EventArgs.Empty);
        }

        /// <summary>
        /// Duplicate names are collapsed first, then every template whose name is in the list is
        /// removed in one pass; the DataChanged rule is the same as in Remove, and an empty or
        /// unmatched list returns without an event.
        /// </summary>
        public static void RemoveRange(params string[] Name)
        {
            ArrayList nameAL = new ArrayList();
            for (int j = 0; j < Name.Length; j++) if (nameAL.IndexOf(Name[j]) < 0) nameAL.Add(Name[j]);
            TreatmentCaseTemplate[] test = tct_Coll.Where(tct => nameAL.IndexOf(tct.Name) >= 0).ToArray();
            if (test.Length == 0) return;
            // nameAL is reused here to hold the templates rather than the names.
            nameAL = new ArrayList(tct_Coll);

            for (int j = 0; j < test.Length; j++) nameAL.Remove(test[j]);
            tct_Coll = nameAL.ToArray(typeof(TreatmentCaseTemplate)) as TreatmentCaseTemplate[];
            DataChanged = tct_Coll.Length == 0 ? false : true;
            if (CollChanged != null) CollChanged(typeof(TreatmentCaseTemplateColl), EventArgs.Empty);
        }

        #endregion        

        public static event EventHandler CollChanged;
        #endregion

        #region Editing

        /// <summary>
        /// One dialog instance is created on first use and shared by all later calls.
        /// </summary>
        private static InputDialog TemplateDialog_ = null;

        public static InputDialog TemplateDialog
        {
            get
            {
                if (TemplateDialog_ == null)
                {
                    TemplateDialog_ = new InputDialog(new TreatmentCaseTemplateCollWinCtrl());
                    TemplateDialog_.Text = "Treatment case templates";
                }
                // The icon is set again on every access, not only when the dialog is created.
                TemplateDialog_.Icon = Resources.Icons.PreDef.DocRadiation;
                return TemplateDialog_;
            }
        }

        /// <summary>
        /// Shows the template dialog and, on OK, builds a treatment case from the selected template
        /// and assigns it to Parent, which must implement ITreatmentCaseRef. Any exception,
        /// including the one for an unsuitable Parent, goes to Parent as an IExceptionRequester if
        /// possible, otherwise it is thrown again.
        /// </summary>
        public static void TemplateCollEdit(Control Parent)
        {
            try
            {
                InputDialog iod = TemplateDialog;
                iod.CopyFrom(Parent);
                FormCollection fc = Application.OpenForms;
                if (fc.Count > 0) iod.CenterToForm(fc[0]);
                // The hosted control is fetched before the dialog opens; its selected template is
                // read only after OK.
                TreatmentCaseTemplateCollWinCtrl win = iod.InputWinCtrl.ClientControl as TreatmentCaseTemplateCollWinCtrl;
                if (iod.ShowDialog() == DialogResult.OK)
                {
                    Parent.Refresh();
                    if (Parent is IProgressReporter) (Parent as IProgressReporter).ProgressStatusRequest("New case created using template '" + win.SelectedTreatmentCaseTemplate.Name + "'.");
                    if (Parent is ITreatmentCaseRef) (Parent as ITreatmentCaseRef).TreatmentCase = win.SelectedTreatmentCaseTemplate.ToTreatmentCase();
                    else throw new Exception("TreatmentCaseTreeViewWinCtrl.TreatmentCaseTemplateCollEdit: Parent is not ITreatmentCaseRef, unable to assigne TreatmentCase.");
                }
            }
            catch (Exception ex)
            {
                if (Parent is IExceptionRequester) (Parent as IExceptionRequester).ExceptionRequest("TreatmentCaseTreeViewWinCtrl.TreatmentCaseTemplateCollEdit: Exception editing TreatmentCaseTemplate collection.", ex);
                else throw ex;
            }
        }
        #endregion        
    }
}
