/*
 * Edits the shared, static TreatmentCaseTemplateColl: the left list shows the collection's
 * templates, and the right panel shows the object types of the selected template and a text box
 * that renames it. Buttons start a new list, remove the selected template, load a file and save to
 * a file. Loading either replaces the collection or, when MergeCollectionsWhenLoading is set,
 * merges the file's templates into the current ones and asks about each conflict.
 * UpdateData_Templates rebuilds the list and restores its selection, and a selection change calls
 * UpdateData_TemplateData to refill the right panel; two flags keep that refill and the name edit
 * handler from triggering each other. Removed templates go to a static history, from which the
 * context menu can insert them again, and the splitter layout, the merge flag and button bar
 * visibility pass through GetObjectData and SetObjectData.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;


namespace FilmQaWinCtrl
{
    /// <summary>
    /// All template data lives in the static TreatmentCaseTemplateColl, so several instances of
    /// this control read and edit the same collection, while each instance keeps its own layout,
    /// merge flag and button bar setting.
    /// </summary>
    public class TreatmentCaseTemplateCollWinCtrl : BaseControl, IRecurSerializable
    {                   
        /// <summary>
        /// Base caption of the object type list; UpdateData_TemplateData appends " of 'name'" for
        /// the selected template.
        /// </summary>
        private const string LabelText_TreatmentObjectTypes = "Template objects";
        /// <summary>
        /// Base tooltip of the save button; TreatmentCaseTemplateColl_DataChangedChanged appends
        /// the saved, unsaved or empty state to it.
        /// </summary>
        private const string bt_SaveCollFile_ToolTip = "Saves 'Case template list' to file";
        public const string CollName = "Case template list";

        /// <summary>
        /// Most entries kept in the static removal history; TreatmentCaseTemplateHistory_Add drops
        /// anything past this count, and since new entries go to the front, the oldest entries are
        /// the ones dropped.
        /// </summary>
        private const int HistoryLengthMax = 16;

        /// <summary>
        /// Icon size of all four buttons; both the constructor and UpdateControl derive the button
        /// size from it, so the bar width matches the buttons.
        /// </summary>
        IconSize IconSize_Button = IconSize.Medium;

        #region Controls ------------

        ButtonWinCtrl bt_OpenCollFile;
        ButtonWinCtrl bt_SaveCollFile;
        /// <summary>
        /// Unmodified save icon, kept so the unsaved overlay can be built from it and replaced by
        /// it again once the collection counts as saved.
        /// </summary>
        System.Drawing.Image bt_SaveCollFile_Image;
        ButtonWinCtrl bt_NewColl;
        ButtonWinCtrl bt_DelSelectedFromColl;
        ControlArrayWinCtrl ca_ButtonBar;

        ListBox lb_Templates;
        BaseControlLabelled bcl_Templates;
        
        ListBox lb_TreatmentObjectTypes;
        BaseControlLabelled bcl_TreatmentObjectTypes;

        TextBox tb_TemplateName;
        BaseControlLabelled bcl_TemplateName;

        SplitContainerWinCtrl sc_Splitter;
        BaseControl bc_TemplateData;
        #endregion

        public TreatmentCaseTemplateCollWinCtrl()
        {
            // Button size is the icon size grown by Inflate(4, 4); UpdateControl computes the same
            // value to size the bar.
            System.Drawing.Size ControlSize_Button = IconSize_Button.ToSize().Inflate(4, 4);
            Padding ButtonImagePadding = new Padding(2, 2, 3, 3);

            bt_DelSelectedFromColl = new ButtonWinCtrl(Resources.Icons.PreDef.Minus.ToBitmap(IconSize_Button))
            { ImagePadding = ButtonImagePadding, Size = ControlSize_Button };

            bt_OpenCollFile = new ButtonWinCtrl(Resources.Icons.PreDef.FolderOpen.ToBitmap(IconSize_Button))
            { ImagePadding = ButtonImagePadding, Size = ControlSize_Button };

            bt_SaveCollFile_Image = Resources.Icons.PreDef.DiskSave.ToBitmap(IconSize_Button);
            bt_SaveCollFile = new ButtonWinCtrl(bt_SaveCollFile_Image)
            { ImagePadding = ButtonImagePadding, Size = ControlSize_Button };


            bt_NewColl = new ButtonWinCtrl(Resources.Icons.PreDef.New1)
            { ImagePadding = ButtonImagePadding, Size = ControlSize_Button };

            // Buttons appear in the bar in this order: new, remove, open, save.
            ca_ButtonBar = new ControlArrayWinCtrl(Orientation.Horizontal,
                 bt_NewColl, bt_DelSelectedFromColl, bt_OpenCollFile, bt_SaveCollFile);

            lb_Templates = new ListBox();            
            lb_Templates.IntegralHeight = false;

            // The button bar is handed to the labelled list here; ShowButtonBars later sets or
            // clears it as the LabelCounterControl.
            bcl_Templates = new BaseControlLabelled(lb_Templates, ca_ButtonBar)
            { Text = CollName, HeightAutoAdapt = true, LabelCounterWinCtrl_AssignLabelHeight = false, LabelCounterWinCtrl_dY = 2 };
            
            lb_TreatmentObjectTypes = new ListBox();
            lb_TreatmentObjectTypes.IntegralHeight = false;

            bcl_TreatmentObjectTypes = new BaseControlLabelled(lb_TreatmentObjectTypes)
            { Text = LabelText_TreatmentObjectTypes, HeightAutoAdapt = true };

            tb_TemplateName = new TextBox();
            bcl_TemplateName = new BaseControlLabelled(tb_TemplateName)
                { Text = "Case template name", HeightAutoAdapt = true };

            // The right panel holds the object type list and the name box;
            // UpdateControl_TemplateData lays both out whenever this panel is resized.
            bc_TemplateData = new BaseControl();
            bc_TemplateData.Controls_Add(bcl_TreatmentObjectTypes);
            bc_TemplateData.Controls_Add(bcl_TemplateName);

            sc_Splitter = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Vertical,
                                                    bcl_Templates, bc_TemplateData);

            Controls_Add(sc_Splitter);

            // The menu's items are rebuilt in lb_Templates_ContextMenuStrip_Opening.
            bcl_Templates.ContextMenuStrip = BaseControl.ContextMenuStripNew(lb_Templates_ContextMenuStrip_Opening);
                            
            // Attach event handlers after all controls are initialized
            Load += UpdateControl;
            SizeChanged += UpdateControl;
            BackColorChanged += UpdateColor;

            bc_TemplateData.SizeChanged += UpdateControl_TemplateData;

            tb_TemplateName.TextChanged += tb_TemplateName_TextChanged;

            lb_Templates.SelectedIndexChanged += lb_Templates_SelectedIndexChanged;
            lb_Templates.MouseDown += lb_Templates_MouseDown;
            bcl_Templates.Label.Click += bcl_Templates_Label_Click;

            bt_OpenCollFile.Click += bt_OpenCollFile_Click;
            bt_SaveCollFile.Click += bt_SaveCollFile_Click;
            bt_NewColl.Click += bt_NewColl_Click;
            bt_DelSelectedFromColl.Click += bt_DelSelectedFromColl_Click;
            
            // A static event of the shared collection, so each instance updates its own save
            // button when the dirty state changes.
            TreatmentCaseTemplateColl.DataChangedChanged += TreatmentCaseTemplateColl_DataChangedChanged;
           
            ToolTip.SetToolTip(bt_NewColl, "Starts new 'Case template list' (closes current list)");
            ToolTip.SetToolTip(bt_OpenCollFile, "Opens 'Case template list' from file");
            ToolTip.SetToolTip(bt_SaveCollFile, bt_SaveCollFile_ToolTip);

            ToolTip.SetToolTip(bt_DelSelectedFromColl, "Removes selected treatment case template from 'Case template list'");

            ToolTip.SetToolTip(bcl_Templates.Label, "Select treatment case template to object types and edit template name.");
            ToolTip.SetToolTip(bcl_TreatmentObjectTypes.Label, "Object types of the selected treatment case template.");
            ToolTip.SetToolTip(bcl_TemplateName.Label, "Edit to change treatment case template name.");
                    
            // These run the same updates the events would, so the save icon, colours, template
            // list and right panel are correct before the first change.
            TreatmentCaseTemplateColl_DataChangedChanged(this, EventArgs.Empty);
            UpdateColor(this, EventArgs.Empty);
            UpdateData_Templates();
            UpdateData_TemplateData();
        }

        #region I/O ------------------

        // Merge Data
        public bool MergeCollectionsWhenLoading = false;
        // Ask before deleting template
        public bool AskDeleteTreatmentCaseTemplate = true;

        #region Recur Serialization --

        /// <summary>
        /// Keys are the prefix plus "_" plus a fixed number: prefix "Ctrl" gives "Ctrl_1" for the
        /// splitter, "Ctrl_11" for the merge flag and "Ctrl_12" for button bar visibility.
        /// SetObjectData must read these same keys.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";

            sc_Splitter.GetObjectData(prefix + (1).ToString(),info, context);
            info.AddValue(prefix + (11).ToString(), MergeCollectionsWhenLoading);
            info.AddValue(prefix + (12).ToString(), ShowButtonBars_);
        }
        /// <summary>
        /// Reads the keys written by GetObjectData with layout suspended. Button bar visibility
        /// goes through the ShowButtonBars property rather than the field, so the bar is attached
        /// or detached and ShowButtonBarsChanged fires when the stored value differs from the
        /// current one.
        /// </summary>
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {                    
            prefix += "_";

            SuspendLayout();

            sc_Splitter.SetObjectData(prefix + (1).ToString(), info, context);
            MergeCollectionsWhenLoading = info.GetBoolean(prefix + (11).ToString());
            ShowButtonBars = info.GetBoolean(prefix + (12).ToString());
                                
            ResumeLayout();
        }
        #endregion

        #endregion // Save/Load

        #region Properties --------------

        #region Control Related Properies --

        /// <summary>
        /// Backing field, default true, matching the bar that the constructor attaches to the list
        /// label.
        /// </summary>
        bool ShowButtonBars_ = true;
        public bool ShowButtonBars
        {
            get { return ShowButtonBars_; }
            set
            {
                // Returning on an unchanged value avoids re-attaching the bar and raising the
                // event when nothing changed.
                if (ShowButtonBars_ == value)
                    return;
                ShowButtonBars_ = value;

                // Only the attach or detach runs through InvokeSmart; ShowButtonBarsChanged is
                // raised directly afterwards.
                InvokeSmart((s, e) =>
                {
                    // When shown, the bar loses its border and becomes the label's counter control
                    // again. When hidden, it can only be reached through
                    // lb_Templates_FloatButtons.
                    if (ShowButtonBars_)
                    {
                        ca_ButtonBar.BorderStyle =  BorderStyle.None;
                        bcl_Templates.LabelCounterControl = ca_ButtonBar;
                    }
                    else
                    {
                        bcl_Templates.LabelCounterControl = null;
                    }
                });

                if (ShowButtonBarsChanged != null)
                    ShowButtonBarsChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler ShowButtonBarsChanged;

        /// <summary>
        /// With the bars hidden, clicking the list label, double-clicking in the list or
        /// left-clicking below its items shows the button bar in a modal floating dialog at the
        /// mouse position. With the bars shown, nothing happens.
        /// </summary>
        private void lb_Templates_FloatButtons()
        {
            if(!ShowButtonBars)
                new ControlToFloatDialog(ca_ButtonBar, ControlToFloatDialogOption.CloseAndVisibleAfterClosing, MousePosition).ShowDialog();
        }

        #endregion // Control
   

        #endregion // Properties

        #region Controls --------------

        void UpdateControl(object sender, EventArgs e) { UpdateControl(); }
        /// <summary>
        /// Runs on Load and on every size change.
        /// </summary>
        void UpdateControl()
        {                        
            // The splitter fills the whole client area.
            sc_Splitter.ClientSize = ClientSize;

            Size ControlSize_Button = IconSize_Button.ToSize().Inflate(4, 4);

            // The width fits all bar buttons with a gap of dX between neighbours and none after
            // the last: 4 buttons 24 wide with dX 3 give 4 * (24 + 3) - 3 = 105.
            ca_ButtonBar.Size = new Size(ca_ButtonBar.ClientControls.Length * (ControlSize_Button.Width + dX) - dX, ControlSize_Button.Height);
        }

        #endregion // Controls

        #region Control Data -----------
       
        /// <summary>
        /// Pins the name box to the bottom of the right panel at full width and gives the object
        /// type list the rest, less a gap of dY. A panel 300 high, a name box 40 high and dY 4
        /// leave the list 256 high.
        /// </summary>
        void UpdateControl_TemplateData(object sender, EventArgs e)
        {
            bcl_TemplateName.Width = bc_TemplateData.Width;
            bcl_TemplateName.Location = new Point(0, bc_TemplateData.Bottom - bcl_TemplateName.Height);
            bcl_TreatmentObjectTypes.Size = new Size(bc_TemplateData.Width, bc_TemplateData.Height - bcl_TemplateName.Height - dY);
        }

        /// <summary>
        /// Keeps the four buttons on the control's own back colour; runs on BackColorChanged and
        /// once in the constructor.
        /// </summary>
        void UpdateColor(object sender, EventArgs e)
        {
            bt_DelSelectedFromColl.BackColor = BackColor;
            bt_OpenCollFile.BackColor = BackColor;
            bt_SaveCollFile.BackColor = BackColor;
            bt_NewColl.BackColor = BackColor;
        }
              
        /// <summary>
        /// Rebuilds the template list from the collection and restores the selection, falling back
        /// to the first template. After the Clear, setting SelectedItem selects an index again and
        /// so raises SelectedIndexChanged, which refills the right panel through
        /// UpdateData_TemplateData.
        /// </summary>
        void UpdateData_Templates()
        {
            TreatmentCaseTemplate SelectedTemplate = lb_Templates.SelectedItem as TreatmentCaseTemplate;

            // Check if selected treatment still exists
            if (SelectedTemplate != null)
            {
                // A template no longer in the collection is replaced by an equal one (CompareTo),
                // so an equal template in the reloaded collection keeps the selection.
                if (TreatmentCaseTemplateColl.TreatmentCaseTemplates.IndexOf(SelectedTemplate) < 0)
                    SelectedTemplate = TreatmentCaseTemplateColl.Query(tctx => tctx.CompareTo(SelectedTemplate) == 0).First();
            }
            // Repopulate list
            lb_Templates.Items.Clear();
            // The list holds the template objects themselves in collection order, so list index i
            // matches index i of the collection array; the SelectedTreatmentCaseTemplate setter
            // relies on that.
            lb_Templates.Items.AddRange(~TreatmentCaseTemplateColl.TreatmentCaseTemplates);


            // Selected correct one again
            if (lb_Templates.Items.Count > 0)
            {
                // With no prior selection, for example on the first fill or after a new list, the
                // collection's first template is selected.
                if (SelectedTemplate == null)
                    SelectedTemplate = TreatmentCaseTemplateColl.TreatmentCaseTemplates[0];
            }
            else
                SelectedTemplate = null;

            // Select again
            if (SelectedTemplate != null)
                lb_Templates.SelectedItem = SelectedTemplate;
        }

        /// <summary>
        /// Set while UpdateData_TemplateData runs. It stops re-entry, keeps
        /// tb_TemplateName_TextChanged from taking the refilled name as an edit, and keeps the
        /// SelectedTreatmentCaseTemplate setter from moving the list selection.
        /// </summary>
        bool UpdateData_TemplateDataActive = false;
        /// <summary>
        /// Set while a typed name is written into the template. While it is set,
        /// UpdateData_TemplateData returns at once, so the text box is not rewritten during the
        /// edit.
        /// </summary>
        bool tb_TemplateName_TextChanged_Active = false;
        /// <summary>
        /// Refills the right panel from the selected list entry: the object type list, its caption
        /// and the name box. It then publishes the template through SelectedTreatmentCaseTemplate.
        /// </summary>
        void UpdateData_TemplateData() 
        {
            if (tb_TemplateName_TextChanged_Active || UpdateData_TemplateDataActive)
                return;

                    try
                    {
                        UpdateData_TemplateDataActive = true;
                        // Remember selected object
                        Type CurrentObjectType = null;
                        // The chosen object type is remembered as a Type, so that when another
                        // template containing the same type is selected, that type stays selected.
                        int TO_CurrentIndex = lb_TreatmentObjectTypes.SelectedIndex;
                        if (TO_CurrentIndex >= 0)
                            CurrentObjectType = (lb_TreatmentObjectTypes.Items[TO_CurrentIndex] as StringWithObject<Type>).Object;

                        lb_TreatmentObjectTypes.Items.Clear();

                        string LabelNew = LabelText_TreatmentObjectTypes;
                        string NewName = string.Empty;
                        
                        int i = lb_Templates.SelectedIndex;
                        if (i >= 0)
                        {
                            TreatmentCaseTemplate tct = lb_Templates.Items[i] as TreatmentCaseTemplate;

                            if (tct != null)
                            {
                                NewName = tct.Name;
                                LabelNew += " of '" + tct.Name + "'";

                                // Each entry wraps the Type with its DisplayName text; the cast
                                // that reads back the remembered type depends on this wrapper.
                                lb_TreatmentObjectTypes.Items.AddRange((~tct.TreatmentObjectTypes).ToStringWithObject<Type>(tx => tx.DisplayName()));

                                // IndexOf gives -1 when the remembered type is null or missing
                                // from this template, which leaves no object type selected.
                                lb_TreatmentObjectTypes.SelectedIndex = (~tct.TreatmentObjectTypes).IndexOf(CurrentObjectType);
                            }

                            // Assigned while UpdateData_TemplateDataActive is set, so the setter
                            // only stores the value and raises
                            // SelectedTreatmentCaseTemplateChanged without touching the list
                            // selection.
                            SelectedTreatmentCaseTemplate = tct;
                        }
                        else
                            SelectedTreatmentCaseTemplate = null;

                        bcl_TreatmentObjectTypes.Text = LabelNew;
                        // Setting the name box raises TextChanged, which returns at once because
                        // of the active flag, so selecting a template never marks the collection
                        // as changed.
                        tb_TemplateName.Text = NewName;
                    }
                    finally
                        { UpdateData_TemplateDataActive = false; }                    
        }

        /// <summary>
        /// Text used for a template in the merge conflict dialog and in its tooltips.
        /// </summary>
        public static string TreatmentCaseTemplate_ToString(TreatmentCaseTemplate tct)
        {
            return tct.Name;
        }

        TreatmentCaseTemplate SelectedTreatmentCaseTemplate_ = null;
        /// <summary>
        /// Setting this from outside selects the list entry at the template's index in the
        /// collection array, which in turn refills the right panel. A template not in the
        /// collection leaves the list selection as it is, but it is still stored and the change
        /// event is still raised.
        /// </summary>
        public TreatmentCaseTemplate SelectedTreatmentCaseTemplate { get { return SelectedTreatmentCaseTemplate_; }
            set 
            {
                if (value == SelectedTreatmentCaseTemplate_)
                    return;
                SelectedTreatmentCaseTemplate_ = value;

                if (!UpdateData_TemplateDataActive)
                {
                    int i = (~TreatmentCaseTemplateColl.TreatmentCaseTemplates).IndexOf(value);

                    if (i >= 0)
                    lb_Templates.SelectedIndex = i;
                }

                if (SelectedTreatmentCaseTemplateChanged != null)
                    SelectedTreatmentCaseTemplateChanged(this, EventArgs.Empty);
            } }
        public event EventHandler SelectedTreatmentCaseTemplateChanged;

        #endregion // Control Data

        #region data Operations -----------

        /// <summary>
        /// Adds a template to the shared collection and reports a failure through ExceptionRequest
        /// instead of throwing. The template list is refreshed in both cases; the merge loop calls
        /// this once for each template it keeps.
        /// </summary>
        void TreatmentCaseTemplateCollAdd(TreatmentCaseTemplate th)
        {
            try
            {
                TreatmentCaseTemplateColl.Add(th, true);
            }
            catch (Exception exc)
            {
                ExceptionRequest("TreatmentCaseTemplateCollWinCtrl.TreatmentCaseTemplateColl_Add: Exception adding treatment header '" + th + "'.", exc);                
            }

                UpdateData_Templates();
        }

        /// <summary>
        /// The open dialog is created once and shared by all instances. DefaultExt is set only on
        /// creation, while directory, filter, title and options are reapplied on each access, so
        /// later PathManager changes take effect.
        /// </summary>
        public static System.Windows.Forms.OpenFileDialog TreatmentCaseTemplateCollFileSelectionDialog
		{get{
            IPathManager pm = TreatmentCaseTemplateColl.PathManager;

            if (TreatmentCaseTemplateCollFileSelectionDialog_ == null)
            {
                TreatmentCaseTemplateCollFileSelectionDialog_ = new System.Windows.Forms.OpenFileDialog();
                TreatmentCaseTemplateCollFileSelectionDialog_.DefaultExt = pm.Ext;
            }
			TreatmentCaseTemplateCollFileSelectionDialog_.CheckFileExists   = true;
			TreatmentCaseTemplateCollFileSelectionDialog_.Multiselect       = true;
			TreatmentCaseTemplateCollFileSelectionDialog_.Title             = "Load '" + CollName + "'";
			TreatmentCaseTemplateCollFileSelectionDialog_.InitialDirectory  = pm.Directory;
			TreatmentCaseTemplateCollFileSelectionDialog_.Filter            = pm.Filter;
			return TreatmentCaseTemplateCollFileSelectionDialog_;
		}}
        static System.Windows.Forms.OpenFileDialog TreatmentCaseTemplateCollFileSelectionDialog_ = null;

        /// <summary>
        /// Created once and shared. The initial directory and proposed file name come from the
        /// state at first access, which is the last known file name or "FilmQATemplateColl" when
        /// there is none; title and filter are reapplied on each access.
        /// </summary>
        public static System.Windows.Forms.SaveFileDialog SaveTreatmentCaseTemplateCollFileDialog
        {
            get
            {
                IPathManager pm = TreatmentCaseTemplateColl.PathManager;

                if (SaveTreatmentCaseTemplateCollFileDialog_ == null)
                {
                    SaveTreatmentCaseTemplateCollFileDialog_ = new System.Windows.Forms.SaveFileDialog();
                    SaveTreatmentCaseTemplateCollFileDialog_.InitialDirectory = pm.Directory;                  
                    if (TreatmentCaseTemplateColl.LastKnownFileName != string.Empty)                    
                        SaveTreatmentCaseTemplateCollFileDialog_.FileName = TreatmentCaseTemplateColl.LastKnownFileName;
                    else
                        SaveTreatmentCaseTemplateCollFileDialog_.FileName = "FilmQATemplateColl";
                        
                }
                SaveTreatmentCaseTemplateCollFileDialog_.Title = "Save '" + CollName + "'";
                SaveTreatmentCaseTemplateCollFileDialog_.Filter = pm.Filter;
                return SaveTreatmentCaseTemplateCollFileDialog_;
            }
        }
        static System.Windows.Forms.SaveFileDialog SaveTreatmentCaseTemplateCollFileDialog_ = null;

        /// <summary>
        /// Overload without a collector; the two-argument form creates one.
        /// </summary>
        public static bool TreatmentCaseTemplateCollFileSaveDialog(Control sender)
        {
            return TreatmentCaseTemplateCollFileSaveDialog(sender, null);
        }
        /// <summary>
        /// Shows the save dialog and saves the shared collection to the chosen file. Returns true
        /// only after a successful save; cancelling returns false, and a save exception is handed
        /// to the collector and also returns false.
        /// </summary>
        public static bool TreatmentCaseTemplateCollFileSaveDialog(Control sender, ExceptionCollector ec)
        {
            if (ec == null)
                ec = new ExceptionCollector();

            Form ff = sender.FindForm();
            // Only a host form of type FormFromControl gets the status text.
            if (ff is FormFromControl)
                (ff as FormFromControl).StatusLabel_Text = "Accessing file dialog ...";
            System.Windows.Forms.SaveFileDialog dlg = SaveTreatmentCaseTemplateCollFileDialog;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // Repaints the sender before Save runs, so the area behind the closed dialog
                    // is redrawn first.
                    if (sender != null)
                        sender.Update();
                    TreatmentCaseTemplateColl.Save(dlg.FileName);
                    return true;
                }
                catch (Exception exc)
                {
                    ec.ExceptionRequest("TreatmentCaseTemplateGridWinCtrl.TreatmentCaseTemplateCollFileSaveDialog: Exception savinge treatment header collection.", exc);
                }
            }
            return false;
        }

        /// <summary>
        /// Refuses an empty collection; otherwise it saves through the dialog and reports the
        /// outcome in the status line, taking the name and folder of the result from
        /// LastKnownFileName.
        /// </summary>
        bool TreatmentCaseTemplateCollFileSave(bool Browse)
        {
            if (TreatmentCaseTemplateColl.Length == 0)
            {
                ExceptionRequest("'" + CollName.CapitalizeFirst() + "' is empty and does not need to be saved.");
                return false;
            }

            bool SaveDone = TreatmentCaseTemplateCollFileSaveDialog(this);

            if (SaveDone)
                ProgressStatusRequest("'" + Path.GetFileNameWithoutExtension(TreatmentCaseTemplateColl.LastKnownFileName) + "' case template collection saved to folder '" + Path.GetDirectoryName(TreatmentCaseTemplateColl.LastKnownFileName) + "'.");
            else
                ProgressStatusRequest("'" + CollName.CapitalizeFirst() + "' was NOT saved.");
            return SaveDone;
        }

        /// <summary>
        /// Loads a collection file, through the open dialog when Browse is set. Returns false when
        /// the user keeps unsaved changes, cancels the dialog, or loading throws; returns true
        /// after the list is refreshed.
        /// </summary>
        bool TreatmentCaseTemplateCollFileLoad(bool Browse)
        {
            string FileName;
            // The discard prompt appears only when the load replaces the collection, since a merge
            // keeps the current templates. Cancel is the default button.
            if (TreatmentCaseTemplateColl.DataChanged && (!MergeCollectionsWhenLoading))
                if (MessageBox.Show("Current '" + CollName + "' includes changes.\n" +
                                    "Discard these changes?\n \n'Ok' to discard changes of current '" + CollName + "' and continue loading procedure, \n'Cancel' to cancel loading procedure.", "Discard changes", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2, MessageBoxOptions.DefaultDesktopOnly, false) == DialogResult.Cancel)
                    return false;

            // The default file is the last one used, or else "FilmQATemplateColl" resolved by the
            // PathManager.
            FileName = TreatmentCaseTemplateColl.LastKnownFileName;
            if (FileName == string.Empty)
                FileName = TreatmentCaseTemplateColl.PathManager.Path("FilmQATemplateColl");
            if (Browse)
            {
                ProgressStatusRequest("Accessing file dialog ...");
                System.Windows.Forms.OpenFileDialog tupo = TreatmentCaseTemplateCollFileSelectionDialog;
                // The shared dialog keeps its previous choice, so the default is filled in only
                // when it has none yet.
                if (tupo.FileName == string.Empty)
                    tupo.FileName = FileName;
                if (tupo.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return false;

                FileName = tupo.FileName;
                // Repaints the control after the dialog closes and before the load starts.
                Refresh();
            }
            try
            {
                // The current templates are captured before Access replaces the collection. When
                // merging, this array is made current again and the loaded data is added on top.
                TreatmentCaseTemplate[] tctx_old = ~TreatmentCaseTemplateColl.TreatmentCaseTemplates;

                ProgressStatusRequest("Loading ...");
                TreatmentCaseTemplateColl.Access(FileName);
                // Remembers the loaded file's folder; the open dialog takes PathManager.Directory
                // as its starting folder on its next access.
                TreatmentCaseTemplateColl.PathManager.Directory = Path.GetDirectoryName(FileName);
                ProgressStatusRequest("" + TreatmentCaseTemplateColl.Length.ToLongString() + " case templates loaded from '" + FileName + "'.");

                if (MergeCollectionsWhenLoading)
                {
                    // Make old collection current and add new collection
                    TreatmentCaseTemplate[] tctx_new = ~TreatmentCaseTemplateColl.TreatmentCaseTemplates;
                    // Clear empties what the file filled, so afterwards the collection holds only
                    // the templates from before the load plus the ones that survive the merge.
                    TreatmentCaseTemplateColl.Clear();
                    for (int i = tctx_old.Length - 1; i >= 0; i--)
                        TreatmentCaseTemplateColl.Add(tctx_old[i], true);
                    TreatmentCaseTemplateCollMergeData(tctx_new);
                }
                
                // The refresh runs in both modes; during a merge, the list was also refreshed
                // after each added template.
                UpdateData_Templates();
                return true;
            }
            catch (Exception exc)
            {
                // Any exception, from Access or from the merge, is reported, and the method
                // returns false without refreshing the list.
                ExceptionRequest("Exception loading treatment header from '" + FileName + "'.", exc);
                return false;
            }
        }

        /// <summary>
        /// Adds the given templates to the collection. For each one matching a template already
        /// present, CheckOverride lets the user decide whether the new one is added. The conflict
        /// dialog is created on the first conflict and reused, and "Override all" or "Skip all"
        /// answer every later conflict without asking.
        /// </summary>
        void TreatmentCaseTemplateCollMergeData(TreatmentCaseTemplate[] tct_merge)
        {
            if (tct_merge.Length == 0)
                return;

            ProgressEventArgs pevack = new ProgressEventArgs("Merging ...", 0, tct_merge.Length);
            // A progress bar is requested only for two or more templates.
            pevack.UseProgressBar = tct_merge.Length > 1;
            ProgressStatusRequest(pevack);

            InputMultiButtonDialog dlg = null;
            bool SkipAll = false;
            bool OverrideAll = false;
            bool Cancelled = false;
            int Ovveriden = 0;
            int Skipped = 0;
            int CopiedTotal = 0;
            bool Replace = false;
            // Sets Replace for one conflict. SkipAll and OverrideAll answer without a dialog;
            // otherwise the modal dialog's button handler sets Replace, the counters and the "all"
            // flags.
            Action<TreatmentCaseTemplate, TreatmentCaseTemplate> CheckOverride = (TreatmentCaseTemplateNew, TreatmentCaseTemplateExcisting) => 
            {
                if (SkipAll)                
                    { Replace = false; Skipped++; }
                else    // Existing data is overiden if not skipped
                    if (OverrideAll)
                        { Replace = true; Ovveriden++; }
                    else
                    {
                        if (dlg == null)
                                {
                                    dlg = new InputMultiButtonDialog(null, string.Empty, "Override", "Override all", "Skip", "Skip all", "Cancel");
                                    dlg.Text = "Merging case templates";
                                    // The client width fits five buttons and is at least 100:
                                    // buttons 80 wide, dX 4 and horizontal padding 10 give 5 * (80
                                    // + 4 + 10) = 470.
                                    dlg.Size = dlg.SizeFromClientWidth(Math.Max(100, 5 * (dlg.InputMultiButtonWinCtrl.ButtonSize.Width + dlg.InputMultiButtonWinCtrl.dX + dlg.Padding.Horizontal)));
                                    dlg.InputMultiButtonWinCtrl.ButtonWidthMaximize = true;

                                    // Attached once, when the dialog is created. It switches on
                                    // the clicked button's caption, so these strings must equal
                                    // the captions passed to the constructor above.
                                    dlg.InputMultiButtonWinCtrl.ButtonClick += (ss, ee) => 
                                    { 
                                            switch ((ss as Button).Text)
                                            {
                                                case "Cancel":
                                                    Cancelled = true;
                                                    Replace = false;
                                                    break;
                                                case "Override":
                                                    Replace = true; Ovveriden++;
                                                    break;
                                                case "Override all":
                                                    Replace = true; Ovveriden++;
                                                    OverrideAll = true;  SkipAll = false; 
                                                    break;
                                                case "Skip":
                                                    Replace = false; Skipped++;
                                                    break;
                                                case "Skip all":
                                                    Replace = false; Skipped++;
                                                    OverrideAll = false; SkipAll = true;                
                                                    break;
                                                // Ingore
                                                default: break;
                                            }
                                            // Closing the dialog ends the ShowDialog call below,
                                            // and the caller continues with the Replace value set
                                            // here.
                                            dlg.Close();
                                    };
                                }

                                // Text and tooltips are renewed for each conflict because the
                                // dialog is reused.
                                dlg.InputMultiButtonWinCtrl.Text = "Case template '" + TreatmentCaseTemplateExcisting.Name + "' already exist."
                                    + "\n\n Read from file:  " + TreatmentCaseTemplate_ToString(TreatmentCaseTemplateNew)
                                    + ",\n Existing in list:  " + TreatmentCaseTemplate_ToString(TreatmentCaseTemplateExcisting) + ".\n";
                                                        
                                dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Override"), "Overrides existing data in '" + CollName + "', takes " + TreatmentCaseTemplate_ToString(TreatmentCaseTemplateNew) + ".");
                                dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Override all"), "Overrides always existing data in '" + CollName + "', takes read data.");
                                dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Skip"), "Skips read data set and keeps existing data in '" + CollName + "', takes " + TreatmentCaseTemplate_ToString(TreatmentCaseTemplateExcisting) + ".");
                                dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Skip all"), "Skips always read data and keeps existing data in '" + CollName + "'.");
                                dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Cancel"), "Cancels data merging process.");

                                // Centred on this control's form each time before it is shown.
                                dlg.CenterToForm(FindForm());
                                 // Event handled in dlg itself
                                dlg.ShowDialog();                            
                    }
            };

            // Conflicts are looked up in a snapshot taken before the loop, so templates added
            // during this merge are not matched against later ones from the same file.
            TreatmentCaseTemplate[] tct_old = ~TreatmentCaseTemplateColl.TreatmentCaseTemplates;
            TreatmentCaseTemplate tctx_old;
            for (int i = 0; i < tct_merge.Length; i++)
            {
                // Replace starts as true, so a template without a match in the snapshot is always
                // added.
                Replace = true;
                // Matches with the == operator of TreatmentCaseTemplate against each snapshot
                // entry.
                tctx_old = tct_old.First(tctx => tctx == tct_merge[i]);

                if (tctx_old != null)
                    CheckOverride(tct_merge[i], tctx_old);
                
                if (Replace)
                    {
                        TreatmentCaseTemplateCollAdd(tct_merge[i]);
                    }
               
               // CopiedTotal counts every template processed, whether kept or skipped. Three read
               // templates, where the second already exists and is skipped, give "Copied: 3,
               // skipped: 1, overriden: 0".
               CopiedTotal++;

               // Cancel stops the loop after the current template; Replace was set to false, so
               // that template is not added.
               if (Cancelled)
                   break;
            }

            string ResultSummary = "Copied: " + CopiedTotal + ", skipped: " + Skipped + ", overriden: " + Ovveriden + ".";
            if (Cancelled)
                ProgressStatusRequest("Case list merging cancelled. " + ResultSummary);
            else
                ProgressStatusRequest("Case lists merged. " + ResultSummary);
        }



                        
        #endregion // data Operations

        #region Menus --------------------

        /// <summary>
        /// Appends the option items at the end of the collection.
        /// </summary>
        public int AddMenuItem_Options(ToolStripItemCollection tsic)
        {
            return AddMenuItem_Options(tsic, -1);
        }

        /// <summary>
        /// Inserts the two option toggles at pos, or at the end when pos is negative, and returns
        /// how many items were added. Each item gets the current value when the menu is built; the
        /// context menu rebuilds its items on each opening, so these stay current.
        /// </summary>
        public int AddMenuItem_Options(ToolStripItemCollection tsic, int pos)
        {
            int PreviousCount = tsic.Count;

            int i = -1;
            if (pos < 0)
                i = tsic.Count;
            else
                i = pos;

                tsic.Insert(i++, BaseControl.ToolStripMenuItemNew("Show button bars", (ss, ee) => { ShowButtonBars = !ShowButtonBars; }, ShowButtonBars));
                tsic.Insert(i++, BaseControl.ToolStripMenuItemNew("Ask before deleting template", (ss, ee) => { AskDeleteTreatmentCaseTemplate = !AskDeleteTreatmentCaseTemplate; }, AskDeleteTreatmentCaseTemplate));
            
            return tsic.Count - PreviousCount;
        }

        /// <summary>
        /// Assigning a menu also assigns it to both list boxes, so a right click on either list
        /// shows it.
        /// </summary>
        public override ContextMenuStrip ContextMenuStrip
        {
            get
            {
                return base.ContextMenuStrip;
            }
            set
            {
                base.ContextMenuStrip = value;
                lb_Templates.ContextMenuStrip = value;
                lb_TreatmentObjectTypes.ContextMenuStrip = value;
                
            }
        }

        /// <summary>
        /// Raised after the built-in items are added, so subscribers can append their own before
        /// the menu opens.
        /// </summary>
        public event CancelEventHandler ContextMenuStrip_TreatmentCaseTemplates_Opening;
        void lb_Templates_ContextMenuStrip_Opening(object sender, CancelEventArgs args)
        {
            try
            {
                ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
                // Items are cleared and rebuilt on every opening, so the history submenu and the
                // option checks match the current state.
                tsic.Clear();

                    ToolStripMenuItem tsmi = BaseControl.ToolStripMenuItemNew("Insert recently used template");
                    // One entry per history template. A click takes the entry text as a template
                    // name, finds the first history template with that name, re-adds it to the
                    // collection, drops it from the history and refreshes both panels.
                    tsmi.DropDownItems.AddRange(BaseControl.ToolStripMenuItemsFromObjects(TreatmentCaseTemplateHistory, null, (ss, ee) => 
                    {
                        string Name = (ss as ToolStripMenuItem).Text;
                        TreatmentCaseTemplate tct = TreatmentCaseTemplateHistory.First(tctx => tctx.Name == Name);
                        TreatmentCaseTemplateColl.Add(tct, true);
                        TreatmentCaseTemplateHistory_Remove(tct);
                        UpdateData_Templates();
                        UpdateData_TemplateData();
                    }));
                    // The submenu and its separator appear only when the history holds templates.
                    if (tsmi.DropDownItems.Count > 0)
                    {
                        tsic.Add(tsmi);
                        tsic.SeparatorAdd();
                    }

                    AddMenuItem_Options(tsic);

                if (ContextMenuStrip_TreatmentCaseTemplates_Opening != null)
                    ContextMenuStrip_TreatmentCaseTemplates_Opening(sender, args);

                // The menu opens unless it is left with no items after the subscribers ran.
                args.Cancel = (tsic.Count == 0);
            }

            catch (Exception exc)
            {
                ExceptionRequest("TreatmentCaseTemplateCollWinCtrl.ContextMenuStrip_TreatmentCaseTemplates_Opening: Exception opening context menu.", exc);
            }
        }

        #endregion // Menu


        /// <summary>
        /// Writes a typed name into the selected template and marks the collection changed.
        /// Reassigning the list item makes the list show the new name; if that raises
        /// SelectedIndexChanged, UpdateData_TemplateData returns at once because of
        /// tb_TemplateName_TextChanged_Active.
        /// </summary>
        void tb_TemplateName_TextChanged(object sender, EventArgs e)
        {
            // Returns while UpdateData_TemplateData is filling the box, so a selection change is
            // not taken as an edit.
            if (tb_TemplateName_TextChanged_Active || UpdateData_TemplateDataActive)
                return;

            try
            {
            tb_TemplateName_TextChanged_Active = true;

            int i = lb_Templates.SelectedIndex;

            if (i >= 0)
            {

                TreatmentCaseTemplate tct = lb_Templates.Items[i] as TreatmentCaseTemplate;
                tct.Name = tb_TemplateName.Text;
                bcl_TreatmentObjectTypes.Text = "Template objects of '" + tct.Name + "'";
                lb_Templates.Items[i] = tct;

                // This is the flag that the load and new commands check before asking to discard
                // changes.
                TreatmentCaseTemplateColl.DataChanged = true;
            }
            }
            finally
            { tb_TemplateName_TextChanged_Active = false; }
        }

        private void bt_OpenCollFile_Click(object sender, EventArgs e)
        {
            TreatmentCaseTemplateCollFileLoad(true);
        }

        private void bt_SaveCollFile_Click(object sender, EventArgs e)
        {
            TreatmentCaseTemplateCollFileSave(true);
        }

        /// <summary>
        /// Static removal history shared by all instances, newest first; the context menu offers
        /// its entries for reinsertion.
        /// </summary>
        static TreatmentCaseTemplate[] TreatmentCaseTemplateHistory = new TreatmentCaseTemplate[0];
        /// <summary>
        /// Moves tct to the front, first removing an earlier copy so it appears once, and then cuts
        /// the list to HistoryLengthMax; adding a 17th distinct template drops the entry that was
        /// last.
        /// </summary>
        static void TreatmentCaseTemplateHistory_Add(TreatmentCaseTemplate tct)
        {
            ArrayList a = new ArrayList(TreatmentCaseTemplateHistory);
            a.Remove(tct);
            a.Insert(0, tct);
            if (a.Count > HistoryLengthMax)
                a.RemoveRange(HistoryLengthMax, a.Count - HistoryLengthMax);

            TreatmentCaseTemplateHistory = a.ToArray(typeof(TreatmentCaseTemplate)) as TreatmentCaseTemplate[];
        }
        /// <summary>
        /// Removes the first entry equal to tct; nothing changes when tct is absent.
        /// </summary>
        static void TreatmentCaseTemplateHistory_Remove(TreatmentCaseTemplate tct)
        {
            ArrayList a = new ArrayList(TreatmentCaseTemplateHistory);
            a.Remove(tct);
            TreatmentCaseTemplateHistory = a.ToArray(typeof(TreatmentCaseTemplate)) as TreatmentCaseTemplate[];
        }
 
        /// <summary>
        /// Removes the selected template after an optional confirmation, records it in the history,
        /// and selects the entry that took its place.
        /// </summary>
        private void bt_DelSelectedFromColl_Click(object sender, EventArgs e)
        {
            int i = lb_Templates.SelectedIndex;

            if (i < 0)
            {
                ProgressStatusRequest("No treatment case template selected for removal.");
                return;
            }

            TreatmentCaseTemplate tct = lb_Templates.Items[i] as TreatmentCaseTemplate;

            if (AskDeleteTreatmentCaseTemplate)
            {
                if (MessageBox.Show("Remove treatment case template '" + tct.Name + "' from '" + TreatmentCaseTemplateCollWinCtrl.CollName + "'\n\n" +
                                  "'Ok' to delete\n'Cancel' to cancel process", "Delete case template", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            {
                    ProgressStatusRequest("No case template was removed.");
                    return;
            }
            }

            // Remove
            TreatmentCaseTemplateColl.Remove(tct.Name);
            
            // Recorded so the context menu can insert it again.
            TreatmentCaseTemplateHistory_Add(tct);

            // Select next
            int j = lb_Templates.SelectedIndex;
            UpdateData_Templates();
            if (lb_Templates.Items.Count > 0)
                lb_Templates.SelectedIndex = Math.Min(lb_Templates.Items.Count - 1, j);
            // An explicit refill, so the right panel is also cleared when no entries remain and no
            // selection is set.
            UpdateData_TemplateData();
            ProgressStatusRequest("Treatment case template " + tct + " removed from '" + TreatmentCaseTemplateCollWinCtrl.CollName + "'");
        }

        private void bt_NewColl_Click(object sender, EventArgs e)
        {
            TreatmentCaseTemplateCollNew();
        }

        /// <summary>
        /// Empties the shared collection, asking first when it holds unsaved changes. Returns false
        /// if it is already empty or the user declines.
        /// </summary>
        bool TreatmentCaseTemplateCollNew()
        {
            if (TreatmentCaseTemplateColl.Length == 0)
            {
                ExceptionRequest("'" + CollName + "' is already empty");
                return false;
            }

            if (TreatmentCaseTemplateColl.DataChanged)
            {
                if (MessageBox.Show("Current '" + CollName + "' includes changes.\n" +
                                      "Discard these changes?\n \n'Ok' to discard changes of current '" + CollName + "' and start a new list, \n'Cancel' to cancel procedure.", "Discard changes", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, MessageBoxOptions.DefaultDesktopOnly, false) != DialogResult.OK)
                {
                    return false;
                }
            }
            TreatmentCaseTemplateColl.Clear();
            UpdateData_Templates();
            UpdateData_TemplateData();
            return true;
        }

        #region LB Treatment ------------------

        /// <summary>
        /// Every selection change refills the right panel; the flags inside UpdateData_TemplateData
        /// stop this while that method or the name handler is running.
        /// </summary>
        private void lb_Templates_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateData_TemplateData();
        }

        private void bcl_Templates_Label_Click(object sender, EventArgs e)
        {
            lb_Templates_FloatButtons();
        }

        /// <summary>
        /// Only a left click counts. IndexFromPoint gives -1 below the last item, so clicking empty
        /// list space, or any double-click, opens the floating button bar when the bars are hidden.
        /// </summary>
        private void lb_Templates_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            int i = lb_Templates.IndexFromPoint(lb_Templates.PointToClient(MousePosition));
            if ((i < 0) || (e.Clicks > 1))
                lb_Templates_FloatButtons();
        }

        #endregion // Treatments


        #region Data Collection ------------------

        /// <summary>
        /// Updates the save button for the collection's dirty state. The tooltip gains a saved or
        /// not-saved note when the list has templates, or an empty note otherwise. While changes
        /// are unsaved, the icon carries an overlay built from OverlayCrossRed at the image's size.
        /// </summary>
        void TreatmentCaseTemplateColl_DataChangedChanged(object sender, EventArgs args)
        {
            string s = bt_SaveCollFile_ToolTip;
            if (TreatmentCaseTemplateColl.DataChanged)
            {
                if (TreatmentCaseTemplateColl.Length > 0)
                    s += "\nCollection is NOT saved yet.";

                bt_SaveCollFile.Image = bt_SaveCollFile_Image.Overlay (  
                    Resources.Icons.PreDef.OverlayCrossRed.ToBitmap(ToolStripMenuItemIconSize).ToBitmap(bt_SaveCollFile_Image.Size.Stretch(1f)).TransformSaturation(0));
            }
            else
            {
                if (TreatmentCaseTemplateColl.Length > 0)
                    s += "\nCollection is saved.";
                
                // Restores the stored plain image.
                bt_SaveCollFile.Image = bt_SaveCollFile_Image;
            }
                
            if (TreatmentCaseTemplateColl.Length == 0)
                s += "\nCollection is empty.";
            
            ToolTip.SetToolTip(bt_SaveCollFile, s);
        }
        #endregion // Dirty


    }
}
