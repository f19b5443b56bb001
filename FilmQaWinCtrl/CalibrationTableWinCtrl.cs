/*
 * A WinForms control that wraps an editable, unit-aware number grid holding a four-column
 * calibration table: a target column in the unit given by UnitIdTarget, plus red, green and blue
 * color-channel columns, with a per-row "Active" flag. Data enters through CalibrationPointsAssign
 * or the private CalibrationPoints setter, which stores the arrays and pushes them into the grid
 * via UpdateData. User edits set DataChanged, and the CalibrationPoints getter then pulls the grid
 * values back and pads the columns to equal length. The grid's context menu is rebuilt on each
 * opening with copy/paste, tablet image, target-column history, rescaling and a lock for the
 * special target row, and every paste path ends by assigning CalibrationPoints. The recent
 * target-column history and the special-target lock flag are persisted together with the grid
 * through the prefix-keyed serialization methods.
 */
using Basics;
using BasicsWinCtrl;
using Numerics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Creates an input window for calibration data
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    public class CalibrationTableWinCtrl : BaseControl, IRecurSerializable, IChangeable
    {
        /// <summary>
        /// The only child control; every table value, flag and read-only state of this control is
        /// delegated to it.
        /// </summary>
        private UnitNumberGridWinCtrl ung_Table;

        //
        // Constructor
        //

        public CalibrationTableWinCtrl()
        {
            // Construction fails unless the license key returned for this type equals the type's
            // GUID string; the message names the concrete runtime type.
            if (LicenseManager.Validate(typeof(CalibrationTableWinCtrl), this).LicenseKey.CompareTo(typeof(CalibrationTableWinCtrl).GUID.ToString()) != 0)
            { throw new System.Exception("License for '" + GetType().FullName + "' was not granted."); }

            ung_Table = new UnitNumberGridWinCtrl();
            ung_Table.Label.Text = "calibration table";
            ung_Table.ReadOnly = false;
            ung_Table.AllowUserToChangeNumberOfRows = true;
            // Shows the flag column according to the user-selectable setting, which defaults to
            // true.
            ung_Table.ColumnWithFlag = CalibrationPointEnableUserSelectable;
            ung_Table.ColumnWithFlagHeader = "Active";
            Controls_Add(ung_Table);

            // Unit ids watched by the base control: the current target unit and the color channel
            // unit; the UnitIdTarget setter rebuilds this array when the target unit changes.
            UnitsWatched = new IUnitId[] { UnitIdTarget_, UnitId.ColorChannel };
            TargetColumnHistory = new HistoryBuffer<TargetColumnHistoryData>();
            // The history is capped by the constant TargetColumnHistory_LengthMax, which is 16.
            TargetColumnHistory.LengthMax = TargetColumnHistory_LengthMax;

            // Load and SizeChanged both resize the grid to fill the client area.
            Load += UpdateControl;
            SizeChanged += UpdateControl;
            // Any grid edit marks the cached points stale, so the next CalibrationPoints read
            // pulls the values back from the grid.
            ung_Table.DataChanged += (ss, ee) => DataChanged = true;
            ung_Table.FlagChanged += ung_Table_FlagChanged;
            ung_Table.FlagChanging += ung_Table_FlagChanging;
            ung_Table.ContextMenuStrip_Opening += ung_Table_ContextMenuStrip_Opening;
        }

        //
        // Serialization
        //

        const int ClassVersion = 0;

        /// <summary>
        /// Writes the keys prefix_0 (class version), prefix_10 (history entries) and prefix_11
        /// (special-target lock flag), and hands prefix_1 to the grid as its own prefix; for
        /// example, prefix "Cal" yields "Cal_0", "Cal_1" for the grid, "Cal_10" and "Cal_11".
        /// </summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + (0).ToString(), ClassVersion);
            ung_Table.GetObjectData(prefix + (1).ToString(), info, context);
            info.AddValue(prefix + (10).ToString(), TargetColumnHistory.Objects);
            info.AddValue(prefix + (11).ToString(), CalibrationPointAtSpecialTargetEnableUserSelectable);
        }
        /// <summary>
        /// Reads back the keys written by GetObjectData using the same layout, so both methods must
        /// be changed together. The grid restores its own contents here; the CalibrationPoints
        /// setter is not involved.
        /// </summary>
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            int ClassVersionByFile = info.GetInt32(prefix + (0).ToString());
            ung_Table.SetObjectData(prefix + (1).ToString(), info, context);
            TargetColumnHistory.Objects = info.GetValue<TargetColumnHistoryData[]>(prefix + (10).ToString());
            CalibrationPointAtSpecialTargetEnableUserSelectable = info.GetBoolean(prefix + (11).ToString());
        }

        //
        // Properties
        //

        public UnitNumberGridWinCtrl UnitNumberGridWinCtrl { get { return ung_Table; } }

        /// <summary>
        /// ReadOnly and its change event are pass-throughs to the grid.
        /// </summary>
        public bool ReadOnly
        {
            get { return ung_Table.ReadOnly; }
            set { ung_Table.ReadOnly = value; }
        }
        public event EventHandler ReadOnlyChanged
        {
            add { ung_Table.ReadOnlyChanged += value; }
            remove { ung_Table.ReadOnlyChanged -= value; }
        }
        /// <summary>
        /// Points are assigned first, so the grid refresh they trigger comes before the flag
        /// assignment. A null flag array sets every row active, provided the grid has rows.
        /// </summary>
        public virtual void CalibrationPointsAssign(ArrayOfAnyType<CalibrationPointIndices, double[]> calibrationPoints, bool[] calibrationPointEnable = null)
        {
            CalibrationPoints = calibrationPoints;
            CalibrationPointEnable = calibrationPointEnable;
        }

        /// <summary>
        /// True only when every enum member maps to a non-null array with no NaN and no negative
        /// entry; for example, a red column {0.5, NaN} makes the whole table incomplete.
        /// </summary>
        public static bool CalibrationPointsFullyAssigned(ArrayOfAnyType<CalibrationPointIndices, double[]> Points)
        {
            // Enum.GetValues returns an array of the enum type, so the cast yields all
            // CalibrationPointIndices values.
            CalibrationPointIndices[] CalibrationPointIndicesArr = System.Enum.GetValues(typeof(CalibrationPointIndices)) as CalibrationPointIndices[];
            for (int iCpix =0; iCpix < CalibrationPointIndicesArr.Length; iCpix++)
            { if (!CalibrationPointsFullyAssigned(Points[CalibrationPointIndicesArr[iCpix]])) return false; }
            return true;
        }

        /// <summary>
        /// Null counts as unassigned; an empty array counts as fully assigned because the loop
        /// never runs.
        /// </summary>
        public static bool CalibrationPointsFullyAssigned(double[] Points)
        {
            if (Points == null) return false;
            for (int iPoint = 0; iPoint < Points.Length; iPoint++)
            { if (double.IsNaN(Points[iPoint]) || Points[iPoint] < 0) return false; }
            return true;
        }

        private static IconSize ComboBoxIconSize { get { return BaseControl.ComboBoxItemIconSize; } }

        /// <summary>
        /// Backing store for the last known table; it can lag behind the grid while DataChanged is
        /// true.
        /// </summary>
        private ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints_ = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
        /// <summary>
        /// Patches grid columns 1 to 3 in place only when the grid already has at least four
        /// columns; in either case UpdateData passes the value to DataSource_Set on its next run.
        /// </summary>
        public bool CalibrationPointColorsReadOnly { 
            get { return CalibrationPointColorsReadOnly_; }
            set { if (CalibrationPointColorsReadOnly_ == value) return; CalibrationPointColorsReadOnly_ = value;
                bool[] b = ung_Table.Columns_ReadOnly;
                if (b.Length >= 4) { b[1] = CalibrationPointColorsReadOnly; b[2] = CalibrationPointColorsReadOnly; b[3] = CalibrationPointColorsReadOnly; ung_Table.Columns_ReadOnly = b; }
                CalibrationPointColorsReadOnlyChanged?.Invoke(this, EventArgs.Empty);
            } }
        private bool CalibrationPointColorsReadOnly_ = true;
        public virtual event EventHandler CalibrationPointColorsReadOnlyChanged;
        /// <summary>
        /// Lazy getter: when DataChanged is set, it applies pending grid input, copies the four
        /// grid columns and pads shorter ones with NaN up to the longest. For example, lengths 5,
        /// 5, 4, 5 give LC = 5, and the green column gains one trailing NaN. DataChanged is not
        /// cleared here, so every read re-pulls from the grid until the setter runs.
        /// </summary>
        public virtual ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints { 
            get 
            {
                if (DataChanged)
                {
                    ung_Table.DataSource_Apply(UnitNumberGridWinCtrl.DataSource_ApplyMode.AssignNumber);
                    double[][] D = ung_Table.DataSource_Values.Clone() as double[][];
                    if (D.Length == 4)
                    {
                        // LC is the longest column length; the appended 0 keeps Max defined even
                        // for an empty sequence.
                        int LC = (from t in D select t.Length).Concat(new int[] { 0 }).Max();
                        for (int iDv = 0; iDv < D.Length; iDv++)
                        {
                            if (D[iDv].Length < LC) D[iDv] = D[iDv].Append(new double[LC - D[iDv].Length].AssignConst(double.NaN));
                        }
                        CalibrationPoints_[CalibrationPointIndices.Target] = D[0];
                        CalibrationPoints_[CalibrationPointIndices.Red] = D[1];
                        CalibrationPoints_[CalibrationPointIndices.Green] = D[2];
                        CalibrationPoints_[CalibrationPointIndices.Blue] = D[3];
                    }
                    else
                    {
                        // Any column count other than four leaves the cached points unchanged and
                        // reports the mismatch.
                        ExceptionRequest("CalibrationTableWinCtrl.CalibrationPoints: Table data changed, but DataSource_Values.Length = " + D.Length.ToString() + ", expected length is " + 4.ToString() + ".");
                    }
                }
                return CalibrationPoints_;
            }
            // Null becomes an empty table. DataChanged is cleared before UpdateData runs, because
            // UpdateData reads CalibrationPoints; with the flag still set, that read would pull
            // the old grid contents back over the new value.
            private set 
            { 
                if (value == null) value = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
                value.Null = new double[0];
                CalibrationPoints_ = value;
                DataChanged = false;
                InvokeSmart(UpdateData);
                CalibrationPointsChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Indices of active rows; for example, flags {true, false, true} give {0, 2}.
        /// </summary>
        public int[] CalibrationPointEnableIndex { get { return CalibrationPointEnable.FilterToIndices(bx => bx); } }
        public bool[] CalibrationPointEnable
        {
            get { return ung_Table.ColumnWithFlag_get(); }
            set
            {
                // Fits the given array to the grid's current row count. It does nothing when the
                // grid has no rows, treats null as all active, cuts longer arrays and pads shorter
                // ones with true. For example, with 5 rows, {false, true} becomes {false, true,
                // true, true, true}.
                int LC = ung_Table.ColumnWithFlag_get().Length;
                if (LC == 0) return;
                if (value == null) value = new bool[LC].AssignConst(true);
                if (value.Length > LC) value = value.Section(0, LC);
                if (value.Length < LC) value = value.Append(new bool[LC - value.Length].AssignConst(true));
                ung_Table.ColumnWithFlag_set(value);
            }
        }
        /// <summary>
        /// Shows or hides the grid's flag column; UpdateData reapplies this value after each
        /// refresh.
        /// </summary>
        public bool CalibrationPointEnableUserSelectable
        {
            get { return CalibrationPointEnableUserSelectable_; }
            set { if (CalibrationPointEnableUserSelectable == value) return; CalibrationPointEnableUserSelectable_ = value;
                  ung_Table.ColumnWithFlag = CalibrationPointEnableUserSelectable;
                CalibrationPointEnableUserSelectableChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        private bool CalibrationPointEnableUserSelectable_ = true;
        public virtual event EventHandler CalibrationPointEnableUserSelectableChanged;
        /// <summary>
        /// While true, FlagChanging vetoes flag changes on a row whose target equals
        /// CalibrationPoint_SpecialTarget. The value is serialized and toggled from the context
        /// menu.
        /// </summary>
        public bool CalibrationPointAtSpecialTargetEnableUserSelectable
        {
            get { return CalibrationPointAtSpecialTargetEnableUserSelectable_; }
            set
            {
                if (CalibrationPointAtSpecialTargetEnableUserSelectable == value) return; CalibrationPointAtSpecialTargetEnableUserSelectable_ = value;
                CalibrationPointAtSpecialTargetEnableUserSelectableChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        private bool CalibrationPointAtSpecialTargetEnableUserSelectable_ = true;
        /// <summary>
        /// The protected target value, defaulting to zero; the menu texts format it with
        /// UnitStringFromSI in the target unit.
        /// </summary>
        public double CalibrationPoint_SpecialTarget = 0;
        public virtual event EventHandler CalibrationPointAtSpecialTargetEnableUserSelectableChanged;
        public virtual event EventHandler CalibrationPointsChanged;
        /// <summary>
        /// Fires on every grid value edit, whereas CalibrationPointsChanged fires only when the
        /// whole table is assigned.
        /// </summary>
        public event EventHandler CalibrationPointValueChanged
        {
            add { ung_Table.DataChanged += value; }
            remove { ung_Table.DataChanged -= value; }
        }
        /// <summary>
        /// Row-level access to the Active flag; the index is a grid row index.
        /// </summary>
        public void CalibrationPointEnable_Set(int RowIndex, bool Flag) { ung_Table.ColumnWithFlag_set(RowIndex, Flag); }
        public bool CalibrationPointEnable_Get(int RowIndex) { return ung_Table.ColumnWithFlag_get(RowIndex); }
        public virtual event EventHandlerWithIndex CalibrationPointEnableFlagChanged;

        /// <summary>
        /// Null falls back to the calibration default unit. An actual change refreshes the watched
        /// units and rebuilds the grid, so the target column header and unit follow the new unit.
        /// </summary>
        public IUnitId UnitIdTarget
        {
            get { return UnitIdTarget_; }
            set
            {
                if (value == null) value = CalibrationFunction.UnitIdDefault;
                if (UnitIdTarget_ == value) return;
                UnitIdTarget_ = value;
                UnitsWatched = new IUnitId[] { UnitIdTarget, UnitId.ColorChannel };
                InvokeSmart(UpdateData);
                UnitIdTargetChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        private IUnitId UnitIdTarget_ = CalibrationFunction.UnitIdDefault;
        public event EventHandler UnitIdTargetChanged;

        /// <summary>
        /// Created once and reused. The From/To values are seeded only on first creation, so later
        /// openings keep the user's last entries. Every access resyncs the dialog's unit with
        /// UnitIdTarget and copies settings from this control through CopyFrom.
        /// </summary>
        private DoseColumnRescaleDialog DoseRescaleDialog
        {
            get
            {
                if (DoseRescaleDialog_ == null)
                {
                    DoseRescaleDialog_ = new DoseColumnRescaleDialog(UnitIdTarget);
                    DoseRescaleDialog_.RangeScalarRescaleWinCtrl.From1 = 0;
                    DoseRescaleDialog_.RangeScalarRescaleWinCtrl.To1 = 0;
                    DoseRescaleDialog_.RangeScalarRescaleWinCtrl.From2 = 1;
                    DoseRescaleDialog_.RangeScalarRescaleWinCtrl.To2 = 1;
                }
                DoseRescaleDialog_.UnitId = UnitIdTarget;
                DoseRescaleDialog_.CopyFrom(this);
                return DoseRescaleDialog_;
            }
        }
        private DoseColumnRescaleDialog DoseRescaleDialog_;

        /// <summary>
        /// Selects every cell of the given row and deselects all other cells; an index outside the
        /// row range clears the selection.
        /// </summary>
        public void CalibrationPointSelectRow(int iRowSelect)
        {
            DataGridView dgv = ung_Table.DataGridView;
            bool b;
            for (int iRow = 0; iRow < dgv.Rows.Count; iRow++)
            {
                b = iRow == iRowSelect;
                for (int iCell = 0; iCell < dgv.Rows[iRow].Cells.Count; iCell++) dgv.Rows[iRow].Cells[iCell].Selected = b;
            }
        }

        //
        // Event handling
        //

        private void UpdateControl(object sender, EventArgs e) { UpdateControl(); }
        /// <summary>
        /// Keeps the grid filling the client area.
        /// </summary>
        private void UpdateControl()
        {
            ung_Table.Size = ClientSize;
        }
        private void UpdateData(object sender, EventArgs e) { UpdateData(); }
        /// <summary>
        /// Rebuilds the grid from the cached points. The target column is headed with its display
        /// name for UnitIdTarget, uses the target unit and is never read-only. The three color
        /// columns share the color channel unit and the CalibrationPointColorsReadOnly flag. Errors
        /// are reported through ExceptionRequest rather than thrown.
        /// </summary>
        private void UpdateData()
        {
            if (UpdateDataActive) return;
            try
            {
                double[][] D = new double[4][];
                // Reads through the property getter, so pending grid edits are pulled in first if
                // DataChanged is set.
                D[0] = this.CalibrationPoints[CalibrationPointIndices.Target];
                D[1] = this.CalibrationPoints[CalibrationPointIndices.Red];
                D[2] = this.CalibrationPoints[CalibrationPointIndices.Green];
                D[3] = this.CalibrationPoints[CalibrationPointIndices.Blue];
                IUnit UnitIdColorChannel = UnitSystem[UnitId.ColorChannel];
                ung_Table.DataSource_Set(
                    new string[] { CalibrationPointIndices.Target.DisplayName(UnitIdTarget), CalibrationPointIndices.Red.DisplayName(), CalibrationPointIndices.Green.DisplayName(), CalibrationPointIndices.Blue.DisplayName() },
                    new IUnit[] { UnitSystem[UnitIdTarget], UnitIdColorChannel, UnitIdColorChannel, UnitIdColorChannel },
                    new bool[] { false, CalibrationPointColorsReadOnly, CalibrationPointColorsReadOnly, CalibrationPointColorsReadOnly },
                    D);
                // Reapplied after each rebuild so the flag column matches the current setting.
                ung_Table.ColumnWithFlag = CalibrationPointEnableUserSelectable;
            }
            catch (Exception e)
            {
                ExceptionRequest("CalibrationTableWinCtrl.UpdateDataActive: Exception assigning table data.", e);
            }
            finally
            {
                UpdateDataActive = false;
            }
        }
        private bool UpdateDataActive = false;

        /// <summary>
        /// Raises DataChangedChanged only on an actual transition; grid edits set it to true and
        /// the CalibrationPoints setter sets it to false.
        /// </summary>
        public bool DataChanged { get { return DataChanged_; } set { if (DataChanged_ == value) return; DataChanged_ = value; DataChangedChanged?.Invoke(this, EventArgs.Empty); } }
        private bool DataChanged_ = false;
        public event EventHandler DataChangedChanged;

        /// <summary>
        /// Raised before universal data replace the table; handlers may swap NewData, or set
        /// Replace to false to cancel the assignment.
        /// </summary>
        public event EventHandlerWithObjReplacement<ArrayOfAnyType<CalibrationPointIndices, double[]>> CalibrationDataPasting;
        public event EventHandler CalibrationDataPasted;
        /// <summary>
        /// One args object is reused for every universal paste, so its fields keep the data of the
        /// last paste.
        /// </summary>
        private EventArgsWithObjReplacement<ArrayOfAnyType<CalibrationPointIndices, double[]>> CalibrationDataPastingArgs = new EventArgsWithObjReplacement<ArrayOfAnyType<CalibrationPointIndices, double[]>>();
        /// <summary>
        /// Static, so the replace-or-append choice is shared by all instances of this control.
        /// </summary>
        static private bool CalibrationDataPastingReplace = true;

        /// <summary>
        /// Appends the items at the end of the collection.
        /// </summary>
        public virtual int AddMenuItem_CopyPaste(ToolStripItemCollection tsic)
        {
            return AddMenuItem_CopyPaste(tsic, -1);
        }
        /// <summary>
        /// Inserts the copy/paste items starting at pos (a negative pos appends) and returns how
        /// many items were added, separators included. The column under the mouse, found by hit
        /// test, decides whether the column-specific items appear. The clipboard text is read once
        /// while the menu is built, and the paste actions use that snapshot.
        /// </summary>
        public virtual int AddMenuItem_CopyPaste(ToolStripItemCollection tsic, int pos)
        {
            int iAdd = tsic.Count;
            if (pos < 0) pos = iAdd;
            CalibrationPointIndices SelectedIndex = (CalibrationPointIndices)(-1);
            // The mouse position at menu-building time, converted to grid coordinates, selects the
            // column.
            Point P = ung_Table.PointToClient(Control.MousePosition);
            DataGridView.HitTestInfo HTI = ung_Table.DataGridView.HitTest(P.X, P.Y);
            if (HTI.ColumnIndex >= 0)
            {
                string HeaderText = ung_Table.DataGridView.Columns[HTI.ColumnIndex].HeaderText;
                // The column is found by header prefix against DisplayName() without a unit
                // argument. If no enum name matches, for example for the flag column header, the
                // index stays -1.
                SelectedIndex = (System.Enum.GetValues(typeof(CalibrationPointIndices)) as CalibrationPointIndices[]).Where(cpix => HeaderText.StartsWith(cpix.DisplayName())).DefaultIfEmpty((CalibrationPointIndices)(-1)).First();
            }
            // Column-specific copy and paste items appear only when the hit column matched a
            // calibration column.
            if (System.Enum.IsDefined(typeof(CalibrationPointIndices), SelectedIndex))
            {
                // Copies the single column to the clipboard as CSV text, formatted in that
                // column's unit.
                tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(
                    "Copy '" + SelectedIndex.DisplayName(UnitIdTarget) + "' column"
                    , (ss, ee)=> Clipboard.SetDataObject(UnitNumberGridWinCtrl.CsvFromDoubleArray(null, false, new IUnit[] { UnitSystem[SelectedIndex.ToUnitId(UnitIdTarget)] }, ung_Table.NumberWithUnit, new double[][] { CalibrationPoints[SelectedIndex] }), true)));
            }
            tsic.SeparatorAdd(pos++);
            string[] CsvRows = new string[0];
            // Rows are split on '\n'; the paste items below are disabled when the clipboard held
            // no text.
            if (Clipboard.ContainsText(TextDataFormat.Text)) CsvRows = Clipboard.GetText(TextDataFormat.Text).Split('\n');
            tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Paste.ToBitmap(ToolStripMenuItemIconSize),
                "Paste table",
                (ss, ee) =>
                {
                    try
                    {
                        TryParser<double> ColorChannelParser = UnitSystem[UnitId.ColorChannel].TryParser();
                        // Columns are tab separated and parsed in the order target, red, green,
                        // blue, each with its own unit; cells that cannot be parsed become NaN.
                        double[][] ColumnArray = (CsvRows).CsvToColumnArray(new TryParser<double>[] { UnitSystem[UnitIdTarget].TryParser(), ColorChannelParser, ColorChannelParser, ColorChannelParser }, "\t", true, double.NaN);
                        if (ColumnArray != null && 0 < ColumnArray.Length)
                        {
                            ArrayOfAnyType<CalibrationPointIndices, double[]> Points = CalibrationPoints;
                            // Trailing NaN values are trimmed per column, missing columns keep
                            // their current values, and the result is padded with NaN to equal
                            // length before assignment. For example, pasting two columns of 6 rows
                            // onto a 4-row table replaces target and red with 6 values each and
                            // pads green and blue to 6 with NaN.
                            Points[CalibrationPointIndices.Target] = ColumnArray[0].TrimEnd(double.NaN);
                            if (2 <= ColumnArray.Length) Points[CalibrationPointIndices.Red] = ColumnArray[1].TrimEnd(double.NaN);
                            if (3 <= ColumnArray.Length) Points[CalibrationPointIndices.Green] = ColumnArray[2].TrimEnd(double.NaN);
                            if (4 <= ColumnArray.Length) Points[CalibrationPointIndices.Blue] = ColumnArray[3].TrimEnd(double.NaN);
                            CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>(Points.ToIndexArray(), Points.ToObjectArray().ToEquiLength(double.NaN));
                        }
                        else
                        {
                            ExceptionRequest("Clipboard data not convertible into table data - check units.");
                        }
                    }
                    catch (Exception e)
                    {
                        ExceptionRequest("CalibrationTableWinCtrl.AddMenuItem_CopyPaste: Exception pasting table data.", e);
                    }
                },
                false, CsvRows.Length > 0));

            if (System.Enum.IsDefined(typeof(CalibrationPointIndices), SelectedIndex))
            {
                // A negative hit-test row, such as the header, pastes from the first row; the
                // label shows the start index one-based.
                int RowIndexPaste = Math.Max(0, HTI.RowIndex);
                tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(
                "Paste to '" + SelectedIndex.DisplayName() + "' column, starting at index " + (RowIndexPaste + 1).ToString(),
                (ss, ee) =>
                {
                    try
                    {
                        double[][] ColumnArray = CsvRows.CsvToColumnArray(UnitSystem[SelectedIndex.ToUnitId(UnitIdTarget)].TryParser(), "\t", true, double.NaN);
                        if (ColumnArray != null && ColumnArray.Length != 0)
                        {
                            ArrayOfAnyType<CalibrationPointIndices, double[]> Points = CalibrationPoints;
                            // Leading and trailing NaN values are removed. The column grows with
                            // zeros if the paste runs past its end, and the other columns are then
                            // padded with NaN. For example, pasting 3 values at index 3 into a
                            // 5-value column gives length max(5, 3+3) = 6, with rows 3 to 5
                            // overwritten.
                            double[] A_new = ColumnArray[0].TrimEnd(double.NaN).TrimStart(double.NaN);
                            int LM = Math.Max(Points[SelectedIndex].Length, RowIndexPaste + A_new.Length);
                            double[] A = Points[SelectedIndex].Append(new double[LM - Points[SelectedIndex].Length]);
                            for (int i = 0; i < A_new.Length; i++) A[i + RowIndexPaste] = A_new[i];
                            Points[SelectedIndex] = A;
                            CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>(Points.ToIndexArray(), Points.ToObjectArray().ToEquiLength(double.NaN));
                        }
                        else
                        {
                            ExceptionRequest("Clipboard data not convertible into '" + SelectedIndex.DisplayName() + "' column data - check units.");
                        }
                    }
                    catch (Exception e)
                    {
                        ExceptionRequest("CalibrationTableWinCtrl.AddMenuItem_CopyPaste: Exception pasting '" + SelectedIndex.DisplayName() + "' column data.", e);
                    }
                },
                false, CsvRows.Length > 0));
            }

            ToolStripMenuItem TSMI = BaseControl.ToolStripMenuItemNew(
                Resources.Icons.PreDef.CalibrationEquationWithPoints.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.OverlayPaste.ToBitmap(ToolStripMenuItemIconSize)),
                "Paste universal data");
            tsic.Insert(pos++, TSMI);

            // Used in append mode: puts each current column in front of the matching column of the
            // universal data.
            Action<CalibrationPointIndices> AddNewData = (cpix) => CalibrationDataPastingArgs.NewData[cpix] = CalibrationDataPastingArgs.OldData[cpix].Append(CalibrationDataPastingArgs.NewData[cpix]);
            List<UserInterfaceItem<ArrayOfAnyType<CalibrationPointIndices, double[]>>> UIIdata = new List<UserInterfaceItem<ArrayOfAnyType<CalibrationPointIndices, double[]>>>();
            // Added to the tooltip of every built-in data set.
            string WarningString = "\nData can be used to derive universal calibration function.\nData Cannot be used to generate a calibration directly!";
            UIIdata.Add(new UserInterfaceItem<ArrayOfAnyType<CalibrationPointIndices, double[]>>()
            {
                Name = "EBT3 on Epson 10000XL",
                Data = CalibrationEquation_RationalLinear.CalibrationPointsEBT3Epson10000XL,
                ToolTipText = "Multiple sets of EBT3 film calibration data scanned on Epson 10000XL" + WarningString,
                Icon = Resources.Icons.PreDef.CalibrationEquationEBT,
            });
            UIIdata.Add(new UserInterfaceItem<ArrayOfAnyType<CalibrationPointIndices, double[]>>()
            {
                Name = "XR QA on Epson 10000XL",
                Data = CalibrationEquation_RationalLinear.CalibrationPointsXRQAEpson10000XL,
                ToolTipText = "Multiple sets of XR QA film calibration data scanned on Epson 10000XL" + WarningString,
                Icon = Resources.Icons.PreDef.CalibrationEquationXRQA,
            });
            UIIdata.Add(new UserInterfaceItem<ArrayOfAnyType<CalibrationPointIndices, double[]>>()
            {
                Name = "XR RV on Epson 10000XL",
                Data = CalibrationEquation_RationalLinear.CalibrationPointsXRRVEpson10000XL,
                ToolTipText = "Multiple sets of XR RV film calibration data scanned on Epson 10000XL" + WarningString,
                Icon = Resources.Icons.PreDef.CalibrationEquationXRRV,
            });
            (from ui in UIIdata.ToArray()
             select BaseControl.ToolStripMenuItemNew(ui.Icon.ToBitmap(ToolStripMenuItemIconSize), ui.Name,
                (ss, ee) =>
                {
                    try
                    {   
                        // Replace is reset to true on each click. In append mode with a non-empty
                        // current table, the current columns are put in front of the new ones.
                        // CalibrationDataPasting handlers may then change NewData or veto; only if
                        // Replace is still true is the table assigned and CalibrationDataPasted
                        // raised.
                        CalibrationDataPastingArgs.Replace = true;
                        CalibrationDataPastingArgs.OldData = CalibrationPoints;
                        CalibrationDataPastingArgs.NewData = ui.Data.CloneSmart();
                        if(!CalibrationDataPastingReplace && CalibrationDataPastingArgs.OldData?.Length > 0) 
                            CalibrationDataPastingArgs.NewData.ToIndexArray().Iterate( AddNewData );
                        if(CalibrationDataPasting != null) CalibrationDataPasting(this, CalibrationDataPastingArgs);
                        if(CalibrationDataPastingArgs.Replace) { CalibrationPoints = CalibrationDataPastingArgs.NewData; CalibrationDataPasted?.Invoke(this, EventArgs.Empty); }
                    }
                    catch (Exception e)
                    {
                        ExceptionRequest("CalibrationTableWinCtrl.AddMenuItem_CopyPaste: Exception pasting universal calibration data (" + ui.Name + ").", e);
                    }
                },
                false, true, ui.ToolTipText)).ToArray().AddTo(TSMI);

            TSMI.DropDownItems.SeparatorAdd();
            // The check state shows the static flag as it was when the menu was built; clicking
            // flips it for later pastes.
            TSMI.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Replace existing data when pasting", (ss, ee) => CalibrationDataPastingReplace = !CalibrationDataPastingReplace, CalibrationDataPastingReplace, true, "Flag indicating whether universal data are added to existing calibration data or data are replced."));

            return tsic.Count - iAdd;
        }

        /// <summary>
        /// Produces the tablet grid size followed by the current date in year-month-day form; for
        /// example, 10 values give "(3x4)".
        /// </summary>
        private static string BlockTablet_FileNameDefault(int NumberOfValues)
        {
            DateTime CD = DateTime.Now;
            int ColumnCount = BlockTablet_NumberOfColumns(NumberOfValues);
            int RowCount = BlockTablet_NumberOfRows(NumberOfValues);
            return "Calibration Tablet (" + ColumnCount.ToString() + "x" + RowCount.ToString() + ") - " + CD.ToString("yyyy-MM-dd");
        }
        /// <summary>
        /// Block size times grid shape; with the default 50 by 60 blocks and 10 values, 3 by 4
        /// blocks give 150 by 240.
        /// </summary>
        private static System.Drawing.Size BlockTablet_Size(int NumberOfValues, System.Drawing.Size BlockTablet_BlockSize)
        {
            return new System.Drawing.Size(BlockTablet_BlockSize.Width * BlockTablet_NumberOfColumns(NumberOfValues), BlockTablet_BlockSize.Height * BlockTablet_NumberOfRows(NumberOfValues));
        }
        /// <summary>
        /// Small counts use fixed widths: 1 column up to 3 values, 2 up to 6, 3 up to 12. Above
        /// that the count is floor(sqrt(n - 1)) + 1; for example, 20 values give floor(4.36) + 1 =
        /// 5 columns.
        /// </summary>
        private static int BlockTablet_NumberOfColumns(int NumberOfValues)
        {
            if (NumberOfValues < 4) return 1;
            if (NumberOfValues < 7) return 2;
            if (NumberOfValues < 13) return 3;
            return (int)(Math.Sqrt(NumberOfValues - 1) + 1);
        }

        /// <summary>
        /// Ceiling division for n of at least 1; for example, 20 values over 5 columns give 19 / 5
        /// + 1 = 4 rows.
        /// </summary>
        private static int BlockTablet_NumberOfRows(int NumberOfValues)
        {
            return (NumberOfValues - 1) / BlockTablet_NumberOfColumns(NumberOfValues) + 1;
        }
        /// <summary>
        /// Frame color and per-patch block size used when the tablet image is drawn.
        /// </summary>
        private ColorF BlockTablet_FrameColor = ColorF.FromColor32(System.Drawing.Color.Black);
        private System.Drawing.Size BlockTablet_BlockSize = new System.Drawing.Size(50, 60);
        public virtual int AddMenuItem_CopyTablet(ToolStripItemCollection tsic, int pos)
        {
            int iAdd = tsic.Count;
            if (pos < 0) pos = iAdd;
            // The patch count comes from the red column length at menu-building time; the item is
            // disabled when it is zero.
            int NumOfCalibrationPoints = CalibrationPoints[CalibrationPointIndices.Red] != null ? CalibrationPoints[CalibrationPointIndices.Red].Length : 0;
            tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(
                Resources.Icons.PreDef.DocDoubleFilm.ToBitmap(ToolStripMenuItemIconSize),
                "Copy color value calibration tablet image",
                (s, e) =>
                {
                    ColorF[] CalibrationPointColors = new ColorF[NumOfCalibrationPoints];
                    // Each patch color comes from the red, green and blue values of one row
                    // converted to float, so the green and blue columns must be at least as long
                    // as the red one.
                    for (int i = 0; i < CalibrationPointColors.Length; i++) CalibrationPointColors[i] = ColorF.FromArgb(CalibrationPoints[CalibrationPointIndices.Red][i].ToFloat(), CalibrationPoints[CalibrationPointIndices.Green][i].ToFloat(), CalibrationPoints[CalibrationPointIndices.Blue][i].ToFloat());
                    IBitmapF BlockTablet = new BitmapFloatARGB(BlockTablet_Size(CalibrationPointColors.Length, BlockTablet_BlockSize), System.Drawing.PointF.Empty);
                    // Draws the patches as a framed table with the computed column count, then
                    // wraps the float bitmap in a managed bitmap for the clipboard.
                    BlockTablet.AssignTable(BlockTablet_FrameColor, BlockTablet_NumberOfColumns(CalibrationPointColors.Length), CalibrationPointColors);
                    var BlockTableBMP = BitmapManaged.New(BlockTablet.Size, BlockTablet.Resolution);
                    BlockTableBMP.BitmapF = BlockTablet;
                    System.Windows.Forms.Clipboard.SetDataObject(BlockTableBMP.ToDataObject());
                },
                false, NumOfCalibrationPoints > 0, "Generates image with calibration patch tablet using calibration table and\ncopies image to the clipboard."));
            return tsic.Count - iAdd;
        }
        /// <summary>
        /// Offers saving the current target column under a user-chosen name, and restoring earlier
        /// saved columns into the table.
        /// </summary>
        public virtual int AddMenuItem_CopyPasteTargetHistory(ToolStripItemCollection tsic, int pos)
        {
            int iAdd = tsic.Count;
            if (pos < 0) pos = iAdd;
            var UnitTarget = UnitSystem[UnitIdTarget].Standard;
            // This local shadows the property and holds a snapshot taken when the menu is built;
            // the actions below work on the snapshot.
            var CalibrationPoints = this.CalibrationPoints.Clone() as ArrayOfAnyType<CalibrationPointIndices, double[]>;
            tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.RecentSave.ToBitmap(ToolStripMenuItemIconSize),
                "Save as recent '" + CalibrationPointIndices.Target.DisplayName(UnitIdTarget) + "' column",
                (s, e) =>
                {
                    // The suggested name combines today's date, the value count and the range of
                    // the target column formatted in the standard target unit.
                    var SIitDialog = new StringInputDialog(DateTime.Now.ToString("yyyy/MM/dd") + " - " + CalibrationPoints[CalibrationPointIndices.Target].Length.ToString() + " " + CalibrationPointIndices.Target.DisplayName(UnitIdTarget).ToLower() + " values " + CalibrationPoints[CalibrationPointIndices.Target].ToRange().ToString( UnitTarget), "Enter the name for the '" + CalibrationPointIndices.Target.DisplayName(UnitIdTarget) + "' column", "'" +  CalibrationPointIndices.Target.DisplayName(UnitIdTarget) + "' column name");
                    SIitDialog.CopyFrom(this);
                    if (SIitDialog.ShowDialog() == DialogResult.OK)
                    {
                        var TargetColumnHistory_new = new TargetColumnHistoryData()
                        { Name = SIitDialog.StringInput, Values = CalibrationPoints[CalibrationPointIndices.Target].Clone() as double[] };
                        // The values are stored as a cloned array, so later table edits do not
                        // alter the history entry.
                        TargetColumnHistory.Add(TargetColumnHistory_new);
                        ProgressStatusRequest("'" + CalibrationPointIndices.Target.DisplayName(UnitIdTarget) + "' column with " + TargetColumnHistory_new.Values.Length.ToLongString() +" value" + TargetColumnHistory_new.Values.Length.IsPlural("s") + " saved to recent history.");

                    }
                },
                false, !CalibrationPoints[CalibrationPointIndices.Target].IsNullOrEmpty<double>()));

            ToolStripMenuItem TargetColumnHistoryTSMI = BaseControl.ToolStripMenuItemNew("Recent '" + CalibrationPointIndices.Target.DisplayName(UnitIdTarget) + "' columns");
            // Disabled until at least one column has been saved.
            TargetColumnHistoryTSMI.Enabled = TargetColumnHistory.Length > 0;
            var ddi = TargetColumnHistoryTSMI.DropDownItems;
            // Choosing an entry puts a clone of its values into the snapshot's target column, then
            // assigns the whole snapshot, padded with NaN to equal length, as the new table.
            ToolStripItem[] RecentColumns = (from tchdx in TargetColumnHistory.Objects select BaseControl.ToolStripMenuItemNew(tchdx.Name, (s, e) => { CalibrationPoints[CalibrationPointIndices.Target] = tchdx.Values.Clone() as double[]; this.CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>(CalibrationPoints.ToIndexArray(), CalibrationPoints.ToObjectArray().ToEquiLength(double.NaN)); })).ToArray();
            ddi.AddRange(RecentColumns);
            tsic.Insert(pos++, TargetColumnHistoryTSMI);

            return tsic.Count - iAdd;
        }

        /// <summary>
        /// Offered only for the target column; the hit column is matched by header prefix, as in
        /// AddMenuItem_CopyPaste.
        /// </summary>
        public virtual int AddMenuItem_ScaleDoseColumn(ToolStripItemCollection tsic, int pos)
        {
            int iAdd = tsic.Count;
            if (pos < 0) pos = iAdd;
            CalibrationPointIndices SelectedIndex = (CalibrationPointIndices)(-1);
            Point P = ung_Table.PointToClient(MousePosition);
            DataGridView.HitTestInfo HTI = ung_Table.DataGridView.HitTest(P.X, P.Y);
            if (HTI.ColumnIndex >= 0)
            {
                string HeaderText = ung_Table.DataGridView.Columns[HTI.ColumnIndex].HeaderText;
                SelectedIndex = (System.Enum.GetValues(typeof(CalibrationPointIndices)) as CalibrationPointIndices[]).First(cpix => HeaderText.StartsWith(cpix.DisplayName()));
            }
            if (SelectedIndex == CalibrationPointIndices.Target)
            {
                tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Rescale.ToBitmap(ToolStripMenuItemIconSize),
                "Scale '" + SelectedIndex.DisplayName(UnitIdTarget) + "' column dialog",
                (s, e) =>
                {
                    // The column is saved before the dialog opens. Apply and OK map the saved
                    // values through the dialog's conversion function, while Cancel and Reset
                    // restore them, so repeated Apply clicks do not compound the scaling. The
                    // handlers are attached only while the modal dialog is shown, because the
                    // dialog instance is reused.
                    var dlg = DoseRescaleDialog;
                    var ColumnValues = CalibrationPoints[CalibrationPointIndices.Target].CloneSmart();
                    EventHandler InputWinCtrl_Apply = (ss, ee) =>
                    {
                        var CF = dlg.RangeScalarRescaleWinCtrl.ConversionFct;
                        CalibrationPoints[CalibrationPointIndices.Target] = ColumnValues.Convert(dx => CF.Fct(dx));
                        CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>(CalibrationPoints.ToIndexArray(), CalibrationPoints.ToObjectArray().ToEquiLength(double.NaN));
                    };
                    EventHandler InputWinCtrl_Abort = (ss, ee) =>
                    {
                        CalibrationPoints[CalibrationPointIndices.Target] = ColumnValues;
                        CalibrationPoints = new ArrayOfAnyType<CalibrationPointIndices, double[]>(CalibrationPoints.ToIndexArray(), CalibrationPoints.ToObjectArray().ToEquiLength(double.NaN));
                    };
                    dlg.InputWinCtrl.ButtonApply_Click += InputWinCtrl_Apply;
                    dlg.InputWinCtrl.ButtonOK_Click += InputWinCtrl_Apply;
                    dlg.InputWinCtrl.ButtonCancel_Click += InputWinCtrl_Abort;
                    dlg.InputWinCtrl.ButtonReset_Click += InputWinCtrl_Abort;
                    dlg.ShowDialog();
                    dlg.InputWinCtrl.ButtonApply_Click -= InputWinCtrl_Apply;
                    dlg.InputWinCtrl.ButtonOK_Click -= InputWinCtrl_Apply;
                    dlg.InputWinCtrl.ButtonCancel_Click -= InputWinCtrl_Abort;
                    dlg.InputWinCtrl.ButtonReset_Click -= InputWinCtrl_Abort;
                }));
                // The dose sequence calculator is offered only when the target unit is absorbed
                // dose.
                if (UnitIdTarget == UnitId.RadiationAbsorbedDose)
                {
                    tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.CalibrationEquationWithPoints.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.Radiation.ToBitmap(ToolStripMenuItemIconSize), 0.5f, System.Drawing.ContentAlignment.BottomLeft),
                    "Dose sequence calculator",
                    (s, e) =>
                    {
                        var dlg = CalibrationDoseSequenceDialog.Dialog(this);
                        dlg.ShowDialog();
                    }));
                }
            }
            return tsic.Count - iAdd;
        }

        public BasicsWinCtrl.UnitNumberGridWinCtrl.CancelEventHandler ContextMenuStrip_Opening;
        /// <summary>
        /// Runs on every menu opening. The grid's "Copy table" item moves into a new "Copy, paste"
        /// submenu, which also receives the tablet and copy/paste items. The event is then
        /// forwarded to outside subscribers with the same arguments.
        /// </summary>
        private void ung_Table_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs ca, UnitNumberGridWinCtrl.UnitNumberGridEventArgs unga)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            // Relies on the grid's menu containing an item with this text.
            int iIndexCopy = ToolStripItemIdxFromText("Copy table", tsic);
            ToolStripMenuItem oldCopyMenu = (tsic[iIndexCopy] as ToolStripMenuItem);
            tsic.RemoveAt(iIndexCopy);

            ToolStripMenuItem copyMenu = BaseControl.ToolStripMenuItemNew(
                ToolStripMenuItemText_Copy_Icon.ToBitmapOverlay(ToolStripMenuItemIconSize, 0.5f, System.Drawing.ContentAlignment.TopLeft).Overlay(
                    ToolStripMenuItemText_Paste_Icon.ToBitmap(ToolStripMenuItemIconSize), 0.5f, System.Drawing.ContentAlignment.BottomRight),
                "Copy, paste");
            tsic.Insert(iIndexCopy++, copyMenu);
            if (oldCopyMenu != null) copyMenu.DropDownItems.Add(oldCopyMenu);

            AddMenuItem_CopyTablet(copyMenu.DropDownItems, copyMenu.DropDownItems.Count);
            AddMenuItem_CopyPaste(copyMenu.DropDownItems, copyMenu.DropDownItems.Count);

            // Value column 0 is the target column, so rescaling, the special-target lock and the
            // target history items are inserted only when the click is on it.
            if (unga.ValueColumnIndex == 0)
            {
                tsic.SeparatorAdd(iIndexCopy++);
                iIndexCopy += AddMenuItem_ScaleDoseColumn(tsic, iIndexCopy);

                tsic.SeparatorAdd(iIndexCopy++);

                // The icon shows the current lock state, and clicking the item toggles the lock.
                tsic.Insert(iIndexCopy++, BaseControl.ToolStripMenuItemNew(
                    (CalibrationPointAtSpecialTargetEnableUserSelectable ? Resources.Icons.PreDef.LockSmall : Resources.Icons.PreDef.LockUnlockedSmall).ToBitmap(ToolStripBarIconSize),
                   "Enforce " + CalibrationPoint_SpecialTarget.UnitStringFromSI(UnitSystem[UnitIdTarget]),
                   (ss, ee) => CalibrationPointAtSpecialTargetEnableUserSelectable = !CalibrationPointAtSpecialTargetEnableUserSelectable,
                   CalibrationPointAtSpecialTargetEnableUserSelectable, true,
                   "When selected disabling of " + CalibrationPoint_SpecialTarget.UnitStringFromSI(UnitSystem[UnitIdTarget]) + " is blocked."));

                tsic.SeparatorAdd(iIndexCopy++);

                iIndexCopy += AddMenuItem_CopyPasteTargetHistory(tsic, iIndexCopy++);
            }

            ContextMenuStrip_Opening?.Invoke(sender, ca, unga);
        }

        /// <summary>
        /// While the lock is on, vetoes the flag change for a row whose target value is near
        /// CalibrationPoint_SpecialTarget and reports it; rows outside the target column's range
        /// pass unchanged.
        /// </summary>
        private void ung_Table_FlagChanging(object sender, EventArgsWithObjReplacement<bool> args)
        {
            if (CalibrationPointAtSpecialTargetEnableUserSelectable)
            { 
                double[] Targets = CalibrationPoints[CalibrationPointIndices.Target]; 
                if(Targets.IndexValid(args.Index) && (Targets[args.Index] - CalibrationPoint_SpecialTarget).IsNearZero())
                {
                    args.Replace = false;
                    ExceptionRequest("Disabling of " + CalibrationPoint_SpecialTarget.UnitStringFromSI(UnitSystem[UnitIdTarget]) + " blocked.");
                }
            }
        }

        /// <summary>
        /// Forwards the grid's per-row flag change with the original sender and arguments.
        /// </summary>
        private void ung_Table_FlagChanged(object sender, EventArgsWithIndex args)
        {
            CalibrationPointEnableFlagChanged?.Invoke(sender, args);
        }

        /// <summary>
        /// Saved target columns; restored by SetObjectData and listed in the recent-columns menu.
        /// </summary>
        private HistoryBuffer<TargetColumnHistoryData> TargetColumnHistory;
        private const int TargetColumnHistory_LengthMax = 16;
        /// <summary>
        /// A named saved target column, serialized under the keys prefix_1 and prefix_2.
        /// </summary>
        private class TargetColumnHistoryData : IRecurSerializable, IComparable
        {
            public string Name;
            public double[] Values;

            public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
            {
                prefix += "_";
                info.AddValue(prefix + (1).ToString(), Name);
                info.AddValue(prefix + (2).ToString(), Values);
            }

            public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
            {
                prefix += "_";
                Name = info.GetString(prefix + (1).ToString());
                Values = info.GetValue(prefix + (2).ToString(), typeof(double[])) as double[];
            }

            /// <summary>
            /// An object that is not a history entry gives -1, so this entry orders before it.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (obj is TargetColumnHistoryData) 
                    return Values.CompareTo((obj as TargetColumnHistoryData).Values);
                return -1;
            }
        }

        /// <summary>
        /// Input dialog hosting a range rescale control, whose conversion function the scale menu
        /// item reads.
        /// </summary>
        private class DoseColumnRescaleDialog : BasicsWinCtrl.InputDialog
        {
            public DoseColumnRescaleDialog(IUnitId UnitIdTarget) : base(new RangeScalarRescaleWinCtrl() { SizeAutoAdapt = true }, "Enter two values pairs to map the calibration table '" + UnitIdTarget.Name + "' column.")
            {
                // The rescale control is reached through the dialog's input wrapper control.
                RangeScalarRescaleWinCtrl_ = (this.ClientControl as InputWinCtrl).ClientControl as RangeScalarRescaleWinCtrl;
                RangeScalarRescaleWinCtrl_.ValueName = "dose";
                UnitId = UnitIdTarget;
                InputWinCtrl.ButtonApply_Visisble = true;
                InputWinCtrl.ButtonReset_Visisble = true;
                Icon = Resources.Icons.PreDef.Rescale;
            }
            public BasicsWinCtrl.RangeScalarRescaleWinCtrl RangeScalarRescaleWinCtrl { get { return RangeScalarRescaleWinCtrl_; } }
            public Basics.IUnitId UnitId { get { return RangeScalarRescaleWinCtrl_.UnitId; } set { RangeScalarRescaleWinCtrl_.UnitId = value; } }
            private BasicsWinCtrl.RangeScalarRescaleWinCtrl RangeScalarRescaleWinCtrl_;
        }
    }
}
