/*
 * Provides a Windows Forms panel that edits one treatment header in a property grid and lists a
 * collection of headers in an array grid, side by side in a split container. Buttons, context
 * menus, double click and drag and drop move headers between the editor and the list. File dialogs
 * open, save, clear or merge the collection. The collection is reached statically through
 * TreatmentHeaderColl, so every instance of the control works on the same data. Its Added, Removed
 * and DataChangedChanged events refresh the list grid and the save button. Layout, button bar
 * visibility and the merge option are written and restored through GetObjectData and
 * SetObjectData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Basics;
using BasicsWinCtrl;
using Resources;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Plug and play control for reading of treatment header information and managing collections of treatment header informtion. 
    /// Main control element are two storages for the TreatmentHeader, 
    ///     - one 'current' for keeping patients details, that are shown by high detailed grid (PropertyGridWinCtrl),
    ///     - a collection of patient details (PropertyArrayGridWinCtrl), that can be reduced in amount of shown details  
    /// Both grids allow simple movement of TreatmentHeader between control and keep detailed information.
    /// </summary>
    public class TreatmentHeaderGridWinCtrl : BaseControl, IRecurSerializable
    {
        // Single TreatmentHeader managment
        //  must have a pg_Header.  Note: if this needs to be changed, then various event handlers will need to changed
        private BasicsWinCtrl.PropertyGridWinCtrl pg_Header;    

        //  should have a pag_HeaderColl.
        private BasicsWinCtrl.PropertyArrayGridWinCtrl pag_HeaderColl;

        /// <summary>
        /// Panel 1 holds pg_Header and panel 2 holds pag_HeaderColl. ShowTreatmentHeaderEditor and
        /// ShowTreatmentHeaderColl hide and show these panels by number.
        /// </summary>
        private BasicsWinCtrl.SplitContainerWinCtrl sc_Splitter;

            //  button for data 
            private BasicsWinCtrl.ButtonWinCtrl bt_OpenCollFile;
            private BasicsWinCtrl.ButtonWinCtrl bt_SaveCollFile;
            private BasicsWinCtrl.ButtonWinCtrl bt_NewColl;
            /// <summary>
            /// bt_ShowHeaderColl sits in the editor's button array and bt_ShowHeader in the
            /// collection's array, so each panel carries the button that brings back the other
            /// panel once it is hidden.
            /// </summary>
            private BasicsWinCtrl.ButtonWinCtrl bt_ShowHeaderColl;  
            private BasicsWinCtrl.ButtonWinCtrl bt_ShowHeader;
            private BasicsWinCtrl.ButtonWinCtrl bt_AddCurrentToColl;
            private BasicsWinCtrl.ButtonWinCtrl bt_DelSelectedFromColl;
            private BasicsWinCtrl.ButtonWinCtrl bt_RenewTreatmentHeader;

        //  a place for button for graphical elements
            private BasicsWinCtrl.ControlArrayWinCtrl ca_Header;
            /// <summary>
            /// Holds the collection buttons new, delete, open, save and show-editor, in that order.
            /// ca_Header holds renew, add and show-collection. Each array is its grid's label
            /// counter control while the button bars are shown.
            /// </summary>
            private BasicsWinCtrl.ControlArrayWinCtrl ca_HeaderColl;
        #region Messages & Constants
            /// <summary>
            /// Base tooltip of the save button. TreatmentHeaderColl_DataChangedChanged appends the
            /// saved, unsaved or empty state to it.
            /// </summary>
            private const string bt_SaveCollFile_ToolTip= "Saves 'Patient list' to file";
            /// <summary>
            /// Collection name used in every label, tooltip, status message and dialog text of this
            /// control.
            /// </summary>
            public const string CollName = "Patient list";
            /// <summary>
            /// Upper limit on the distinct values offered in a property history menu built by
            /// ToolStripMenuItem_RecentTreatmentProperty.
            /// </summary>
            const int HistoryLengthMax = 16;
        #endregion
        #region Dialogs and images
            /// <summary>
            /// A single open dialog shared by all instances of the control, created on first use.
            /// </summary>
            private static OpenFileDialog TreatmentHeaderCollFileSelectionDialog_ = null;
            /// <summary>
            /// Title, filter, directory and the file flags are applied again on every get, so a
            /// changed PathManager is picked up by the next dialog. The shared instance keeps the
            /// file name the user picked last.
            /// </summary>
            public static OpenFileDialog TreatmentHeaderCollFileSelectionDialog
            {
                get
                {
                    IPathManager pm = TreatmentHeaderColl.PathManager;
                    if (TreatmentHeaderCollFileSelectionDialog_ == null)
                    {
                        TreatmentHeaderCollFileSelectionDialog_ = new OpenFileDialog();
                        TreatmentHeaderCollFileSelectionDialog_.DefaultExt = pm.Ext;
                    }
                    TreatmentHeaderCollFileSelectionDialog_.CheckFileExists = true;
                    // Several files may be picked, but TreatmentHeaderCollFileLoad reads only
                    // FileName, which holds the first selected file.
                    TreatmentHeaderCollFileSelectionDialog_.Multiselect = true;
                    TreatmentHeaderCollFileSelectionDialog_.Title = "Load '" + CollName + "'";
                    // After a load, TreatmentHeaderCollFileLoad stores the loaded file's folder in
                    // PathManager.Directory, so the next open dialog starts in that folder.
                    TreatmentHeaderCollFileSelectionDialog_.InitialDirectory = pm.Directory;

                    TreatmentHeaderCollFileSelectionDialog_.Filter = pm.Filter;

                    return TreatmentHeaderCollFileSelectionDialog_;
                }
            }

            /// <summary>
            /// A single save dialog shared by all instances of the control, created on first use.
            /// </summary>
            private static SaveFileDialog SaveTreatmentHeaderCollFileDialog_ = null;
            public static SaveFileDialog SaveTreatmentHeaderCollFileDialog
            {
                get 
                {
                    IPathManager pm = TreatmentHeaderColl.PathManager;
                    if (SaveTreatmentHeaderCollFileDialog_ == null)
                    {
                        SaveTreatmentHeaderCollFileDialog_ = new SaveFileDialog();
                        SaveTreatmentHeaderCollFileDialog_.InitialDirectory = pm.Directory;
                        // Initial directory and suggested file name are set only when the dialog
                        // is created; later gets renew only the title and the filter. An empty
                        // LastKnownFileName falls back to the name "FilmQAPatientColl".
                        if (TreatmentHeaderColl.LastKnownFileName != string.Empty) SaveTreatmentHeaderCollFileDialog_.FileName = TreatmentHeaderColl.LastKnownFileName;
                        else SaveTreatmentHeaderCollFileDialog_.FileName = "FilmQAPatientColl";
                    }
                    SaveTreatmentHeaderCollFileDialog_.Title = "Save '" + CollName + "'";
                    SaveTreatmentHeaderCollFileDialog_.Filter = pm.Filter;

                    return SaveTreatmentHeaderCollFileDialog_;
                }
            }

            /// <summary>
            /// Overload without a collector; the called overload then creates its own
            /// ExceptionCollector.
            /// </summary>
            public static bool TreatmentHeaderCollFileSaveDialog(Control sender)
            {
                return TreatmentHeaderCollFileSaveDialog(sender, null);
            }

            /// <summary>
            /// Shows the save dialog and writes the collection to the chosen file. Returns true
            /// only when the user confirms and Save completes. Cancelling returns false without
            /// saving. An exception from Save goes to ec and also returns false.
            /// </summary>
            public static bool TreatmentHeaderCollFileSaveDialog(Control sender, ExceptionCollector ec)
            {
                if (ec == null)
                    ec = new ExceptionCollector();

                // sender may be null. The status text is set only when the hosting form is a
                // FormFromControl.
                Form form = (sender != null) ? sender.FindForm() : null;
                if (form is FormFromControl)
                    (form as FormFromControl).StatusLabel_Text = "Accessing file dialog ...";

                SaveFileDialog sfd = SaveTreatmentHeaderCollFileDialog;
                if (sfd.ShowDialog() != DialogResult.OK)
                    return false;

                try
                {
                    // Repaints the sender after the dialog has closed and before the save runs, so
                    // the area under the dialog is redrawn first.
                    if (sender != null) sender.Update();
                    TreatmentHeaderColl.Save(sfd.FileName);
                    return true;
                }
                catch (Exception ex)
                {
                    ec.ExceptionRequest("TreatmentHeaderGridWinCtrl.TreatmentHeaderCollFileSaveDialog: Exception savinge treatment header collection.", ex);
                    return false;
                }
            }


            /// <summary>
            /// These fields are assigned only in the constructor and keep the plain icons. The
            /// update methods build their red-cross overlays from them and restore them for the
            /// plain state.
            /// </summary>
            private Image bt_SaveCollFile_Image;
            private Image bt_ShowHeader_Image;
            private Image bt_ShowHeaderColl_Image;
        #endregion

        #region Serialization and Construction

            /// <summary>
            /// When true, loading a file adds its entries to the current collection instead of
            /// replacing it, and the discard-changes question is skipped. The flag is serialized
            /// and toggled from the list's context menu.
            /// </summary>
            public bool MergeCollectionsWhenLoading = false;

            /// <summary>
            /// Builds the two button arrays, the two grids and the splitter, then wires all events.
            /// It then runs the update methods once, so the initial display matches the collection.
            /// Buttons are 36 by 36 pixels, the same size UpdateControl uses to size the arrays.
            /// </summary>
            public TreatmentHeaderGridWinCtrl()
                :base()
            {   
                Size size = new Size(36, 36);
                Padding buttonPadding = new Padding(2, 2, 3, 3);
                bt_AddCurrentToColl = new ButtonWinCtrl(Icons.PreDef.Plus); 
                    bt_AddCurrentToColl.ImagePadding = buttonPadding;
                    bt_AddCurrentToColl.Size = size; 
                bt_DelSelectedFromColl = new ButtonWinCtrl(Icons.PreDef.Minus);
                    bt_DelSelectedFromColl.ImagePadding = buttonPadding;
                    bt_DelSelectedFromColl.Size = size;
                bt_RenewTreatmentHeader = new ButtonWinCtrl(Icons.PreDef.New1);
                    bt_RenewTreatmentHeader.ImagePadding = buttonPadding;
                    bt_RenewTreatmentHeader.Size = size;

                bt_OpenCollFile = new ButtonWinCtrl(Icons.PreDef.FolderOpen);
                    bt_OpenCollFile.ImagePadding = buttonPadding;
                    bt_OpenCollFile.Size = size;
                bt_SaveCollFile_Image = Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize);
                bt_SaveCollFile = new ButtonWinCtrl(bt_SaveCollFile_Image); 
                    bt_SaveCollFile.ImagePadding = buttonPadding;
                    bt_SaveCollFile.Size = size;
                bt_NewColl = new ButtonWinCtrl(Icons.PreDef.New1);
                    bt_NewColl.ImagePadding = buttonPadding;
                    bt_NewColl.Size = size;

                bt_ShowHeader_Image = Icons.PreDef.User1.ToBitmap(ToolStripMenuItemIconSize);
                bt_ShowHeader = new ButtonWinCtrl(bt_ShowHeader_Image); 
                    bt_ShowHeader.ImagePadding = buttonPadding;
                    bt_ShowHeader.Size = size;
                bt_ShowHeaderColl_Image = Icons.PreDef.VistaUsers.ToBitmap(ToolStripMenuItemIconSize);
                bt_ShowHeaderColl = new ButtonWinCtrl(bt_ShowHeaderColl_Image); 
                    bt_ShowHeaderColl.ImagePadding = buttonPadding;
                    bt_ShowHeaderColl.Size = size;

                // The order of the controls in each array is the order in which the buttons
                // appear.
                ca_Header = new ControlArrayWinCtrl(Orientation.Horizontal, new Control[] { bt_RenewTreatmentHeader, bt_AddCurrentToColl, bt_ShowHeaderColl })
                    {
                        SizeAutoAdapt = true,
                        dX = 0, dY = 0,
                        dXYconst = true,
                    };

                ca_HeaderColl = new ControlArrayWinCtrl(Orientation.Horizontal, new Control[] { bt_NewColl, bt_DelSelectedFromColl, bt_OpenCollFile, bt_SaveCollFile, bt_ShowHeader })
                    {
                        SizeAutoAdapt = true,
                        dX = 0, dY = 0,
                        dXYconst = true,
                    };

                // Each grid takes its button array as label counter control; ShowButtonBars later
                // detaches it (sets it to null) and attaches it again.
                pg_Header = new PropertyGridWinCtrl(ca_Header);
                    pg_Header.Label.Text = "Current " + "patient data";
                    pg_Header.LabelCounterWinCtrl_AssignLabelHeight = false;
                    pg_Header.LabelCounterWinCtrl_dY = 2;
                    // Only the editor grid accepts drops. pg_Header_DragEnter and
                    // pg_Header_DragDrop decide which data is taken.
                    pg_Header.AllowDrop = true;

                pag_HeaderColl = new PropertyArrayGridWinCtrl(ca_HeaderColl);
                    pag_HeaderColl.Label.Text = CollName.CapitalizeFirst();
                    pag_HeaderColl.LabelCounterWinCtrl_AssignLabelHeight = false;
                    pag_HeaderColl.LabelCounterWinCtrl_dY = 2;


                // The editor is the first panel. The Show properties address HidePanel1 and
                // HidePanel2, so this argument order must not change.
                sc_Splitter = new SplitContainerWinCtrl(SplitContainerWinCtrl.PanelOrientation.Vertical, pg_Header, pag_HeaderColl);


            // container
                Controls_Add(sc_Splitter);

                // delezite
                    this.Load += UpdateControl;
                    // UpdateControl runs on Load and on every resize, so the splitter keeps
                    // filling the client area.
                    this.SizeChanged += UpdateControl;
                    this.ForeColorChanged += UpdateColor;
                    this.BackColorChanged += UpdateColor;
                    this.SystemColorsChanged += UpdateColor;
                    this.FontChanged += UpdateFont;
                    this.FontLabelChanged += UpdateFont;

                // button
                    this.bt_OpenCollFile.Click += bt_OpenCollFile_Click;
                    this.bt_SaveCollFile.Click += bt_SaveCollFile_Click;
                    this.bt_NewColl.Click += bt_NewColl_Click;
                    this.bt_DelSelectedFromColl.Click += bt_DelSelectedFromColl_Click;
                    this.bt_ShowHeader.Click += bt_ShowHeader_Click;
                    this.bt_ShowHeaderColl.Click += bt_ShowHeaderColl_Click;

                    this.bt_AddCurrentToColl.Click += bt_AddCurrentToColl_Click;
                    this.bt_RenewTreatmentHeader.Click += bt_RenewTreatmentHeader_Click;


                // treatment grid
                    this.pg_Header.DragEnter += pg_Header_DragEnter;
                    this.pg_Header.DragDrop += pg_Header_DragDrop;
                    this.pg_Header.MouseDown += pg_Header_MouseDown_StartDraging;
                    this.pag_HeaderColl.DataGridView.DoubleClick += pag_HeaderColl_DataGridView_DoubleClick;

                    pag_HeaderColl.Label.Click +=pag_HeaderColl_Label_Click;
                    pag_HeaderColl.DataGridView.Click += pag_HeaderColl_DataGridView_Click;
                    pg_Header.Label.Click += pg_Header_Label_Click;
                    pg_Header.DataGridView.Click += pg_Header_DataGridView_Click;

                //collectin
                    TreatmentHeaderColl.Added += delegate(object sender, TreatmentHeaderEventArgs args) 
                    {
                        // Each add reassigns the whole available array to the list grid, so any
                        // add, wherever it starts, refreshes the list. Because the collection is
                        // shared, every instance of this control subscribes its own handlers here.
                        ProgressStatusRequest("Added patient data " + TreatmentHeader_ToString(args.TreatmentHeader) + " to '" + CollName + "'");    
                        pag_HeaderColl.PropertyObjArray = TreatmentHeaderColl.TreatmentHeaderAvailable; 
                    };
                    TreatmentHeaderColl.Removed += delegate(object sender, TreatmentHeaderArrayEventArgs args)
                    {
                        // A single removal names the record in the status text; several report
                        // only their count.
                        if (args.TreatmentHeaderArray.Length == 1)
                            ProgressStatusRequest("Removed patient data " + TreatmentHeader_ToString(args.TreatmentHeaderArray[0]) + " from '" + CollName + "'");
                        else
                            ProgressStatusRequest("Removed " + args.TreatmentHeaderArray.Length.ToLongString() + " patient data sets from '" + CollName + "'");
                        pag_HeaderColl.PropertyObjArray = TreatmentHeaderColl.TreatmentHeaderAvailable; 
                    };
                    // Keeps the save button's red-cross overlay and tooltip in step with the
                    // collection's saved state.
                    TreatmentHeaderColl.DataChangedChanged += new EventHandler(TreatmentHeaderColl_DataChangedChanged);

                //  context menu
                    this.pag_HeaderColl.ContextMenuStrip_Opening += pag_HeaderColl_ContextMenuStrip_Opening;
                    this.pg_Header.ContextMenuStrip_Opening += pg_Header_ContextMenuStrip_Opening;

                ToolTip.SetToolTip(bt_AddCurrentToColl, "Adds current patient data to '" + CollName + "'");
                ToolTip.SetToolTip(bt_OpenCollFile, "Opens '" + CollName + "' from file");
                ToolTip.SetToolTip(bt_NewColl, "Starts new '" + CollName + "' (closes current list)");
                ToolTip.SetToolTip(bt_DelSelectedFromColl, "Removes selected patient data from '" + CollName + "'");
                ToolTip.SetToolTip(bt_RenewTreatmentHeader, "Renews patient data origination information");

                ToolTip.SetToolTip(bt_ShowHeader, "Shows or hides patient data editor");
                ToolTip.SetToolTip(bt_ShowHeaderColl, "Shows or hides '" + CollName + "'");
                ToolTip.SetToolTip(pag_HeaderColl.Label, "Double click data row to copy to current patient data set");
                ToolTip.SetToolTip(pg_Header.Label, "Enter patient data, then copy to '" + CollName + "' using '+' button");

            // Update
                TreatmentHeaderColl_DataChangedChanged(this, EventArgs.Empty);
                UpdateFont();
                UpdateColor();
                bt_ShowHeader_ImageUpdate();
                bt_ShowHeaderColl_ImageUpdate();

                // The formatter is given to both grids before they receive their objects.
                pg_Header.PropertyFormatterFromValue = this.PropertyFormatterFromValue;
                pag_HeaderColl.PropertyFormatterFromValue = this.PropertyFormatterFromValue;

                // The editor starts with TreatmentHeader.Null, the same placeholder the
                // TreatmentHeader setter uses for null. The list starts with the headers currently
                // available in the collection.
                pg_Header.PropertyObjAssign(typeof(TreatmentHeader), TreatmentHeader.Null);
                pag_HeaderColl.PropertyObjArrayAssign(typeof(TreatmentHeader), TreatmentHeaderColl.TreatmentHeaderAvailable.ToArray());
            }

            /// <summary>
            /// Writes each child under the prefix plus "_" plus a number. For example, prefix "P"
            /// gives keys "P_1", "P_2" and "P_3" for the editor, list and splitter, and "P_11" and
            /// "P_12" for the merge flag and the button bar flag. SetObjectData reads the same
            /// keys, so the numbers must stay in step in both methods.
            /// </summary>
            public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
            {
                prefix = prefix + "_";
                pg_Header.GetObjectData(prefix + 1.ToString(), info, context);
                pag_HeaderColl.GetObjectData(prefix + 2.ToString(), info, context);
                sc_Splitter.GetObjectData(prefix + 3.ToString(), info, context);

                info.AddValue(prefix + 11.ToString(), MergeCollectionsWhenLoading);
                info.AddValue(prefix + 12.ToString(), ShowButtonBars_);
            }

            /// <summary>
            /// Restores the values in the order they were written, with layout suspended while the
            /// children change. ShowButtonBars is set through the property, so the button arrays
            /// are attached or detached as well.
            /// </summary>
            public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
            {
                prefix = prefix + "_";

                this.SuspendLayout();
                pg_Header.SetObjectData(prefix + 1.ToString(), info, context);
                pag_HeaderColl.SetObjectData(prefix + 2.ToString(), info, context);
                sc_Splitter.SetObjectData(prefix + 3.ToString(), info, context);
                MergeCollectionsWhenLoading = info.GetBoolean(prefix + 11.ToString());
                ShowButtonBars = info.GetBoolean(prefix + 12.ToString());
                this.ResumeLayout();
            }
            #endregion

        #region Event handling
            /// <summary>
            /// The header shown in the editor. The getter returns null if the grid holds an object
            /// of another type. The setter replaces null with TreatmentHeader.Null and raises
            /// TreatmentHeaderChanged on every assignment, even of the same object. Several
            /// handlers rely on this to refresh after they change the object in place.
            /// </summary>
            public TreatmentHeader TreatmentHeader
            {
                get
                {
                    return pg_Header.PropertyObj as TreatmentHeader;
                }
                set
                {
                    if (value == null)
                        value = TreatmentHeader.Null;
                    pg_Header.PropertyObj = value;

                    if (TreatmentHeaderChanged != null)
                        TreatmentHeaderChanged(this, EventArgs.Empty);
                }
            }
            public event EventHandler TreatmentHeaderChanged;
        
            /// <summary>
            /// True while panel 1, the editor, is visible. The setter raises
            /// ShowTreatmentHeaderEditorChanged on every set, not only on a change. The button
            /// image is updated by bt_ShowHeader_Click, not here.
            /// </summary>
            public bool ShowTreatmentHeaderEditor
            {
                get
                {
                    return !(sc_Splitter.HidePanel1);
                }
                set
                {
                    sc_Splitter.HidePanel1 = !value;
                    if (ShowTreatmentHeaderEditorChanged != null)
                        ShowTreatmentHeaderEditorChanged(this, EventArgs.Empty);
                }
            }

            public event EventHandler ShowTreatmentHeaderEditorChanged;
            /// <summary>
            /// Same pattern for panel 2, the collection list. bt_ShowHeaderColl_Click updates the
            /// button image after setting it.
            /// </summary>
            public bool ShowTreatmentHeaderColl
            {
                get
                {
                    return !sc_Splitter.HidePanel2;
                }
                set
                {
                    sc_Splitter.HidePanel2 = !value;
                    if (ShowTreatmentHeaderCollChanged != null)
                        ShowTreatmentHeaderCollChanged(this, EventArgs.Empty);
                }
            }

            public event EventHandler ShowTreatmentHeaderCollChanged;

            /// <summary>
            /// Backing field, read directly by GetObjectData and inside the InvokeSmart delegate.
            /// </summary>
            bool ShowButtonBars_ = true;
            /// <summary>
            /// Showing the bars attaches each button array to its grid as label counter control;
            /// hiding detaches both. While hidden, a click on a label or on an empty grid area
            /// opens the array in a floating dialog instead. The early return makes
            /// ShowButtonBarsChanged fire only on a real change.
            /// </summary>
            public bool ShowButtonBars
            {
                get
                {
                    return ShowButtonBars_;
                }
                set
                {
                    if (ShowButtonBars_ == value) // conditional execution
                        return;

                    ShowButtonBars_ = value;

                    // The delegate reads ShowButtonBars_ when it runs, not a value captured at
                    // this point.
                    this.InvokeSmart(delegate(object s, EventArgs e)
                    {
                        if (ShowButtonBars_)
                        {
                            // Borders are cleared only when the bars are shown again.
                            ca_Header.BorderStyle = BorderStyle.None;
                            ca_HeaderColl.BorderStyle = BorderStyle.None;

                            pag_HeaderColl.LabelCounterControl = ca_HeaderColl;
                            pg_Header.LabelCounterControl = ca_Header;
                        }
                        else
                        {
                            pag_HeaderColl.LabelCounterControl = null;
                            pg_Header.LabelCounterControl = null;
                        }
                    });

                    if (ShowButtonBarsChanged != null)
                        ShowButtonBarsChanged(this, EventArgs.Empty);
                }
            }
            public event EventHandler ShowButtonBarsChanged;


            /// <summary>
            /// Formats a property value for both grids. DoB is cast to DateTime and shown as a
            /// short date, so a DoB value of another type makes the cast throw. Every other
            /// property goes through the type's FormatterToString. An override can add cases and
            /// should fall back to this method for the rest.
            /// </summary>
            protected virtual string PropertyFormatterFromValue(Type PropertyType, string PropertyName, object ValueFrom)
            {
                // Format Dates : DateTime to short date string
                if (PropertyName == "DoB")
                    return ((System.DateTime)ValueFrom).ToShortDateString();
                
                return PropertyType.FormatterToString(PropertyName, ValueFrom);
            }

            private void UpdateControl(object sender, EventArgs args)
            {
                UpdateControl();
            }
            /// <summary>
            /// Sizes each button array to its buttons: the count times (36 plus dX), minus one dX.
            /// Three buttons therefore give 3*36 + 2*dX, and five give 5*36 + 4*dX. The splitter is
            /// then stretched over the whole client area.
            /// </summary>
            private void UpdateControl()
            {
                Size BtnSz = new Size(36, 36);
                ca_Header.Size = new Size(ca_Header.ClientControls.Length * (BtnSz.Width + dX) - dX, BtnSz.Height);
                ca_HeaderColl.Size = new Size(ca_HeaderColl.ClientControls.Length * (BtnSz.Width + dX) - dX, BtnSz.Height);
                sc_Splitter.Size = ClientSize;
            }

            private void UpdateColor(object sender, EventArgs args)
            {
                UpdateColor();
            }
            private void UpdateColor()
            {
            }

            void UpdateFont(object sender, EventArgs args)
            {
                this.UpdateFont();
            }
            /// <summary>
            /// Only the open and add buttons take the label font.
            /// </summary>
            void UpdateFont()
            {
                bt_OpenCollFile.Font = FontLabel;
                bt_AddCurrentToColl.Font = FontLabel;
            }

            /// <summary>
            /// Shows the plain icon while the editor is visible, and the icon with a desaturated
            /// red cross while it is hidden. Must be called after each change of
            /// ShowTreatmentHeaderEditor.
            /// </summary>
            void bt_ShowHeader_ImageUpdate()
            {
                if (ShowTreatmentHeaderEditor)
                    bt_ShowHeader.Image = bt_ShowHeader_Image;
                else
                    bt_ShowHeader.Image = bt_ShowHeader_Image.Overlay(Icons.PreDef.OverlayCrossRed.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(0));
            }
            /// <summary>
            /// Same rule for the collection panel and its button.
            /// </summary>
            void bt_ShowHeaderColl_ImageUpdate()
            {
                if (ShowTreatmentHeaderColl)
                    bt_ShowHeaderColl.Image = bt_ShowHeaderColl_Image;
                else
                    bt_ShowHeaderColl.Image = bt_ShowHeaderColl_Image.Overlay(Icons.PreDef.OverlayCrossRed.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(0));
            }

            /// <summary>
            /// Opens the collection buttons in a modal floating dialog centred on the mouse, but
            /// only while the bars are hidden.
            /// </summary>
            private void pag_HeaderColl_FloatButtons()
            {
                if (!ShowButtonBars)
                    new ControlToFloatDialog(ca_HeaderColl, ControlToFloatDialog.NoAutoCancelAll, Control.MousePosition, ContentAlignment.MiddleCenter).ShowDialog();
            }

            /// <summary>
            /// Same for the editor's buttons.
            /// </summary>
            private void pg_Header_FloatButtons()
            {
                if (!ShowButtonBars)
                    new ControlToFloatDialog(ca_Header, ControlToFloatDialog.NoAutoCancelAll, Control.MousePosition, ContentAlignment.MiddleCenter).ShowDialog();
            }


        #region Treatment Header Data Collection Management

        /// <summary>
        /// Text form "{last, first - id @ location}" used in status messages and merge dialogs. th
        /// must not be null, since its members are read directly.
        /// </summary>
        public static string TreatmentHeader_ToString(TreatmentHeader th)
        {
            return "{" + th.PatientLastName + ", " + th.PatientFirstName + " - " + th.Id + " @ " + th.Location + "}";
        }

            /// <summary>
            /// Subscribes Replacing only for the duration of one Add, so the handler answers only
            /// the Id clash of this call. The finally removes the handler even when Add throws. On
            /// an exception the list grid is reassigned, so it shows whatever state the collection
            /// was left in.
            /// </summary>
            private void TreatmentHeaderCollAdd(TreatmentHeader th, TreatmentHeaderReplaceEventHandler Replacing)
            {
                TreatmentHeaderColl.Replacing += Replacing;
                try
                {
                    TreatmentHeaderColl.Add(th);
                }
                catch (Exception ex)
                {
                    ExceptionRequest("TreatmentHeaderGridWinCtrl.TreatmentHeaderColl_Add: Exception adding treatment header '" + th + "'.", ex);
                    this.pag_HeaderColl.PropertyObjArray = TreatmentHeaderColl.TreatmentHeaderAvailable;
                }
                finally
                {
                    TreatmentHeaderColl.Replacing -= Replacing;
                }
            }

            /// <summary>
            /// Refuses an empty collection with a message and returns false. Otherwise it always
            /// goes through the save dialog and reports the outcome. The success text shows
            /// LastKnownFileName split into the file name without extension and its folder path.
            /// </summary>
            private bool TreatmentHeaderCollFileSave(bool Browse)
            {
                if (TreatmentHeaderColl.Length == 0)
                {
                    ExceptionRequest("'" + CollName.CapitalizeFirst() + "' is empty and does not need to be saved.");
                    return false;
                }

                bool success = TreatmentHeaderCollFileSaveDialog(this);
                if (success) ProgressStatusRequest("'" + Path.GetFileNameWithoutExtension(TreatmentHeaderColl.LastKnownFileName) + "' patient data collection saved to folder '" + Path.GetDirectoryName(TreatmentHeaderColl.LastKnownFileName) + "'.");
                else ProgressStatusRequest("'" + CollName.CapitalizeFirst() + "' was NOT saved.");
                
                return success;
            }
            /// <summary>
            /// Loads a collection file, replacing the collection or, with
            /// MergeCollectionsWhenLoading, merging into it. Returns false when the user cancels or
            /// loading throws. The old entries are captured before Access because the merge needs
            /// the collection as it was before the file was read.
            /// </summary>
            private bool TreatmentHeaderCollFileLoad(bool Browse)
            {
                // Unsaved changes are at risk only when the file replaces the collection, so the
                // question is skipped when merging. Cancel is the default button.
                if (TreatmentHeaderColl.DataChanged && !MergeCollectionsWhenLoading)
                {
                    if (MessageBox.Show("Current '" + CollName + "' includes changes.\nDiscard these changes?\n \n" +
                        "'Ok' to discard changes of current '" + CollName + "' and continue loading procedure, \n" +
                        "'Cancel' to cancel loading procedure.",
                        "Discard changes",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2, MessageBoxOptions.DefaultDesktopOnly, false) == DialogResult.Cancel)
                        return false;
                }

                // With no known file, the default name "FilmQAPatientColl" is resolved through the
                // PathManager.
                string fileName = TreatmentHeaderColl.LastKnownFileName;
                if (fileName == string.Empty)
                    fileName = TreatmentHeaderColl.PathManager.Path("FilmQAPatientColl");
                if (Browse)
                {
                    ProgressStatusRequest("Accessing file dialog ...");
                    OpenFileDialog ofd = TreatmentHeaderCollFileSelectionDialog;       
                    // The suggested name is filled in only when the dialog has none; otherwise the
                    // shared dialog keeps the user's previous choice.
                    if (ofd.FileName == string.Empty)
                        ofd.FileName = fileName;
                    if (ofd.ShowDialog() != DialogResult.OK)
                        return false;

                    fileName = ofd.FileName;
                    // Repaints after the dialog closes and before the load starts.
                    this.Refresh();
                }

                try
                {
                    TreatmentHeader[] th_old = TreatmentHeaderColl.TreatmentHeaderAvailable; 

                    ProgressStatusRequest("Loading ...");
                    TreatmentHeaderColl.Access(fileName);
                    // Stores the file's folder so the next open dialog starts there.
                    TreatmentHeaderColl.PathManager.Directory = Path.GetDirectoryName(fileName);
                    ProgressStatusRequest(TreatmentHeaderColl.Length.ToLongString() + " patient data records loaded from '" + fileName + "'.");

                    TreatmentHeader[] th_merge = TreatmentHeaderColl.TreatmentHeaderAvailable;
                    if (MergeCollectionsWhenLoading)
                    {
                        // The old entries are made current again and the file's entries are
                        // merged into them. On an Id clash, "Override" takes the entry read from
                        // file and "Skip" keeps the existing one.
                        TreatmentHeaderColl.Clear();
                        // The earlier entries are added back from the last index down to the
                        // first.
                        for (int i = th_old.Length - 1; i >= 0; i--)
                            TreatmentHeaderColl.Add(th_old[i]);
                        TreatmentHeaderCollMergeData(th_merge);
                    }
                    // Refreshes the list grid whether the file replaced the collection or was
                    // merged into it.
                    pag_HeaderColl.PropertyObjArray = TreatmentHeaderColl.TreatmentHeaderAvailable; 

                    return true;
                }
                catch (Exception ex)
                {
                    ExceptionRequest("Exception loading treatment header from '" + fileName + "'.", ex);
                    return false;
                }
            }
            /// <summary>
            /// Clears the collection, asking first if it has unsaved changes. Returns false when
            /// the collection is already empty or the user cancels, and true after clearing.
            /// </summary>
            private bool TreatmentHeaderCollNew()
            {
                if (TreatmentHeaderColl.Length == 0) 
                {
                    ExceptionRequest("'" + CollName + "' is already empty");
                    return false;
                }

                if (TreatmentHeaderColl.DataChanged)
                {
                    if (MessageBox.Show("Current '" + CollName + "' includes changes.\nDiscard these changes?\n \n" +
                        "'Ok' to discard changes of current '" + CollName + "' and start a new list, \n" +
                        "'Cancel' to cancel procedure.",
                        "Discard changes",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2, MessageBoxOptions.DefaultDesktopOnly, false) == DialogResult.Cancel)
                        return false;
                }

                TreatmentHeaderColl.Clear();
                pag_HeaderColl.PropertyObjArray = TreatmentHeaderColl.TreatmentHeaderAvailable; 

                return true;
            }


            /// <summary>
            /// Adds each entry of th_merge through TreatmentHeaderCollAdd. Id clashes are answered
            /// by one reusable button dialog or by an earlier 'all' choice. Copied counts every
            /// entry processed, clash or not: three entries with one skipped clash give Copied 3,
            /// Skipped 1, overridden 0.
            /// </summary>
            private void TreatmentHeaderCollMergeData(TreatmentHeader[] th_merge)
            {
                if (th_merge.Length == 0)
                    return;

                ProgressEventArgs peArgs = new ProgressEventArgs("Merging ...", 0, th_merge.Length);

                // The progress bar is used only when there is more than one entry.
                peArgs.UseProgressBar = th_merge.Length > 1;
                ProgressStatusRequest(peArgs);

                // Both variables are captured by the handlers. dlg is created on the first clash
                // and reused. dlgArgs is pointed at the current clash's event args just before
                // ShowDialog, so the button handler writes Replace into them.
                InputMultiButtonDialog dlg = null;
                TreatmentHeaderReplaceEventArgs dlgArgs = null;

                bool SkipAll = false;
                bool OverrideAll = false;
                bool Cancelled = false;

                int Ovveriden = 0;
                int Skipped   = 0;
                int Copied = 0;

                for (int i = 0; i < th_merge.Length; i++)
                {
                    TreatmentHeaderCollAdd(th_merge[i], delegate(object s, TreatmentHeaderReplaceEventArgs e)
                    {
                        // After 'Skip all' or 'Override all', no dialog is shown: the answer and
                        // its counter are applied directly.
                        if (SkipAll) { e.Replace = false; Skipped++; return; }
                        if (OverrideAll) { e.Replace = true; Ovveriden++; return; }


                        if (dlg == null) // getting dialog to ask
                        {
                            dlg = new InputMultiButtonDialog(null, string.Empty, new string[] { "Override", "Override all", "Skip", "Skip all", "Cancel" });
                            dlg.Text = "Merging patient data";
                            // Gives room for five buttons, but never less than 100.
                            dlg.Size = dlg.SizeFromClientWidth(Math.Max(100, 5 * (dlg.InputMultiButtonWinCtrl.ButtonSize.Width + dlg.InputMultiButtonWinCtrl.dX + dlg.Padding.Horizontal)));
                            dlg.InputMultiButtonWinCtrl.ButtonWidthMaximize = true;


                            dlg.InputMultiButtonWinCtrl.ButtonClick += delegate(object ss, EventArgs ee)
                            {
                                // Buttons are told apart by their text, so these labels must match
                                // the array passed to the dialog's constructor. 'Cancel' also
                                // declines the replacement for the current clash.
                                switch ((ss as Button).Text)
                                {
                                    case "Cancel": Cancelled = true; dlgArgs.Replace = false; break;
                                    case "Override": dlgArgs.Replace = true; Ovveriden++; break;
                                    // Choosing one 'all' option clears the other.
                                    case "Override all": dlgArgs.Replace = true; Ovveriden++; OverrideAll = true; SkipAll = false; break;
                                    case "Skip": dlgArgs.Replace = false; Skipped++; break;
                                    case "Skip all": dlgArgs.Replace = false; Skipped++; OverrideAll = false; SkipAll = true; break;
                                }
                                dlg.Close();
                            };
                        }

                        // Text and tooltips are rebuilt for each clash because they name the two
                        // headers involved.
                        dlg.InputMultiButtonWinCtrl.Text = "Patient data with Id = '" + e.TreatmentHeaderExcisting.Id + "' already exist.\n\n" +
                            " Read from file:  " + TreatmentHeader_ToString(e.TreatmentHeaderNew) + ",\n" +
                            " Existing in list:  " + TreatmentHeader_ToString(e.TreatmentHeaderExcisting) + ".\n";
                        dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Override"), "Overrides existing data in '" + CollName + "', takes " + TreatmentHeader_ToString(e.TreatmentHeaderNew) + ".");
                        dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Override all"), "Overrides always existing data in '" + CollName + "', takes read data.");
                        dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Skip"), "Skips read data set and keeps existing data in '" + CollName + "', takes " + TreatmentHeader_ToString(e.TreatmentHeaderExcisting) + ".");
                        dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Skip all"), "Skips always read data and keeps existing data in '" + CollName + "'.");
                        dlg.InputMultiButtonWinCtrl.ToolTip.SetToolTip(dlg.InputMultiButtonWinCtrl.Button("Cancel"), "Cancels data merging process.");

                        dlgArgs = e;
                        dlg.CenterToForm(this.FindForm());
                        // Modal: the Add call waits here until a button sets Replace and closes
                        // the dialog.
                        dlg.ShowDialog();
                    }
                    );
                    Copied++;

                    // Cancelled is set inside the dialog during the Add above, so the loop ends
                    // right after the entry the user was asked about.
                    if (Cancelled) break;
                }

                string msg = "Copied: " + Copied.ToString() + ", " + "skipped: " + Skipped.ToString() + ", " + "overriden: " +Ovveriden.ToString() + ".";
                if (Cancelled)
                    ProgressStatusRequest("Case list merging cancelled. " + msg);
                else
                    ProgressStatusRequest("Case lists merged. " + msg);
            }

        #endregion



        /// <summary>
        /// Builds menu items from the values PropertyName has in the collection. Values are
        /// formatted with the editor's formatter, duplicates are dropped, at most HistoryLengthMax
        /// are kept in collection order, and the result is sorted. For example, values "B", "A",
        /// "B" give the items "A" and "B". Clicking an item writes its text into that property of
        /// the current header.
        /// </summary>
        public ToolStripMenuItem[] ToolStripMenuItem_RecentTreatmentProperty(string PropertyName)
        {
            EventHandler eh = new EventHandler(delegate(object s, EventArgs e)
                {
                    // The header is read when the item is clicked, not when the menu is built.
                    TreatmentHeader th = pg_Header.PropertyObj as TreatmentHeader;
                    if (th != null)
                    {
                        try
                        {
                            // The formatted item text is passed to SetPropertyValue. The
                            // reassignment then refreshes the editor and raises
                            // TreatmentHeaderChanged.
                            typeof(TreatmentHeader).SetPropertyValue(PropertyName, (s as ToolStripMenuItem).Text, th);
                            this.TreatmentHeader = th;
                        }
                        catch (Exception ex)
                        {
                            ExceptionRequest("TreatmentHeaderGridWinCtrl.ToolStripMenuItem_RecentTreatmentProperty: Exception assigning patient data '" + th + "'.", ex);
                        }
                    }
                    else
                        ExceptionRequest("TreatmentHeaderGridWinCtrl.ToolStripMenuItem_RecentSubstanceLoad: Treatment header object not assigned.");
                });


            TreatmentHeader[] th_s = TreatmentHeaderColl.TreatmentHeaderAvailable;

            // create a list of unique substance list
            string sub_list;
            ArrayList sub_name_list = new ArrayList();
            // Stops at 16 distinct values or at the end of the collection, whichever comes first.
            // Entries after the limit are not examined.
            for (int i = 0; (sub_name_list.Count < HistoryLengthMax) && (i < th_s.Length); i++)
            {
                // test unique
                sub_list = pg_Header.PropertyFormatterFromValue(
                    typeof(TreatmentHeader), 
                    PropertyName,
                    typeof(TreatmentHeader).GetPropertyValue(PropertyName, th_s[i])
                    );
                if (sub_name_list.IndexOf(sub_list)<0) // if unique, add to list
                    sub_name_list.Add(sub_list);
            }

            sub_name_list.Sort();

            // create array of menu items
            ToolStripMenuItem[] tsmis = new ToolStripMenuItem[sub_name_list.Count];
            for (int i = 0; i < sub_name_list.Count; i++) 
                tsmis[i] = ToolStripMenuItemNew(sub_name_list[i] as string, eh);

            return tsmis; // return created array
        }


        /// <summary>
        /// Appends the history submenu at the end of tsic.
        /// </summary>
        public int AddMenuItem_RecentTreatmentProperty(ToolStripItemCollection tsic, string PropertyName)
        {
            return AddMenuItem_RecentTreatmentProperty(tsic, PropertyName, tsic.Count);
        }

        /// <summary>
        /// Inserts a '&lt;display name&gt; history' submenu at pos, clamped to 0..Count: with 5
        /// items, pos 9 becomes 5 and -2 becomes 0. Nothing is inserted when the editor holds no
        /// TreatmentHeader or the history is empty. Returns the number of items added, 0 or 1.
        /// </summary>
        public int AddMenuItem_RecentTreatmentProperty(ToolStripItemCollection tsic, string PropertyName, int pos)
        {
            int count = tsic.Count;
            pos = Math.Max(0, Math.Min(tsic.Count, pos));

            TreatmentHeader th = pg_Header.PropertyObj as TreatmentHeader;
            if (th != null)
            {

                ToolStripMenuItem tsmi_PropertyList = ToolStripMenuItemNew(
                    "'" + typeof(TreatmentHeader).GetPropertyDisplayName(PropertyName).CapitalizeFirst() + "' history");

                tsmi_PropertyList.DropDownItems.AddRange(this.ToolStripMenuItem_RecentTreatmentProperty(PropertyName));
                if (tsmi_PropertyList.DropDownItems.Count > 0)
                {
                    tsic.Insert(pos, tsmi_PropertyList);
                }
            }

            return tsic.Count - count;
        }


        /// <summary>
        /// Inserts a check item that toggles ShowButtonBars at pos, with no clamping. Returns the
        /// number of items added.
        /// </summary>
        public int AddMenuItem_ButtonBar(ToolStripItemCollection tsic, int pos)
        {
            int count = tsic.Count;
            tsic.Insert(pos++,
                ToolStripMenuItemNew("Show button bars",
                    delegate(object ss, EventArgs ee) 
                    { 
                        this.ShowButtonBars = !ShowButtonBars; 
                    },
                    ShowButtonBars)
                );

            return tsic.Count - count;
        }

        /// <summary>
        /// Setting the strip passes it to both grids, so one menu serves all three controls. The
        /// grids' Opening handlers insert their own items into it each time it opens.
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
                this.pg_Header.ContextMenuStrip = value;
                this.pag_HeaderColl.ContextMenuStrip = value;
            
            }
        }
        /// <summary>
        /// Both events are raised after the built-in items are inserted and before Cancel is set.
        /// Subscribers can therefore add items, and an otherwise empty menu then still opens.
        /// </summary>
        public event System.ComponentModel.CancelEventHandler ContextMenuStrip_TreatmentHeader_Opening;
        public event System.ComponentModel.CancelEventHandler ContextMenuStrip_TreatmentHeaderColl_Opening;

        /// <summary>
        /// Builds the list grid's menu as it opens. Toggles for the button bars and for merging go
        /// in at SeparatorIndexFromTop(1) + 1. Row actions and file commands go at the top when the
        /// right click hit a data row. An exception is reported and leaves args.Cancel unchanged.
        /// </summary>
        void pag_HeaderColl_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs args)
        {
            try
            {
                ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
                DataGridView.HitTestInfo hit = pag_HeaderColl.HitTest(pag_HeaderColl.PointToClient(Control.MousePosition));

                // against BasicsWinCtrl.DataGridViewWinCtrl.ContextMenuStrip_Opening
                // points after last separator
                int pos = tsic.SeparatorIndexFromTop(1) + 1;
                    AddMenuItem_ButtonBar(tsic, pos++);
                    // merge shema
                    tsic.Insert(pos++,
                        BaseControl.ToolStripMenuItemNew("Merge '" + CollName + "' when loading from file",
                             delegate(object s, EventArgs e) { this.MergeCollectionsWhenLoading = !this.MergeCollectionsWhenLoading; }, MergeCollectionsWhenLoading));

                // The row and file items are inserted from the top of the menu.
                pos = 0;
                if (hit.RowIndex >= 0)  // up on clicked row
                {
                    // The Id is read from the cell in the column named by Id's display name.
                    string th_Id = pag_HeaderColl.DataGridView.Rows[hit.RowIndex].Cells[typeof(TreatmentHeader).GetPropertyDisplayName("Id")].Value as string;

                    // An Id with no match makes the [0] index throw, which the catch below
                    // reports.
                    TreatmentHeader th = TreatmentHeaderColl.Query(delegate(TreatmentHeader thx) {return thx.Id == th_Id;})[0];

                    tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew("Copy " + th + " to current patient data", delegate(object ss, EventArgs ee) 
                        {   this.TreatmentHeader = th;  }));
                    tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew("Remove " + th + " from '" + CollName + "'", delegate(object ss, EventArgs ee) 
                        {   
                            // Cancel is the default button; declining only reports a status
                            // message.
                            if( (MessageBox.Show(
                                    "Remove patient data " + th + " from '" + CollName + "'\n\n'Ok' to delete\n'Cancel' to cancel process", "Delete patient data", 
                                    MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2))
                                 != DialogResult.OK)
                            {
                                ProgressStatusRequest("No patient data were removed.");
                                return;
                            }
                            // Removal raises the collection's Removed event, which refreshes the
                            // list grid.
                            TreatmentHeaderColl.Remove(th.Id);
                            ProgressStatusRequest("Patient data " + th + " removed from '" + CollName + "'");
                        
                        }));

                    tsic.SeparatorAdd(pos++);
                    tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew("Open '" + CollName + "'", delegate(object ss, EventArgs ee) { TreatmentHeaderCollFileLoad(true); }));                    
                    tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(Icons.PreDef.DiskSave.ToBitmap(ToolStripBarIconSize),"Save '" + CollName + "'", delegate(object ss, EventArgs ee) { TreatmentHeaderCollFileSave(false); }));                    
                    tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(Icons.PreDef.DiskSave.ToBitmap(ToolStripBarIconSize).MakeTransparent(0.3f), "Save '" + CollName + "' as ...", delegate(object ss, EventArgs ee) { TreatmentHeaderCollFileSave(true); }));                    
                    tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew("Close '" + CollName + "'", delegate(object ss, EventArgs ee) { TreatmentHeaderCollNew(); }));                    
                    tsic.SeparatorAdd(pos++);

                }
                if (ContextMenuStrip_TreatmentHeaderColl_Opening != null)
                    ContextMenuStrip_TreatmentHeaderColl_Opening(sender, args);                


                // The menu is not shown when it has no items.
                args.Cancel = tsic.Count == 0;
            }
            catch (Exception ex)
            {
                ExceptionRequest("TreatmentHeaderGridWinCtrl.pag_HeaderColl_ContextMenuStrip_Opening: Exception opening context menu.", ex);
            }

        }

        /// <summary>
        /// Builds the editor's menu. The button bar toggle goes after the first separator, and
        /// 'Add' and 'Renew' plus a separator go at the top. A right click on the value cell of a
        /// writable row also gets a 'Recently used' submenu for that property, placed above them.
        /// </summary>
        void pg_Header_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs args)
        {
            try
            {
                ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
                DataGridView.HitTestInfo hit = pg_Header.HitTestMouse();

                // against BasicsWinCtrl.DataGridViewWinCtrl.ContextMenuStrip_Opening
                // points after last separator
                int pos = tsic.SeparatorIndexFromTop(1) + 1;
                    AddMenuItem_ButtonBar(tsic, pos++);

                pos = 0;

                    tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew("Add to '" + CollName + "'", delegate(object ss, EventArgs ee) 
                        {   
                            this.bt_AddCurrentToColl_Click(ss, ee);
                        }));

                    tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew("Renew origination '" + CollName + "'", delegate(object ss, EventArgs ee) 
                        { 
                            this.bt_RenewTreatmentHeader_Click(ss, ee); 
                        }));

                    tsic.SeparatorAdd(pos++);
                
                // PropertyReadOnly and PropertyNames are indexed by grid row, so hit.RowIndex
                // selects the property under the mouse.
                if (hit.RowIndex >= 0 && hit.ColumnIndex == pg_Header.PropertyValueColumnIndex
                    && (!pg_Header.PropertyReadOnly[hit.RowIndex])) // recent templates
                {
                    ToolStripMenuItem[] tsmi = this.ToolStripMenuItem_RecentTreatmentProperty(pg_Header.PropertyNames[hit.RowIndex]);
                    if (tsmi.Length != 0)
                    {
                        ToolStripMenuItem tsmi_recentTemplates = BaseControl.ToolStripMenuItemNew("Recently used");
                        tsmi_recentTemplates.DropDownItems.AddRange(tsmi);
                        // pos is reset so the history submenu lands above the 'Add' and 'Renew'
                        // items.
                        pos = 0;
                            tsic.Insert(pos++, tsmi_recentTemplates);
                            tsic.SeparatorAdd(pos++);
                    }
                }


                if (ContextMenuStrip_TreatmentHeader_Opening != null)
                    ContextMenuStrip_TreatmentHeader_Opening(sender, args);                


                args.Cancel = tsic.Count == 0;
            }
            catch (Exception ex)
            {
                ExceptionRequest("TreatmentHeaderGridWinCtrl.pg_Header_ContextMenuStrip_Opening: Exception opening context menu.", ex);
            }
        }
        #endregion

        #region Update
            // File icons & tooltips
            void TreatmentHeaderColl_DataChangedChanged(object sender, EventArgs args)
            {
                // Builds the tooltip from the base text plus the state. Unsaved with records adds
                // "NOT saved yet", saved with records adds "saved", and an empty collection adds
                // only "Collection is empty." The red-cross overlay is shown whenever DataChanged
                // is true, even for an empty collection.
                string ToolTipText = bt_SaveCollFile_ToolTip;
                if (TreatmentHeaderColl.DataChanged)
                {
                    if (TreatmentHeaderColl.Length > 0) ToolTipText += "\nCollection is NOT saved yet.";
                    // The overlay is scaled to the size of the save image.
                    bt_SaveCollFile.Image = bt_SaveCollFile_Image.Overlay(Icons.PreDef.OverlayCrossRed.ToBitmap(ToolStripMenuItemIconSize).ToBitmap(bt_SaveCollFile_Image.Size.Stretch(1.0f)));
                }
                else
                {
                    if (TreatmentHeaderColl.Length > 0) ToolTipText += "\nCollection is saved.";
                    bt_SaveCollFile.Image = bt_SaveCollFile_Image;
                }
                if (TreatmentHeaderColl.Length == 0) ToolTipText += "\nCollection is empty.";
                ToolTip.SetToolTip(this.bt_SaveCollFile, ToolTipText);
            }
        #endregion 

        #region Interactivity

            /// <summary>
            /// Copies the double-clicked row's header into the editor. A clone is assigned, so
            /// editing it does not change the entry in the collection. Nothing happens when the Id
            /// matches no entry or several.
            /// </summary>
            void pag_HeaderColl_DataGridView_DoubleClick(object sender, EventArgs e)
            {
                try
                {
                    DataGridView.HitTestInfo hit = pag_HeaderColl.HitTestMouse();
                    if (hit.RowIndex >= 0)
                    {
                        string th_Id = pag_HeaderColl.DataGridView.Rows[hit.RowIndex].Cells[typeof(TreatmentHeader).GetPropertyDisplayName("Id")].Value as string;

                        TreatmentHeader[] ths = TreatmentHeaderColl.Query(delegate(TreatmentHeader thx) { return thx.Id == th_Id; });
                        if (ths.Length == 1)
                            this.TreatmentHeader = ths[0].Clone() as TreatmentHeader;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionRequest("TreatmentHeaderGridWinCtrl.pag_HeaderColl_DataGridView_DoubleClick: Exception copying treatment header.", ex);
                }
            }
            void bt_OpenCollFile_Click(object sender, EventArgs e)
            {
                TreatmentHeaderCollFileLoad(true);
            }
            void bt_SaveCollFile_Click(object sender, EventArgs e)
            {
                TreatmentHeaderCollFileSave(true);
            }
            void bt_NewColl_Click(object sender, EventArgs e)
            {
                TreatmentHeaderCollNew();
            }
            /// <summary>
            /// Removes the selected rows by Id. Confirmation is asked only while the collection has
            /// unsaved changes; a saved collection loses the rows without a question.
            /// </summary>
            void bt_DelSelectedFromColl_Click(object sender, EventArgs e)
            {
                TreatmentHeader[] ths = pag_HeaderColl.PropertyObjRowSelected as TreatmentHeader[];
                if (ths.Length == 0) 
                {
                    ProgressStatusRequest("No patient data are selected for removal.");
                    return;
                }

                string msg;
                if (TreatmentHeaderColl.DataChanged)
                {
                    if (ths.Length > 1)
                        msg = "Remove " + ths.Length.ToLongString() + " patient data sets from '" + CollName + "'.";
                    else
                        msg = "Remove patient data " + ths[0] + " from '" + CollName + "'";

                    if( (MessageBox.Show(
                            msg + "\n\n'Ok' to delete\n'Cancel' to cancel process", "Delete patient data", 
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2))
                         != DialogResult.OK)
                    {
                        ProgressStatusRequest("No patient data were removed.");
                        return;
                    }
                }
                // RemoveRange raises Removed, which refreshes the list grid and reports the
                // removal.
                TreatmentHeaderColl.RemoveRange(ths.Ids());

                if (ths.Length > 1)
                    msg = ths.Length.ToLongString().CapitalizeFirst() + " patient data sets are removed from '" + CollName + "'.";
                else
                    msg = "Patient data " + ths[0] + " removed from '" + CollName + "'";

                ProgressStatusRequest(msg);
            }

            /// <summary>
            /// The image update follows the property change because the setter does not update the
            /// image itself.
            /// </summary>
            void bt_ShowHeader_Click(object sender, EventArgs e)
            {
                ShowTreatmentHeaderEditor = !ShowTreatmentHeaderEditor;
                bt_ShowHeader_ImageUpdate();
            }
            void bt_ShowHeaderColl_Click(object sender, EventArgs e)
            {
                ShowTreatmentHeaderColl = !ShowTreatmentHeaderColl;
                bt_ShowHeaderColl_ImageUpdate();
            }

            /// <summary>
            /// Stamps the current header with the default origin and adds a clone, so later editing
            /// in the editor does not alter the stored entry. An Id of "N/A" asks first. An Id
            /// clash asks whether to override; Cancel keeps the existing entry. The final
            /// reassignment refreshes the editor and raises TreatmentHeaderChanged.
            /// </summary>
            void bt_AddCurrentToColl_Click(object sender, EventArgs e)
            {
                TreatmentHeader th = pg_Header.PropertyObj as TreatmentHeader;
                try
                {
                    if (th.Id == "N/A")
                    {
                        DialogResult dRes = MessageBox.Show("Patients Id is not assigned.\nDo you want to add the record anyway?", "No Patients Id",
                            MessageBoxButtons.OKCancel);
                        if (dRes == DialogResult.Cancel)
                        {
                            this.ExceptionRequest("Data not added, patient id not yet assigned (id = '" + th.Id + "').");
                            return;
                        }
                    }

                    // Origin is set on the editor's object before cloning, so both the stored copy
                    // and the editor carry the default origin.
                    th.Origin = ObjectBase.Origin_Default;
                    TreatmentHeaderCollAdd(th.Clone() as TreatmentHeader, delegate(object ss, TreatmentHeaderReplaceEventArgs ee)
                        {
                            ee.Replace =
                                MessageBox.Show(
                                        "Patient data with Id = '" + th.Id + "' already exists \n" + TreatmentHeader_ToString(ee.TreatmentHeaderExcisting) + ".\n\n" +
                                        "'Ok to override existing data set\n" +
                                        "'Cancel' to to cancel copy process", 
                                        "Override Patient data", 
                                        MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2)
                                == DialogResult.OK;
                        });

                    this.TreatmentHeader = th;
                }
                catch (Exception ex)
                {
                    ExceptionRequest("TreatmentHeaderGridWinCtrl.bt_AddCurrentToColl_Click: Exception adding treatment header " + th + ".", ex);
                }
            }
            /// <summary>
            /// Resets the Origin of the current header in place, or creates a new header when the
            /// editor holds none. The reassignment refreshes the editor and raises
            /// TreatmentHeaderChanged.
            /// </summary>
            void bt_RenewTreatmentHeader_Click(object sender, EventArgs e)
            {
                TreatmentHeader th = pg_Header.PropertyObj as TreatmentHeader;
                try
                {
                    if (th == null)
                        th = new TreatmentHeader()
                        { };
                    else
                        th.Origin = ObjectBase.Origin_Default;

                    this.TreatmentHeader = th;
                }
                catch (Exception ex)
                {
                    ExceptionRequest("TreatmentHeaderGridWinCtrl.bt_NewCurrentToColl_Click: Exception creating treatment header.", ex);
                }
            }

            void pag_HeaderColl_Label_Click(object sender, EventArgs e)
            {
                pag_HeaderColl_FloatButtons();
            }
            /// <summary>
            /// Opens the floating collection buttons when the click hits no cell (both indexes
            /// negative) or hits the counter column. The float method itself checks that the bars
            /// are hidden.
            /// </summary>
            void pag_HeaderColl_DataGridView_Click(object sender, EventArgs e)
            {
                DataGridView.HitTestInfo hit = pag_HeaderColl.HitTestMouse();

                if (!(hit.RowIndex >= 0 || hit.ColumnIndex >= 0) || hit.ColumnIndex == pag_HeaderColl.CounterColumnIndex)
                    pag_HeaderColl_FloatButtons();
            }

            void pg_Header_Label_Click(object sender, EventArgs e)
            {
                pg_Header_FloatButtons();
            }
            /// <summary>
            /// Same rule as for the list, with the property name column in place of the counter
            /// column.
            /// </summary>
            void pg_Header_DataGridView_Click(object sender, EventArgs e)
            {
                DataGridView.HitTestInfo hit = pg_Header.HitTestMouse();

                if (!(hit.RowIndex >= 0 || hit.ColumnIndex >= 0) || hit.ColumnIndex == pg_Header.PropertyNameColumnIndex)
                    pg_Header_FloatButtons();
            }

            /// <summary>
            /// Drag-and-drop format name, equal to the TreatmentHeader type's full name. DragEnter
            /// accepts it and DragDrop reads it with GetRecurSerializable.
            /// </summary>
            public static readonly string DataFormats_TreatmentHeader = typeof(TreatmentHeader).FullName;

            /// <summary>
            /// Takes a drop only inside the editor grid shrunk by one pixel. The screen drop point
            /// is converted into this control's client coordinates.
            /// </summary>
            void pg_Header_DragDrop(object sender, DragEventArgs e)
            {
                try
                {
                    if (pg_Header.ClientRectangle.Deflate(1).Contains(PointToClient(new Point(e.X, e.Y))))
                    {
                        if (e.Data.GetDataPresent(typeof(TreatmentHeader)))
                        {
                            // The named recursive-serialized format is tried first; the plain
                            // object format is the fallback.
                            TreatmentHeader th = e.Data.GetRecurSerializable(TreatmentHeaderGridWinCtrl.DataFormats_TreatmentHeader) as TreatmentHeader;
                            if (th == null)
                                th = e.Data.GetData(typeof(TreatmentHeader)) as TreatmentHeader;
                            if (th == null)
                            {
                                this.ExceptionRequest("pg_Header_DragDrop: Unable to retrieve 'TreatmentHeader' data.");
                                return;
                            }
                            this.TreatmentHeader = th;
                            return;
                        }

                        // When no TreatmentHeader is present, the status line lists the offered
                        // formats joined by "', '".
                        this.ProgressStatusRequest("Unable to copy data, available formats: '" + e.Data.GetFormats().Concat("', '") + "'");
                    }
                }
                catch (Exception ex)
                {
                    this.ExceptionRequest("pg_Header_DragDrop: Exception copying drag and drop data.", ex);
                }
            }

            /// <summary>
            /// Sets the Copy effect when either the type or the named format is offered; otherwise
            /// the effect is left unchanged.
            /// </summary>
            void pg_Header_DragEnter(object sender, DragEventArgs e)
            {
                try
                {
                    if (e.Data.GetDataPresent(typeof(TreatmentHeader)) || e.Data.GetDataPresent(TreatmentHeaderGridWinCtrl.DataFormats_TreatmentHeader))
                    {
                        e.Effect = DragDropEffects.Copy;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    this.ExceptionRequest("pg_Header_DragEnter: Exception verifying drag and drop data types.", ex);
                }
            }
            void pg_Header_MouseDown_StartDraging(object sender, MouseEventArgs e)
            {
                // Reacts only to a single left click while AllowDrag is set.
                if (this.AllowDrag && (e.Button == MouseButtons.Left) && e.Clicks == 1)
                {
                    try
                    {
                    }
                    catch (Exception ex)
                    {
                        this.ExceptionRequest("BitmapManagedWinCtrl_MouseDown_StartDraging: Exception starting to drag data.", ex);
                    }
                }
            }
        #endregion
    }
}
