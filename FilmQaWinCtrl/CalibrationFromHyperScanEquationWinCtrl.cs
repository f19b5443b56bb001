/*
 * Lets the user pick a calibration model equation type for hyper scan calibration from a combo
 * box, and holds the calibration object made from that choice. The list of equation types is
 * static and shared by every instance: changing it raises a static event that each live instance
 * handles by rebuilding its combo box, and the shared list plus its management dialog state are
 * serialized alongside the per-instance adding mode. Assigning a calibration selects its list
 * entry, or offers to add its type, depending on the adding mode. Picking a combo entry creates a
 * fresh calibration of that type. Reentrancy flags keep the property setter and the combo's
 * SelectedIndexChanged handler from driving each other in a loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{

    /// <summary>
    /// Construction is guarded by a license check against the class GUID. The control is laid out
    /// as a labelled combo box with a one-button bar for type management.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    public class CalibrationFromHyperScanEquationWinCtrl : BaseControl, IRecurSerializable
    {

        #region Fields

        /// <summary>
        /// Written to serialized data under the instance key 10 and read back as
        /// ClassVersionFromFile.
        /// </summary>
        private const int ClassVersion = 0;
        private const string txt_EquSelector_Label = "Calibration model equation";

        /// <summary>
        /// Child controls: the combo box and the button bar sit inside bcl_EquSelector, which
        /// supplies the label and tooltip.
        /// </summary>
        private ComboBoxImageWinCtrl cbi_EquSelector;
        private BaseControlLabelled bcl_EquSelector;
        private ButtonWinCtrl bt_Settings;
        private ControlArrayWinCtrl ca_Buttons;

        /// <summary>
        /// Raised after the combo box's context menu has been cleared, so an outside handler can
        /// fill it and decide whether it opens.
        /// </summary>
        public CancelEventHandler ContextMenuStrip_Opening;
        public CancelEventHandler ContextMenuStrip_Parameter_Opening;

        /// <summary>
        /// Starts with an instance of the default equation type. The cast uses 'as', so this is
        /// null if New yields something that is not a CalibrationFromHyperScanBase.
        /// </summary>
        private CalibrationFromHyperScanBase CalibrationFromHyperScan_ = Basics.ClassExtensions.New(CalibrationFromHyperScanTypeDefault) as CalibrationFromHyperScanBase;
        private bool ReadOnly_ = false;
        /// <summary>
        /// With the initial AlwaysIgnore mode, an unknown equation type is neither added nor asked
        /// about until the mode is changed.
        /// </summary>
        private ItemAddingModes CalibrationFromHyperScanAddingMode_ = ItemAddingModes.AlwaysIgnore;
        /// <summary>
        /// Holds type full names, or instantiation-argument GUIDs, of equations the user chose to
        /// ignore. It is per instance and is not serialized.
        /// </summary>
        private List<object> CalibrationFromHyperScanIgnoreToAdd = new List<object>();
        /// <summary>
        /// Reentrancy guards. Each is set for the duration of one routine so that nested calls, or
        /// events raised by that routine, can see the change is programmatic and skip their work.
        /// </summary>
        private bool CalibrationFromHyperScanActive = false;
        private bool UpdateControlActive = false;
        private bool UpdateEquSelectorActive = false;
        private bool cbi_EquSelector_SelectedIndex_Active = false;

        public static bool TypeManagementPermission_CalibrationFunction = true;
        /// <summary>
        /// Read by the CalibrationFromHyperScanEquationTypes_Default setter: when true, the entries
        /// of CalibrationFromHyperScanEquationTypes_DefaultDefault are re-added to any list
        /// assigned. It is also serialized.
        /// </summary>
        public static bool AlwaysIncludeDefault = true;
        /// <summary>
        /// Created lazily by the TypeDialog getter and shared by all instances. Its state is
        /// serialized only when it exists.
        /// </summary>
        private static TypeLoaderDialog TypeDialog_ = null;
        private static Type CalibrationFromHyperScanTypeDefault = typeof(CalibrationFromHyperScan_ReciprocalLinear);
        /// <summary>
        /// Initialized directly, so the setter's filtering and change event are not applied to this
        /// starting list.
        /// </summary>
        private static TypeLoaderWinCtrl.NamedType[] CalibrationFromHyperScanEquationTypes_Default_ = CalibrationFromHyperScanEquationTypes_DefaultDefault;

        #endregion

        #region Initialization / Finalization

        public CalibrationFromHyperScanEquationWinCtrl()
        {
            // The granted license key must equal this class's GUID string. Otherwise the
            // constructor throws before any child control is created.
            if (LicenseManager.Validate(typeof(CalibrationFromHyperScanEquationWinCtrl), this).LicenseKey.CompareTo(typeof(CalibrationFromHyperScanEquationWinCtrl).GUID.ToString()) != 0)
            {
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
            } // if

            bt_Settings = new ButtonWinCtrl();
            bt_Settings.ImagePadding = ButtonImagePadding;
            bt_Settings.PushButtonMode = true;

            ca_Buttons = new ControlArrayWinCtrl(Orientation.Horizontal, new Control[]
            {
                bt_Settings,
            });

            cbi_EquSelector = new ComboBoxImageWinCtrl();
            cbi_EquSelector.ImagePadding = ComboBoxImagePadding;
            cbi_EquSelector.DropDownStyle = ComboBoxStyle.DropDownList;

            // The button bar is passed as the labelled control's second part, placing the settings
            // button beside the combo box.
            bcl_EquSelector = new BaseControlLabelled(cbi_EquSelector, ca_Buttons);
            bcl_EquSelector.Text = txt_EquSelector_Label;
            bcl_EquSelector.LabelCounterWinCtrl_AssignLabelHeight = false;
            bcl_EquSelector.SizeAutoAdapt = true;

            Controls_Add(bcl_EquSelector);

            Load += UpdateControl;
            SizeChanged += UpdateControl;
            FontChanged += UpdateControl;
            EnabledChanged += UpdateEnable;
            // Subscribes to the static list-changed event through the private event wrapper. This
            // must precede the list assignment below, or the combo would not be filled.
            CalibrationFromHyperScanEquationTypesChanged += this_CalibrationFromHyperScanEquationTypesChanged;
            // The subscription lives on a static event, so it is removed on Dispose. Without this,
            // a disposed control would stay referenced and keep rebuilding its combo box.
            Disposed += (ss, ee) => CalibrationFromHyperScanEquationTypesChanged -= this_CalibrationFromHyperScanEquationTypesChanged;
            bt_Settings.Click += bt_Settings_Click;
            cbi_EquSelector.SelectedIndexChanged += cbi_EquSelector_SelectedIndexChanged;
            // Each context menu is refilled by its Opening handler every time it opens.
            bt_Settings.ContextMenuStrip = ContextMenuStripNew(bt_Settings_ContextMenuStrip_Opening);
            cbi_EquSelector.ContextMenuStrip = ContextMenuStripNew(cbi_EquSelector_ContextMenuStrip_Opening);
            bcl_EquSelector.ContextMenuStrip = ContextMenuStripNew(bcl_EquSelector_ContextMenuStrip_Opening);

            // Assigning null makes the setter reuse the current shared list, filter it and store
            // it back. That fires the change event, so UpdateEquSelector fills this combo box, and
            // every other live instance rebuilds too.
            CalibrationFromHyperScanEquationTypes = null;

            UpdateButtons();
            // Called directly with both guard flags clear. If an entry is selected, the
            // field-initialized calibration is replaced by a fresh instance of that entry's type.
            cbi_EquSelector_SelectedIndexChanged(cbi_EquSelector, EventArgs.Empty);
            UpdateControl();

        } // CalibrationFromHyperScanEquationWinCtrl()

        #endregion

        #region Serialization / Deserialization

        /// <summary>
        /// Keys nest by prefix. For prefix "c" the static data goes under "c_0_1", "c_0_2" and
        /// "c_0_3", and the instance data under "c_10" and "c_11". SetObjectData reads the same
        /// keys.
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            GetObjectDataStatic(prefix + 0, info, context);

            // Data for CalibrationFromHyperScanEquationWinCtrl
            info.AddValue(prefix + 10, ClassVersion);
            info.AddValue(prefix + 11, (int)CalibrationFromHyperScanAddingMode);
        } // GetObjectData()

        #region Static Serialization

        public static void GetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";

            // Records whether the shared dialog has been created, so the reader knows whether
            // dialog data follows.
            bool ValueRecoveryDialogIsNull = TypeDialog_ == null;

            info.AddValue(prefix + 1, CalibrationFromHyperScanEquationTypes_Default);

            info.AddValue(prefix + 2, AlwaysIncludeDefault);

            info.AddValue(prefix + 3, ValueRecoveryDialogIsNull);

            if (!ValueRecoveryDialogIsNull)
            {
                // The dialog's loader and size go under the static prefix plus 10 and 11, e.g.
                // "c_0_10" and "c_0_11".
                TypeDialog_.TypeLoaderWinCtrl.GetObjectData(prefix + 10, info, context);
                info.AddSize(prefix + 11, TypeDialog_.Size);
            }

        } // GetObjectDataStatic()

        #endregion

        /// <summary>
        /// Restoring static data replaces the type list shared by all instances, and all of them
        /// rebuild their combo boxes through the change event.
        /// </summary>
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            SetObjectDataStatic(prefix + 0, info, context);

            // Data for CalibrationFromHyperScanEquationWinCtrl
            int ClassVersionFromFile = info.GetInt32(prefix + 10);
            // Goes through the property, so CalibrationFromHyperScanAddingModeChanged fires when
            // the restored mode differs.
            CalibrationFromHyperScanAddingMode = (ItemAddingModes)info.GetInt32(prefix + 11);

        } // SetObjectData()

        #region Static Deserialization

        public static void SetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";

            // Uses the public setter, so the restored list is filtered and may get the default
            // entries added. The setter applies AlwaysIncludeDefault as it stands before the next
            // line restores it.
            CalibrationFromHyperScanEquationTypes_Default = info.GetValue(prefix + 1, typeof(TypeLoaderWinCtrl.NamedType[])) as TypeLoaderWinCtrl.NamedType[];

            AlwaysIncludeDefault = info.GetBoolean(prefix + 2);

            bool ValueRecoveryDialogIsNull = info.GetBoolean(prefix + 3);

            if (!ValueRecoveryDialogIsNull)
            {
                // The getter creates the shared dialog if it does not exist yet, so stored dialog
                // state always has a target.
                TypeLoaderDialog dlg = TypeDialog;
                dlg.TypeLoaderWinCtrl.SetObjectData(prefix + 10, info, context);
                dlg.Size = info.GetSize(prefix + 11);
            }

        }    // SetObjectDataStatic()

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// The default set of types to choose from.
        /// </summary>
        public static TypeLoaderWinCtrl.NamedType[] CalibrationFromHyperScanEquationTypes_DefaultDefault
        {
            get
            {
                // Built anew on each call, so callers get a separate array holding one entry for
                // the reciprocal linear type.
                return new Type[]
                {
                    typeof(CalibrationFromHyperScan_ReciprocalLinear),
                }.Convert(t => new TypeLoaderWinCtrl.NamedType(t));
            } // get
        } // CalibrationFromHyperScanEquationTypes_DefaultDefault

        /// <summary>
        /// List of possible CalibrationFromHyperScanEquations for base type CalibrationFromHyperScan to be used in the list ComboBox.
        /// </summary>
        public static TypeLoaderWinCtrl.NamedType[] CalibrationFromHyperScanEquationTypes_Default
        {
            get
            {
                // Callers receive CloneSmart's result rather than the backing array itself.
                return CalibrationFromHyperScanEquationTypes_Default_.CloneSmart();
            } // get

            set
            {
                // A null list becomes empty. Entries whose Type is not a
                // CalibrationFromHyperScanBase are then dropped.
                if (value == null) value = new TypeLoaderWinCtrl.NamedType[0];
                value = value.Filter(ntx => typeof(CalibrationFromHyperScanBase).IsAssignableFrom(ntx.Type));
                // Default entries are compared by Type only. A renamed entry of the reciprocal
                // linear type therefore counts as present and is not duplicated.
                if (AlwaysIncludeDefault) value = value.AddIfNotExists((nt1x, nt2x) => nt1x.Type == nt2x.Type, CalibrationFromHyperScanEquationTypes_DefaultDefault);
                CalibrationFromHyperScanEquationTypes_Default_ = value;
                // Fires on every assignment, even when the contents are unchanged. The sender is
                // the control's Type, not an instance.
                CalibrationFromHyperScanEquationTypes_Default_Changed?.Invoke(typeof(CalibrationFromHyperScanEquationWinCtrl), EventArgs.Empty);
            } // set
        } // CalibrationFromHyperScanEquationTypes_Default

        /// <summary>
        /// Event that is fired when the default list of calibration equation types was changed.
        /// </summary>
        public static event EventHandler CalibrationFromHyperScanEquationTypes_Default_Changed;

        /// <summary>
        /// List of possible CalibrationFromHyperScanEquations for base type CalibrationFromHyperScan to be used in the list ComboBox.
        /// </summary>
        private TypeLoaderWinCtrl.NamedType[] CalibrationFromHyperScanEquationTypes
        {
            get
            {
                // Each instance reads the shared static list, so there is no per-instance list.
                return CalibrationFromHyperScanEquationTypes_Default;
            } // get

            set
            {
                // A null or empty list means "keep the current shared list". The assignment still
                // re-filters it and fires the change event.
                if (value.LengthSafe() == 0) value = CalibrationFromHyperScanEquationTypes_Default;
                CalibrationFromHyperScanEquationTypes_Default = value.Filter(ntx => typeof(CalibrationFromHyperScanBase).IsAssignableFrom(ntx.Type));
            } // set
        } // CalibrationFromHyperScanEquationTypes

        /// <summary>
        /// Try to fire event on any value change.
        /// </summary>
        private event EventHandler CalibrationFromHyperScanEquationTypesChanged
        {
            add
            {
                // Handlers added here are stored on the static event, so they outlive the instance
                // unless removed, which is why the constructor removes its own on Dispose.
                CalibrationFromHyperScanEquationTypes_Default_Changed += value;
            } // add

            remove
            {
                CalibrationFromHyperScanEquationTypes_Default_Changed -= value;
            } // remove
        } // CalibrationFromHyperScanEquationTypesChanged

        /// <summary>
        /// Type of the CalibrationFromHyperScan equation currently assigned.
        /// </summary>
        public CalibrationFromHyperScanBase CalibrationFromHyperScan
        {
            get
            {
                return CalibrationFromHyperScan_;
            } // get

            set
            {
                // An assignment made while one is already in progress, such as from a combo event
                // it triggers, is dropped without effect.
                if (CalibrationFromHyperScanActive) return;
                CalibrationFromHyperScanActive = true;
                try
                {
                    if (CalibrationFromHyperScan_ != null)
                    {
                        // The outgoing calibration object is removed with ExceptionInvoker_Remove
                        // and the incoming one is added, so exactly one object stays registered
                        // with this control.
                        ExceptionInvoker_Remove(CalibrationFromHyperScan_);
                    } // if

                    if (value == null)
                    {
                        // Null is replaced by a new default-type instance. The branch that handles
                        // a null field is therefore reached only if that creation yields null.
                        value = Basics.ClassExtensions.New(CalibrationFromHyperScanTypeDefault) as CalibrationFromHyperScanBase;
                    } // if

                    CalibrationFromHyperScan_ = value;
                    if (CalibrationFromHyperScan_ != null)
                    {
                        ExceptionInvoker_Add(CalibrationFromHyperScan_);
                        // Clearing the selection first makes the combo raise SelectedIndexChanged
                        // while CalibrationFromHyperScanActive is true. The handler then updates
                        // only the tooltip and creates no new calibration.
                        cbi_EquSelector.SelectedIndex = -1;
                        if (CalibrationFromHyperScanEquationTypes.IndexOfFirst(ntx => ntx.SameAsObject(value)) < 0)
                            CalibrationFromHyperScanEquationTypesAddNewDialog(value);
                        else
                        {
                            // Matches each item's Tag against value and falls back to the first
                            // item. The guarded property is set, then SelectedIndex directly, so
                            // the combo ends on that index even if the guarded set was skipped.
                            cbi_EquSelector_SelectedIndex = cbi_EquSelector.Items.ToArray<StringWithObject<Image>>().IndexOfFirst(swox => (swox.Tag as TypeLoaderWinCtrl.NamedType).SameAsObject(value));
                            if (cbi_EquSelector_SelectedIndex < 0) cbi_EquSelector_SelectedIndex = 0;
                            cbi_EquSelector.SelectedIndex = cbi_EquSelector_SelectedIndex;
                        } // else
                    }
                    else
                    {
                        // Selects the default type's entry, or the first item if it is missing.
                        cbi_EquSelector_SelectedIndex = cbi_EquSelector.Items.ToArray<StringWithObject<Image>>().IndexOfFirst(swox => (swox.Tag as TypeLoaderWinCtrl.NamedType).Type == CalibrationFromHyperScanTypeDefault);
                        if (cbi_EquSelector_SelectedIndex < 0) cbi_EquSelector_SelectedIndex = 0;
                        cbi_EquSelector.SelectedIndex = cbi_EquSelector_SelectedIndex;
                    } // if

                    UpdateToolTip();

                    CalibrationFromHyperScanChanged?.Invoke(this, EventArgs.Empty);
                } // try
                catch (Exception e)
                {
                    // Failures are reported through ExceptionRequest rather than thrown.
                    // CalibrationFromHyperScanChanged is then not raised, but the guard is still
                    // cleared.
                    ExceptionRequest("CalibrationFromHyperScanEquationWinCtrl.CalibrationFromHyperScan_set: Exception assigning calibration data.", e);
                } // catch
                finally
                {
                    CalibrationFromHyperScanActive = false;
                } // finally
            } // set
        } // CalibrationFromHyperScan

        /// <summary>
        /// Event that is fired when CalibrationFromHyperScan was changed.
        /// </summary>
        public virtual event EventHandler CalibrationFromHyperScanChanged;

        /// <summary>
        /// Returns true without asking when the type is already listed or the mode is AlwaysIgnore.
        /// It returns false when the type is on the ignore list. Otherwise it returns whether the
        /// type was appended, either directly under AlwaysAdd or by the user's choice.
        /// </summary>
        private bool CalibrationFromHyperScanEquationTypesAddNewDialog(CalibrationFromHyperScanBase CalibrationFromHyperScanNew)
        {
            if (CalibrationFromHyperScanEquationTypes.IndexOfFirst(ntx => ntx.SameAsObject(CalibrationFromHyperScanNew)) >= 0) return true;
            if (CalibrationFromHyperScanAddingMode == ItemAddingModes.AlwaysIgnore) return true;

            TypeLoaderWinCtrl.NamedType nt_New = new TypeLoaderWinCtrl.NamedType(CalibrationFromHyperScanNew);
            if (CalibrationFromHyperScanIgnoreToAdd_Contains(nt_New)) return false;
            bool assigned = false;
            // Appending goes through the shared list setter, so every instance rebuilds. A type
            // accepted again is also taken off the ignore list.
            System.Action Assign = delegate
            {
                CalibrationFromHyperScanIgnoreToAdd_Remove(nt_New);
                CalibrationFromHyperScanEquationTypes = CalibrationFromHyperScanEquationTypes.Append(nt_New);
                assigned = true;
            };

            if (CalibrationFromHyperScanAddingMode == ItemAddingModes.AlwaysAdd)
            {
                Assign();
                return true;
            } // if

            // True when an entry with the same display name exists. It changes only the dialog's
            // wording and title; the button handlers act the same either way.
            bool replace = CalibrationFromHyperScanEquationTypes.IndexOfFirst(ntx => ntx.DisplayName.CompareToSafe(nt_New.DisplayName) == 0) >= 0;
            InputMultiButtonDialog dlg = new InputMultiButtonDialog(null, "Calibration '" + nt_New.DisplayName + "' is a new calibration type and does no exists in list of known calibrations." + (replace ? "\nAnother calibration type has the same name!" : string.Empty) + "\n\n" + (replace ? "Replace" : "Add new calibration") + "  '" + nt_New.DisplayName + "' " + (replace ? "entry in" : "to") + " list?", "Add", "Always add", "Ignore", "Always ignore");
            dlg.Width *= 2;
            dlg.Text = (replace ? "Replace" : "Add") + " Calibration type";
            dlg.InputMultiButtonWinCtrl.ButtonClick += delegate (object ss, EventArgs ee)
            {
                // Buttons are told apart by caption, so these case labels must match the captions
                // passed to the dialog above.
                string Tag = (ss as Button).Text;
                switch (Tag)
                {
                    case "Add":
                        Assign();
                        break;
                    case "Always ignore":
                        CalibrationFromHyperScanIgnoreToAdd_Add(nt_New);
                        CalibrationFromHyperScanAddingMode = ItemAddingModes.AlwaysIgnore;
                        break;
                    case "Always add":
                        Assign();
                        CalibrationFromHyperScanAddingMode = ItemAddingModes.AlwaysAdd;
                        break;
                    case "Ignore":
                        CalibrationFromHyperScanIgnoreToAdd_Add(nt_New);
                        break;
                } // switch
                // Every button closes the dialog. The result reflects whether any handler called
                // Assign before ShowDialog returned.
                dlg.Close();
            } // delegate
            ;
            dlg.CopyFrom(this);
            dlg.CenterToForm(ActiveForm);
            dlg.Icon = CalibrationFromHyperScanNew.GetType().DisplayIcon();
            dlg.ShowDialog();

            return assigned;
        } // CalibrationFromHyperScanEquationTypesAddNewDialog()

        private bool CalibrationFromHyperScanIgnoreToAdd_Contains(CalibrationFromHyperScanBase CalibrationFromHyperScanNew)
        {
            TypeLoaderWinCtrl.NamedType nt_New = new TypeLoaderWinCtrl.NamedType(CalibrationFromHyperScanNew);
            return CalibrationFromHyperScanIgnoreToAdd_Contains(nt_New);
        } // CalibrationFromHyperScanIgnoreToAdd_Contains()

        private bool CalibrationFromHyperScanIgnoreToAdd_Contains(TypeLoaderWinCtrl.NamedType nt_New)
        {
            // Entries built with instantiation arguments are keyed by their argument GUID. Other
            // entries are keyed by the type full name, so all plain entries of one type share one key.
            if (nt_New.InstantiationArgumentData != null) return CalibrationFromHyperScanIgnoreToAdd.Contains(nt_New.InstantiationArgumentData.InstantiationArgumentGuid);
            // Plain entries are keyed by Type.FullName, so ignoring one such entry also ignores
            // every other plain entry of that type.
            return CalibrationFromHyperScanIgnoreToAdd.Contains(nt_New.Type.FullName);
        } // CalibrationFromHyperScanIgnoreToAdd_Contains()

        private void CalibrationFromHyperScanIgnoreToAdd_Add(CalibrationFromHyperScanBase CalibrationFromHyperScanNew)
        {
            TypeLoaderWinCtrl.NamedType nt_New = new TypeLoaderWinCtrl.NamedType(CalibrationFromHyperScanNew);
            CalibrationFromHyperScanIgnoreToAdd_Add(nt_New);
        } // CalibrationFromHyperScanIgnoreToAdd_Add()

        private void CalibrationFromHyperScanIgnoreToAdd_Add(TypeLoaderWinCtrl.NamedType nt_New)
        {
            if (nt_New.InstantiationArgumentData != null) CalibrationFromHyperScanIgnoreToAdd.Add(nt_New.InstantiationArgumentData.InstantiationArgumentGuid);
            else CalibrationFromHyperScanIgnoreToAdd.Add(nt_New.Type.FullName);
            // Reports the addition to the ignore list through the progress status.
            ProgressStatusRequest("Calibration function type '" + nt_New.DisplayName + "' added to ignore list.");
        } // CalibrationFromHyperScanIgnoreToAdd_Add()

        private void CalibrationFromHyperScanIgnoreToAdd_Remove(CalibrationFromHyperScanBase CalibrationFromHyperScanNew)
        {
            TypeLoaderWinCtrl.NamedType nt_New = new TypeLoaderWinCtrl.NamedType(CalibrationFromHyperScanNew);
            CalibrationFromHyperScanIgnoreToAdd_Remove(nt_New);
        } // CalibrationFromHyperScanIgnoreToAdd_Remove()

        private void CalibrationFromHyperScanIgnoreToAdd_Remove(TypeLoaderWinCtrl.NamedType nt_New)
        {
            if (nt_New.InstantiationArgumentData != null) CalibrationFromHyperScanIgnoreToAdd.Remove(nt_New.InstantiationArgumentData.InstantiationArgumentGuid);
            else CalibrationFromHyperScanIgnoreToAdd.Remove(nt_New.Type.FullName);
        } // CalibrationFromHyperScanIgnoreToAdd_Remove()

        /// <summary>
        /// Set to true if control is to be readonly.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return ReadOnly_;
            } // get

            set
            {
                // Setting the same value does nothing. Only the combo box is disabled, while the
                // settings button stays enabled.
                if (ReadOnly_ == value) return;
                ReadOnly_ = value;
                UpdateEnable();
                ReadOnlyChanged?.Invoke(this, EventArgs.Empty);
            } // set
        } // ReadOnly

        /// <summary>
        /// Event that gets fired when ReadOnly property changes.
        /// </summary>
        public event EventHandler ReadOnlyChanged;

        /// <summary>
        /// The way the control behaves when an unknown calibratio function is used.
        /// </summary>
        public ItemAddingModes CalibrationFromHyperScanAddingMode
        {
            get
            {
                return CalibrationFromHyperScanAddingMode_;
            } // get

            set
            {
                // Setting the same value raises no event, so the dialog's "Always…" buttons fire
                // CalibrationFromHyperScanAddingModeChanged only when the mode actually changes.
                if (CalibrationFromHyperScanAddingMode_ == value) return;
                CalibrationFromHyperScanAddingMode_ = value;
                CalibrationFromHyperScanAddingModeChanged?.Invoke(this, EventArgs.Empty);
            } // set
        } // CalibrationFromHyperScanAddingMode

        /// <summary>
        /// Event that is fired when the CalibrationFromHyperScanAddingMode property value was changed by the user.
        /// </summary>
        public event EventHandler CalibrationFromHyperScanAddingModeChanged;

        /// <summary>
        /// Access to button bar.
        /// </summary>
        public ControlArrayWinCtrl ButtonBar
        {
            get
            {
                return ca_Buttons;
            } // get
        } // ButtonBar

        #endregion

        #region Update Controls and Indicators

        /// <summary>
        /// Update the controls and indicators after event.
        /// </summary>
        /// <param name="sender">Object that fired the event.</param>
        /// <param name="e">Event arguments.</param>
        private void UpdateControl(object sender, EventArgs e)
        {
            UpdateControl();
        } // UpdateControl()

        /// <summary>
        /// Update the control and indicators.
        /// </summary>
        private void UpdateControl()
        {
            // Setting sizes below can raise SizeChanged, which calls back here. The flag stops
            // that nested pass.
            if (UpdateControlActive) return;

            try
            {
                UpdateControlActive = true;

                IconSize ButonSizes = ComboBoxItemIconSize;
                Padding currImagePadding = cbi_EquSelector.ImagePadding;

                // Item height is the larger of the text height, measured on a sample with tall and
                // descending letters, and the icon size plus vertical padding. For example, text
                // 15 and icon 16 with padding 4 give 20.
                int px = Math.Max(Graphics.MeasureString("ABjp", cbi_EquSelector.Font).Height.ToInt(), ButonSizes.ToInt() + currImagePadding.Vertical);
                if (px != cbi_EquSelector.ItemHeight)
                {
                    cbi_EquSelector.ItemHeight = px;
                    // Item icons are rendered at the item height, so the list is rebuilt only when
                    // that height changes.
                    UpdateEquSelector();
                } // if

                // Buttons are square, sized to the larger of the label height and the control icon
                // size, then inflated by ButtonImagePadding.
                int afterSize = Math.Max(bcl_EquSelector.LabelHeight(bcl_EquSelector.Label.Text), IconSize.Controls.ToInt());
                Size insetButton = new Size(afterSize, afterSize).Inflate(ButtonImagePadding);

                // n buttons with dX gaps between them. For example, one button 24 wide with dX 3
                // gives (24+3)*1-3 = 24.
                ca_Buttons.Size = new Size((insetButton.Width + dX) * ca_Buttons.ClientControls.Length - dX, insetButton.Height);
                bcl_EquSelector.Size = new Size(ClientRectangle.Width, cbi_EquSelector.Height + insetButton.Height + bcl_EquSelector.LabelCounterWinCtrl_dY); // Layout is updated by client change event
                bcl_EquSelector.Location = new Point(ClientRectangle.Left, ClientRectangle.Top);

                // With SizeAutoAdapt the control's height follows the labelled combo's bottom
                // edge.
                if (SizeAutoAdapt) Height = bcl_EquSelector.Bottom;
            } // try
            catch (Exception e)
            {
                ExceptionRequest("CalibrationFromHyperScanEquationWinCtrl.UpdateControl: Exception updating controls size and locations.", e);
            } // catch
            finally
            {
                UpdateControlActive = false;
            } // finally
        } // UpdateControl()

        private void UpdateButtons(object sender, EventArgs e)
        {
            UpdateButtons();
        } // UpdateButtons()

        private void UpdateButtons()
        {
            // Icon is a quadratic calibration image with a settings overlay at 0.8 opacity.
            bt_Settings.Image = Resources.Icons.PreDef.CalibrationEquationQuadratic.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.Settings2.ToBitmap(ToolStripMenuItemIconSize), 0.8f);
            bt_Settings.ToolTip_Caption = "Calibration function type management" + "\n" + "Click to assign calibration function types.";
            bt_Settings.Invalidate();
        } // UpdateButtons()

        private void UpdateEquSelector()
        {
            if (UpdateEquSelectorActive) return;
            try
            {
                UpdateEquSelectorActive = true;
                // Icons are square and as tall as a combo row.
                IconSize iconSize = new Size(cbi_EquSelector.ItemHeight, cbi_EquSelector.ItemHeight).ToIconSize();
                Type eqType = CalibrationFromHyperScanTypeDefault;
                int SelectedIndex = -1;
                // Clear leaves the combo with no selection. The guarded setter below therefore
                // skips an index of -1 without raising an event.
                cbi_EquSelector.Items.Clear();
                for (int ioX = 0; ioX < CalibrationFromHyperScanEquationTypes.Length; ++ioX)
                {
                    cbi_EquSelector.Items.Add(new StringWithObject<Image>(CalibrationFromHyperScanEquationTypes[ioX].DisplayName, CalibrationFromHyperScanEquationTypes[ioX].Type.DisplayIcon().ToBitmap(iconSize)) { Tag = CalibrationFromHyperScanEquationTypes[ioX] });
                    // A later matching entry overwrites an earlier one, so the last match is
                    // selected.
                    if (CalibrationFromHyperScanEquationTypes[ioX].SameAsObject(CalibrationFromHyperScan)) SelectedIndex = cbi_EquSelector.Items.Count - 1;
                } // for

                // With no calibration assigned, the first entry is selected. This goes through the
                // guarded property, so no new calibration is created here.
                if (CalibrationFromHyperScan == null && CalibrationFromHyperScanEquationTypes.Length != 0) SelectedIndex = 0;
                cbi_EquSelector_SelectedIndex = SelectedIndex;
            } // try
            finally
            {
                UpdateEquSelectorActive = false;
            } // finally
        } // UpdateEquSelector()

        private void UpdateCalibrationFromHyperScanFromSelectedIndex()
        {
            int SelectedIndex = cbi_EquSelector_SelectedIndex;
            if (SelectedIndex >= 0)
            {
                // The list entry is found by the item's text rather than its Tag. With two entries
                // of the same name, the first listed one is used.
                string CalibrationFromHyperScanName = cbi_EquSelector.Items[SelectedIndex].ToString();
                TypeLoaderWinCtrl.NamedType nt = CalibrationFromHyperScanEquationTypes.First(ntx => ntx.DisplayName == CalibrationFromHyperScanName);
                // Every user pick creates a new calibration object of that type, replacing the
                // current one through the property setter.
                CalibrationFromHyperScan = nt.New() as CalibrationFromHyperScanBase;
            } // if
        } // UpdateCalibrationFromHyperScanFromSelectedIndex()

        private void UpdateToolTip()
        {
            int SelectedIndex = cbi_EquSelector_SelectedIndex;
            if (SelectedIndex >= 0)
            {
                string CalibrationFromHyperScanName = cbi_EquSelector.Items[SelectedIndex].ToString();
                TypeLoaderWinCtrl.NamedType nt = CalibrationFromHyperScanEquationTypes.First(ntx => ntx.DisplayName == CalibrationFromHyperScanName);
                string descString = nt.Type.Description();
                // The type's description is appended on its own line only when it is not blank.
                bcl_EquSelector.ToolTip_Caption = "Equation used to correlate calibration data.\n" + "All model equations are invertible over the fitting range, i.e. both functions 'Color channel vs Dose' and 'Dose vs Color channel' are available.\n" + "All model equations are differentiable, i.e. changes in dose are continous and smooth\n" + "The color channels Red, Green and Blue are fitted seperately.\n\n" + "Selected: " + CalibrationFromHyperScanName + ("\n" + descString).If(descString.Trim().Length > 0);
            }
            else bcl_EquSelector.ToolTip_Caption = "N/A";
        } // UpdateToolTip()

        private void UpdateEnable()
        {
            cbi_EquSelector.Enabled = Enabled && !ReadOnly;
        } // UpdateEnable()

        private void UpdateEnable(object ss, EventArgs ee)
        {
            UpdateEnable();
        } // UpdateEnable()

        private int cbi_EquSelector_SelectedIndex
        {
            get
            {
                return cbi_EquSelector.SelectedIndex;
            } // get

            set
            {
                // An unchanged index raises no SelectedIndexChanged. While the flag is set, the
                // handler treats the change as programmatic and does not rebuild the calibration.
                if (cbi_EquSelector.SelectedIndex == value || cbi_EquSelector_SelectedIndex_Active) return;
                try
                {
                    cbi_EquSelector_SelectedIndex_Active = true;
                    cbi_EquSelector.SelectedIndex = value;
                } // try
                finally
                {
                    cbi_EquSelector_SelectedIndex_Active = false;
                } // finally
            } // set
        } // cbi_EquSelector_SelectedIndex

        #endregion

        #region Event Handling

        private void bcl_EquSelector_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection items = (sender as ContextMenuStrip).Items;
            items.Clear();
            // The item list is always empty at this point, so the label's menu never opens.
            e.Cancel = items.Count == 0;
        } // bcl_EquSelector_ContextMenuStrip_Opening()

        private void bt_Settings_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection items = (sender as ContextMenuStrip).Items;
            items.Clear();

            // Export items need the selected treatment object of an ancestor implementing
            // ITreatmentCaseRef, and only a film calibration object contributes them.
            ITreatmentCaseRef tcRef = this.FindParentOfType<ITreatmentCaseRef>();
            TreatmentObject_FilmCalibration toFilmCalibration = tcRef != null ? tcRef.TreatmentCase.SelectedTreatmentObject as TreatmentObject_FilmCalibration : null;
            // A missing ancestor is reported, but the rest of the menu is still built.
            if (tcRef == null) ExceptionRequest("CalibrationFromHyperScanEquationWinCtrl.bt_Settings_ContextMenuStrip_Opening: Unable to find ITreatmentCaseRef parent, unable to provide export items.");

            if (toFilmCalibration != null)
            {
                items.AddRange(toFilmCalibration.ToolStripMenuItem_SaveFixedCalibration());
                items.SeparatorAdd();
            } // if

            items.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.CalibrationEquationQuadratic.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.Settings2.ToBitmap(ToolStripMenuItemIconSize), 0.7f), "Hyper scan calibration type management", (ss, ee) => TypeDialogEdit(this)));
            items.SeparatorAdd();

            if (toFilmCalibration != null)
            {
                items.AddRange(toFilmCalibration.ToolStripMenuItem_AddAsUniversalCalibration());
                items.AddRange(toFilmCalibration.ToolStripMenuItem_AddCalibrationAsColorMap());
            } // if

            int SelectedIndex = cbi_EquSelector_SelectedIndex;
            if (SelectedIndex >= 0)
            {
                string CalibrationFromHyperScanName = cbi_EquSelector.Items[SelectedIndex].ToString();
                TypeLoaderWinCtrl.NamedType nt_Edit = CalibrationFromHyperScanEquationTypes.First(ntx => ntx.DisplayName == CalibrationFromHyperScanName);
                items.Add(ToolStripMenuItemNew(nt_Edit.Type.DisplayIcon().ToBitmap(ToolStripMenuItemIconSize), "Edit calibration function name", delegate (object ss, EventArgs ee)
                {
                    InputDialog dlg = TreatmentObject_FilmCalibration.CalibrationFunctionNameDialog(nt_Edit);
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        UserInterfaceItem uiItem = (dlg.InputWinCtrl.ClientControl as UserInterfaceItemWinCtrl).UserInterfaceItem;
                        string nt_Edit_Name = uiItem.Name;
                        bool replaced = false;
                        TypeLoaderWinCtrl.NamedType[] types = CalibrationFromHyperScanEquationTypes;
                        // Checks the new name against all entries except the one being edited, so
                        // keeping an entry's own name is not a clash.
                        if (types.Remove(new TypeLoaderWinCtrl.NamedType[] { nt_Edit }).IndexOfFirst(ntx => nt_Edit_Name.CompareTo(ntx.DisplayName) == 0) >= 0)
                        {
                            DialogResult dr = MessageBox.Show("Calibration type with name '" + nt_Edit_Name + "' already exists in list.\nOverride  '" + nt_Edit_Name + "'?", "Override Calibration type", MessageBoxButtons.YesNo);
                            if (dr != DialogResult.Yes) return;
                            // This drops the other entries whose names match the new name, before
                            // the rename is applied below.
                            CalibrationFromHyperScanEquationTypes = types.Remove(types.Remove(new TypeLoaderWinCtrl.NamedType[] { nt_Edit }).Filter(ntx => nt_Edit_Name.CompareTo(ntx.DisplayName) == 0));
                            replaced = true;
                        } // if
                        // The combo box is rebuilt afterwards so it shows the new name.
                        nt_Edit.CopyFrom(uiItem);
                        UpdateEquSelector();
                        ProgressStatusRequest("Calibration function type '" + uiItem.Name + "' edited" + (replaced ? " and replaced" : string.Empty) + ".");
                    } // if
                }, false, true, "Edit name and description of the selected calibration function.\nSelected: " + nt_Edit.DisplayName + "\nDescription: " + nt_Edit.Description));
            } // if

            // Offered only when the current calibration's type is not listed. The click runs the
            // same adding dialog, which in AlwaysIgnore mode returns without adding.
            if (CalibrationFromHyperScan != null && CalibrationFromHyperScanEquationTypes.IndexOfFirst(ntx => ntx.SameAsObject(CalibrationFromHyperScan)) < 0)
            {
                items.Add(ToolStripMenuItemNew(CalibrationFromHyperScan.GetType().DisplayIcon().ToBitmap(ToolStripBarIconSize).Overlay(Resources.Icons.PreDef.OverlayPlus.ToBitmap(ToolStripBarIconSize)), "Add '" + CalibrationFromHyperScan.Name + "'", (ss, ee) => CalibrationFromHyperScanEquationTypesAddNewDialog(CalibrationFromHyperScan), false, true, "'" + CalibrationFromHyperScan.Name + "' is not yet added to the list of known calibration function,\nso that this type of function can be used for other calibrations\nClick to add calibration function."));
            } // if

            ToolStripMenuItem tsmi_AddingMode = ToolStripMenuItemNew(CalibrationFromHyperScanAddingMode.ToIconBitmap(ToolStripMenuItemIconSize), "Add unknown calibration functions types");
            tsmi_AddingMode.ToolTipText = "Mode how to add new functions if the list of known calibration functions does not include the currently used calibration function.\n\nSelected: " + CalibrationFromHyperScanAddingMode.DisplayName();
            items.Add(tsmi_AddingMode);
            (Enum.GetValues(typeof(ItemAddingModes)) as ItemAddingModes[]).Convert(iamx => ToolStripMenuItemNew(iamx.ToIconBitmap(ToolStripMenuItemIconSize), iamx.DisplayName().CapitalizeFirst(), (ss, ee) => CalibrationFromHyperScanAddingMode = iamx, CalibrationFromHyperScanAddingMode == iamx, true, iamx.Description())).AddTo(tsmi_AddingMode);
            items.SeparatorAdd();

            // Enabled only when the shared list differs from
            // CalibrationFromHyperScanEquationTypes_DefaultDefault. Resetting goes through the
            // setter, so all instances rebuild.
            items.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.Undo.ToBitmap(ToolStripMenuItemIconSize), "Reset calibration function list to default", (ss, ee) => CalibrationFromHyperScanEquationTypes_Default = CalibrationFromHyperScanEquationTypes_DefaultDefault, false, !CalibrationFromHyperScanEquationTypes_Default.SameAs(CalibrationFromHyperScanEquationTypes_DefaultDefault)));

            // "Universal" entries are those built with instantiation arguments that are not in
            // CalibrationFromHyperScanEquationTypes_DefaultDefault.
            TypeLoaderWinCtrl.NamedType[] CalibrationFromHyperScanEquationTypes_Universal = CalibrationFromHyperScanEquationTypes_Default.Filter(ntx => ntx.InstantiationArgumentData != null && CalibrationFromHyperScanEquationTypes_DefaultDefault.IndexOf(ntx) < 0);
            if (CalibrationFromHyperScanEquationTypes_Universal.Length != 0)
            {
                items.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.CalibrationEquationScaledCompositeGeneral.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(0f).Overlay(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize)), "Remove universal calibration functions from list (" + (CalibrationFromHyperScanEquationTypes_Universal.Length != 0 ? CalibrationFromHyperScanEquationTypes_Universal.Length.ToString() : "none") + ")", (ss, ee) => CalibrationFromHyperScanEquationTypes_Default = CalibrationFromHyperScanEquationTypes_Default.Remove(CalibrationFromHyperScanEquationTypes_Universal)));
            } // if

            e.Cancel = items.Count == 0;
        } // bt_Settings_ContextMenuStrip_Opening()

        private void cbi_EquSelector_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection items = (sender as ContextMenuStrip).Items;
            items.Clear();
            // The outside handler both fills the cleared menu and sets e.Cancel. Without a handler
            // the menu opens empty.
            ContextMenuStrip_Opening?.Invoke(sender, e);
        } // cbi_EquSelector_ContextMenuStrip_Opening()

        private void cbi_EquSelector_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only a change made outside the guarded property and the calibration setter creates a
            // new calibration. The tooltip follows every change.
            if (!cbi_EquSelector_SelectedIndex_Active && !CalibrationFromHyperScanActive) UpdateCalibrationFromHyperScanFromSelectedIndex();
            UpdateToolTip();
        } // cbi_EquSelector_SelectedIndexChanged()

        private void bt_Settings_Click(object sender, EventArgs e)
        {
            // A left click opens the same menu as a right click, offset from the mouse position.
            bt_Settings.ContextMenuStrip.Show(Control.MousePosition.Add(ContextMenuStripOffset));
        } // bt_Settings_Click()

        private void this_CalibrationFromHyperScanEquationTypesChanged(object sender, EventArgs e)
        {
            UpdateEquSelector();
        } // this_CalibrationFromHyperScanEquationTypesChanged()

        #endregion

        #region Static Control / Context Menu Handling

        /// <summary>
        /// Dialog to manage the hyper scan calibration function types.
        /// </summary>
        public static TypeLoaderDialog TypeDialog
        {
            get
            {
                // Created once and shared. The title, type filter and file dialogs are reapplied
                // on every get.
                if (TypeDialog_ == null)
                {
                    TypeDialog_ = new TypeLoaderDialog();
                    TypeDialog_.Icon = Resources.Icons.PreDef.FilmCalibrationDose;
                }
                TypeDialog_.Text = "Hyper Scan Calibration Function Management";
                TypeDialog_.TypeLoaderWinCtrl.TypeAcceptor = t =>
                {
                    // Accepts only types assignable to CalibrationFromHyperScanBase that are not
                    // interfaces, not the base itself and not marked with
                    // CalibrationFunctionExcludeAttribute.
                    if (!typeof(CalibrationFromHyperScanBase).IsAssignableFrom(t)) return false;
                    if (t.IsInterface) return false;
                    if (t == typeof(CalibrationFromHyperScanBase) || t.AttributeAssigned<CalibrationFunctionExcludeAttribute>()) return false;
                    return true;
                };
                TypeDialog_.TypeLoaderWinCtrl.OpenCollFileDialog = FileDialogsFilmQa.CalibrationFunctionTypeCollFileSelectionDialog;
                TypeDialog_.TypeLoaderWinCtrl.SaveCollFileDialog = FileDialogsFilmQa.CalibrationFunctionTypeCollFileSaveDialog;
                return TypeDialog_;
            } // get
        } // TypeDialog

        /// <summary>
        /// Shows the dialog to edit the hyper scan calibration function types.
        /// </summary>
        /// <param name="Parent">Performs update at parent.</param>
        public static void TypeDialogEdit(Control Parent)
        {
            TypeLoaderDialog dlg = TypeDialog;
            TypeLoaderWinCtrl tlwcDlg = dlg.TypeLoaderWinCtrl;
            // The dialog starts from the current shared list each time.
            tlwcDlg.Types = CalibrationFromHyperScanEquationTypes_Default;
            dlg.CopyFrom(Parent);
            FormCollection formCollection = Application.OpenForms;
            // The dialog is centered on the first open form.
            if (formCollection.Count > 0) dlg.CenterToForm(formCollection[0]);
            if (!(Parent is BaseControl)) dlg.CopyFrom(formCollection[0]);
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                Parent?.Refresh();
                // Goes through the shared list setter, so the list is filtered, defaults may be
                // re-added, and every instance rebuilds its combo box.
                CalibrationFromHyperScanEquationTypes_Default = dlg.TypeLoaderWinCtrl.Types;
                // The count is written in words with a capital first letter, and "s" is added when
                // it is plural.
                if (Parent is IProgressReporter) (Parent as IProgressReporter).ProgressStatusRequest(CalibrationFromHyperScanEquationTypes_Default.LengthSafe().ToLongString().CapitalizeFirst() + " hyper scan calibration type" + CalibrationFromHyperScanEquationTypes_Default.LengthSafe().IsPlural("s") + " assigned.");
            } // if
        } // TypeDialogEdit()

        #endregion

    } // class CalibrationFromHyperScanEquationWinCtrl

} // namespace FilmQaWinCtrl
