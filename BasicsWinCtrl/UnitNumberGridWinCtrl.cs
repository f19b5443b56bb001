/*
 * Shows columns of values held in SI in a DataGridView, each turned into its unit's standard cast
 * for display and parsed back from cell text. DataSource_Set stores names, units and values,
 * resizes the flags and registers the non-null units as watched; UpdateGrid then rebuilds every
 * column and row from those arrays. The flags, row texts and row headers live in arrays outside
 * the grid and are written into it again on each rebuild. UpdateActive is set during a rebuild so
 * that the grid's own change events do not raise DataChanged or FlagChanged. Edits raise those
 * events; DataSource_Apply reads the cells back into the value arrays.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A table of value columns (SI), each of one quantity shown in its unit's standard cast. An
    /// optional flag column (check boxes, one per row) and text column (row names) come first.
    /// Edits mark the data changed; DataSource_Apply reads the cells back into DataSource_Values.
    /// </summary>
    public class UnitNumberGridWinCtrl : BaseControl, IRecurSerializable
    {
        #region Types
        /// <summary>
        /// The context menu fills ValueColumnIndex as the grid column index minus
        /// DataSource_FirstColumnIndex. With a flag and a text column, a click off the columns
        /// (index -1) gives -3.
        /// </summary>
        public class UnitNumberGridEventArgs : EventArgs
        {
            public UnitNumberGridEventArgs(DataGridViewCell Cell, int ValueColumnIndex) { this.Cell = Cell; this.ValueColumnIndex = ValueColumnIndex; }
            /// <summary>
            /// The cell concerned (for a header event the column's header cell); null for none.
            /// </summary>
            public DataGridViewCell Cell { get; }
            /// <summary>
            /// Index of the value column, -1 for the flag and text columns.
            /// </summary>
            public int ValueColumnIndex { get; }
        }
        /// <summary>
        /// Inside this class the name CancelEventHandler refers to this delegate, so the
        /// framework's CancelEventArgs has to be written out in full. ContextMenuStrip_Opening uses
        /// this delegate.
        /// </summary>
        public delegate void CancelEventHandler(object sender, System.ComponentModel.CancelEventArgs ca, UnitNumberGridEventArgs unga);
        /// <summary>
        /// What DataSource_Apply reads back: the numbers of the existing rows only, or also rows
        /// the user added or deleted.
        /// </summary>
        public enum DataSource_ApplyMode
        {
            /// <summary>
            /// RowCount (the longest stored column) is kept, so rows the user added to the grid are
            /// not read.
            /// </summary>
            AssignNumber = 0,
            /// <summary>
            /// Counts every grid row except the new-row placeholder and resizes the flags to that
            /// count.
            /// </summary>
            All = 1,
        }
        #endregion Types

        #region Constructor
        public UnitNumberGridWinCtrl()
        {
            // Adding and deleting rows start off; UpdateColumnsReadOnly turns them on only when
            // AllowUserToChangeNumberOfRows is set and ReadOnly is not.
            dgv = new DataGridView()
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ShowCellToolTips = true,
            };
            ButtonBarWinCtrl_ = new ControlArrayWinCtrl(Orientation.Horizontal) { dXYconst = true, SizeAutoAdapt = true };
            bcl_Grid = new BaseControlLabelled(dgv, ButtonBarWinCtrl_) { Dock = DockStyle.Fill, LabelCounterWinCtrl_AssignLabelHeight = false };
            Controls.Add(bcl_Grid);
            dgv.CellValueChanged += dgv_CellValueChanged;
            // A check box cell stays dirty until it loses focus; committing at once makes
            // CellValueChanged, and so FlagChanged, fire on the click itself.
            dgv.CurrentCellDirtyStateChanged += (s, e) => { if (dgv.IsCurrentCellDirty && dgv.CurrentCell is DataGridViewCheckBoxCell) dgv.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            dgv.CellBeginEdit += dgv_CellBeginEdit;
            // During UpdateGrid, rows added by the rebuild must not look like user edits.
            dgv.RowsAdded += (s, e) => { if (!UpdateActive) DataChanged?.Invoke(this, EventArgs.Empty); };
            // The Disposing check keeps the removal of rows while the control is disposed from
            // raising DataChanged.
            dgv.RowsRemoved += (s, e) => { if (!UpdateActive && !Disposing) DataChanged?.Invoke(this, EventArgs.Empty); };
            dgv.ContextMenuStrip = ContextMenuStripNew(dgv_ContextMenuStrip_Opening);
            // When the standard cast of a watched unit changes, the grid is rebuilt so the cells
            // and headers show the new cast. InvokeSmart runs the rebuild on the control.
            UnitsWatchedStandardChanged += (s, e) => InvokeSmart((ss, ee) => UpdateGrid());
            Size = new Size(250, 150);
        }
        #endregion Constructor

        #region Controls
        private readonly DataGridView dgv;
        private readonly BaseControlLabelled bcl_Grid;
        private readonly ControlArrayWinCtrl ButtonBarWinCtrl_;

        public DataGridView DataGridView => dgv;
        public Label Label => bcl_Grid.Label;
        /// <summary>
        /// The labelled frame around the grid (label row with the button bar).
        /// </summary>
        public BaseControlLabelled BaseControlLabelled => bcl_Grid;
        public ControlArrayWinCtrl ButtonBarWinCtrl => ButtonBarWinCtrl_;

        /// <summary>
        /// Puts buttons at Position into the label row's button bar.
        /// </summary>
        public void LabelCounterButton_Insert(int Position, params ButtonWinCtrl[] Buttons)
        {
            var l = ButtonBarWinCtrl_.ClientControls.ToList();
            // The position is clamped to 0..count and null buttons are dropped. For example, with
            // two buttons in the bar, Position 5 inserts at 2 and Position -1 inserts at 0.
            l.InsertRange(Math.Max(0, Math.Min(Position, l.Count)), Buttons.Where(bx => bx != null));
            ButtonBarWinCtrl_.ClientControls = l.ToArray();
        }
        /// <summary>
        /// Size of the buttons of the label row.
        /// </summary>
        public IconSize LabelCounterButtonSize
        {
            get => LabelCounterButtonSize_;
            // Each button's preferred size is the icon size grown by ButtonImagePadding and then
            // by 6 by 6.
            set { LabelCounterButtonSize_ = value; ButtonBarWinCtrl_.ControlsPreferredSize = value.ToSize().Inflate(ButtonImagePadding).Inflate(6, 6); }
        }
        private IconSize LabelCounterButtonSize_ = IconSize.Size16;

        private bool ReadOnly_ = true;
        public bool ReadOnly
        {
            get => ReadOnly_;
            set
            {
                // Returns early on an equal value, so ReadOnlyChanged is raised only on a real
                // change.
                if (ReadOnly_ == value) return;
                ReadOnly_ = value;
                UpdateColumnsReadOnly();
                ReadOnlyChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ReadOnlyChanged;
        private bool[] Columns_ReadOnly_ = new bool[0];
        /// <summary>
        /// Read-only flag of each value column (on top of ReadOnly).
        /// </summary>
        public bool[] Columns_ReadOnly
        {
            get => (bool[])Columns_ReadOnly_.Clone();
            set { Columns_ReadOnly_ = value ?? new bool[0]; UpdateColumnsReadOnly(); }
        }
        private void UpdateColumnsReadOnly()
        {
            // The bounds check skips any value column the grid does not currently have.
            for (int c = 0; c < Values_.Length; c++)
                if (DataSource_FirstColumnIndex + c < dgv.Columns.Count)
                    dgv.Columns[DataSource_FirstColumnIndex + c].ReadOnly = ReadOnly_ || (c < Columns_ReadOnly_.Length && Columns_ReadOnly_[c]);
            // FlagsEditable is the constant true, so the flag column is never read-only.
            if (ColumnWithFlag_) dgv.Columns[0].ReadOnly = ReadOnly_ && !FlagsEditable;
            // Rows can be added or deleted only when both conditions hold; the same rule sets both
            // properties.
            dgv.AllowUserToAddRows = AllowUserToChangeNumberOfRows_ && !ReadOnly_;
            dgv.AllowUserToDeleteRows = AllowUserToChangeNumberOfRows_ && !ReadOnly_;
        }
        // The flags stay checkable in a read-only table; they select rows rather than edit data.
        private const bool FlagsEditable = true;

        private bool AllowUserToChangeNumberOfRows_ = false;
        public bool AllowUserToChangeNumberOfRows { get => AllowUserToChangeNumberOfRows_; set { AllowUserToChangeNumberOfRows_ = value; UpdateColumnsReadOnly(); } }
        public bool AllowUserToSortColumns { get; set; } = false;
        public DataGridViewAutoSizeColumnsMode AutoSizeColumnsMode { get => dgv.AutoSizeColumnsMode; set => dgv.AutoSizeColumnsMode = value; }
        public bool ColumnHeadersVisible { get => dgv.ColumnHeadersVisible; set => dgv.ColumnHeadersVisible = value; }
        /// <summary>
        /// The cells show the unit with the number.
        /// </summary>
        public bool NumberWithUnit { get => NumberWithUnit_; set { NumberWithUnit_ = value; UpdateGrid(); } }
        private bool NumberWithUnit_ = false;
        /// <summary>
        /// The label row offers buttons for fewer and more decimals.
        /// </summary>
        public bool NumberFormatButtons
        {
            get => NumberFormatButtons_;
            set
            {
                if (NumberFormatButtons_ == value) return;
                NumberFormatButtons_ = value;
                // Two new buttons are made each time this is turned on. Turning it off removes
                // exactly those two buttons by reference.
                if (value)
                {
                    bt_Less = new ButtonWinCtrl(Resources.Icons.PreDef.Minus) { ToolTip_Caption = "Fewer decimals" };
                    bt_More = new ButtonWinCtrl(Resources.Icons.PreDef.Plus) { ToolTip_Caption = "More decimals" };
                    // Decimals is clamped to 0..10. From the initial -1 (the unit's own format),
                    // either button first gives 0, which is "F0".
                    bt_Less.Click += (s, e) => { Decimals_ = Math.Max(0, Decimals_ - 1); UpdateGrid(); };
                    bt_More.Click += (s, e) => { Decimals_ = Math.Min(10, Decimals_ + 1); UpdateGrid(); };
                    LabelCounterButton_Insert(ButtonBarWinCtrl_.ClientControls.Length, bt_Less, bt_More);
                }
                else ButtonBarWinCtrl_.ClientControls = ButtonBarWinCtrl_.ClientControls.Where(cx => cx != bt_Less && cx != bt_More).ToArray();
            }
        }
        private bool NumberFormatButtons_ = false;
        private ButtonWinCtrl bt_Less, bt_More;
        /// <summary>
        /// -1 selects each unit's standard format (or "G" for plain numbers); 0 or more selects "F"
        /// with that many decimals.
        /// </summary>
        private int Decimals_ = -1;

        public bool BackColorUsedForGridBackgroundColor
        {
            // Reports true only while the grid background equals the control's current BackColor.
            get => dgv.BackgroundColor == BackColor;
            set => dgv.BackgroundColor = value ? BackColor : SystemColors.AppWorkspace;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // The width sums the preferred width of every column over all its cells, plus 4, and
            // is at least 100. The height is the header row, the rows, 4 and the label row.
            int w = dgv.Columns.Cast<DataGridViewColumn>().Sum(cx => cx.GetPreferredWidth(DataGridViewAutoSizeColumnMode.AllCells, true)) + 4;
            int h = dgv.ColumnHeadersHeight + dgv.Rows.Cast<DataGridViewRow>().Sum(rx => rx.Height) + 4 + bcl_Grid.LabelRowHeight;
            return new Size(Math.Max(w, 100), h);
        }
        public override bool SizeAutoAdapt
        {
            get => SizeAutoAdapt_;
            // Only setting true resizes, and it does so at once; setting false keeps the current
            // size.
            set { SizeAutoAdapt_ = value; if (value) Size = GetPreferredSize(Size.Empty); }
        }
        private bool SizeAutoAdapt_ = false;
        #endregion Controls

        #region Flag and text columns
        /// <summary>
        /// These are kept apart from the grid because UpdateGrid clears and refills every column.
        /// </summary>
        private bool ColumnWithFlag_ = false, ColumnWithText_ = false;
        private string ColumnWithFlagHeader_ = string.Empty, ColumnWithTextHeader_ = string.Empty;
        private bool[] Flags_ = new bool[0];
        private string[] Texts_ = new string[0];

        public bool ColumnWithFlag { get => ColumnWithFlag_; set { if (ColumnWithFlag_ == value) return; ColumnWithFlag_ = value; UpdateGrid(); } }
        public string ColumnWithFlagHeader { get => ColumnWithFlagHeader_; set { ColumnWithFlagHeader_ = value ?? string.Empty; UpdateGrid(); } }
        public bool ColumnWithText { get => ColumnWithText_; set { if (ColumnWithText_ == value) return; ColumnWithText_ = value; UpdateGrid(); } }
        public string ColumnWithTextHeader { get => ColumnWithTextHeader_; set { ColumnWithTextHeader_ = value ?? string.Empty; UpdateGrid(); } }

        public bool[] ColumnWithFlag_get() => (bool[])Flags_.Clone();
        /// <summary>
        /// Any row outside the stored flags reads as false.
        /// </summary>
        public bool ColumnWithFlag_get(int Row) => Row >= 0 && Row < Flags_.Length && Flags_[Row];
        public void ColumnWithFlag_set(bool[] Flags)
        {
            // Resizes the flags to RowCount, and a missing entry becomes false. For example,
            // RowCount 3 with {true} gives {true, false, false}.
            Flags_ = Enumerable.Range(0, RowCount).Select(ix => Flags != null && ix < Flags.Length && Flags[ix]).ToArray();
            UpdateGrid();
        }
        public void ColumnWithFlag_set(int Row, bool Flag)
        {
            // A row outside the current flags is ignored; unlike the texts, the flags do not grow.
            if (Row < 0 || Row >= Flags_.Length) return;
            Flags_[Row] = Flag;
            UpdateGrid();
        }
        private string[] RowHeaders_ = new string[0];
        /// <summary>
        /// Text of a row's header cell; the row headers are shown once any row has one.
        /// </summary>
        public void RowHeader_set(int Row, string Text)
        {
            if (Row < 0) return;
            // Grows the array with empty strings up to the row. For example, length 2 and Row 4
            // add three entries.
            if (Row >= RowHeaders_.Length) RowHeaders_ = RowHeaders_.Concat(Enumerable.Repeat(string.Empty, Row + 1 - RowHeaders_.Length)).ToArray();
            RowHeaders_[Row] = Text ?? string.Empty;
            UpdateRowHeaders();
        }
        private void UpdateRowHeaders()
        {
            // The header column is shown only while at least one header is not empty. The
            // placeholder new row is skipped.
            bool any = RowHeaders_.Any(hx => !string.IsNullOrEmpty(hx));
            dgv.RowHeadersVisible = any;
            if (any) dgv.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            for (int r = 0; r < dgv.Rows.Count; r++)
                if (!dgv.Rows[r].IsNewRow) dgv.Rows[r].HeaderCell.Value = r < RowHeaders_.Length ? RowHeaders_[r] : string.Empty;
        }
        public void ColumnWithText_set(int Row, string Text)
        {
            if (Row < 0) return;
            // Texts can run past RowCount; UpdateGrid writes them only for rows that exist.
            if (Row >= Texts_.Length) Texts_ = Texts_.Concat(Enumerable.Repeat(string.Empty, Row + 1 - Texts_.Length)).ToArray();
            Texts_[Row] = Text ?? string.Empty;
            UpdateGrid();
        }
        /// <summary>
        /// Before a flag changes: a handler can veto it (Replace = false) or change it (NewData).
        /// </summary>
        public event EventHandler<EventArgsWithObjReplacement<bool>> FlagChanging;
        public event EventHandlerWithIndex FlagChanged;
        #endregion Flag and text columns

        #region Data source
        private string[] Names_ = new string[0];
        private IUnit[] Units_ = new IUnit[0];
        private double[][] Values_ = new double[0][];

        /// <summary>
        /// Index of the first value column in the grid.
        /// </summary>
        public int DataSource_FirstColumnIndex => (ColumnWithFlag_ ? 1 : 0) + (ColumnWithText_ ? 1 : 0);
        /// <summary>
        /// The longest column sets the row count, and a null column counts as 0. Shorter columns
        /// get empty cells in the extra rows.
        /// </summary>
        private int RowCount => Values_.Length == 0 ? 0 : Values_.Max(vx => vx?.Length ?? 0);

        /// <summary>
        /// The value columns (SI) as set, or as read back by DataSource_Apply.
        /// </summary>
        public double[][] DataSource_Values => Values_;

        /// <summary>
        /// With no read-only array, every value column is editable unless ReadOnly is set.
        /// </summary>
        public void DataSource_Set(string[] Names, IUnit[] Units, double[][] Values)
        {
            DataSource_Set(Names, Units, new bool[0], Values);
        }
        public void DataSource_Set(string[] Names, IUnit[] Units, bool ReadOnly, double[][] Values)
        {
            // Gives every column the same read-only flag.
            DataSource_Set(Names, Units, Enumerable.Repeat(ReadOnly, Values?.Length ?? 0).ToArray(), Values);
        }
        /// <summary>
        /// Shows the columns: names, quantities (units, null for plain numbers), read-only flag
        /// and values (SI) of each.
        /// </summary>
        public void DataSource_Set(string[] Names, IUnit[] Units, bool[] ColumnsReadOnly, double[][] Values)
        {
            // Null columns become empty arrays. Names and units are padded or cut to the number of
            // value columns, so the three arrays always line up by index.
            Values_ = (Values ?? new double[0][]).Select(vx => vx ?? new double[0]).ToArray();
            Names_ = Enumerable.Range(0, Values_.Length).Select(ix => Names != null && ix < Names.Length ? Names[ix] : string.Empty).ToArray();
            Units_ = Enumerable.Range(0, Values_.Length).Select(ix => Units != null && ix < Units.Length ? Units[ix] : null).ToArray();
            Columns_ReadOnly_ = ColumnsReadOnly ?? new bool[0];
            int rows = RowCount;
            // Existing flags are kept, and rows beyond them start checked (true).
            // ColumnWithFlag_set instead fills missing entries with false. The flags are resized
            // only when their count differs.
            if (Flags_.Length != rows) Flags_ = Enumerable.Range(0, rows).Select(ix => ix < Flags_.Length ? Flags_[ix] : true).ToArray();
            // Registers the ids of the non-null units for the watch that drives the rebuild wired
            // in the constructor.
            UnitsWatched = Units_.Where(ux => ux != null).Select(ux => ux.Id).ToArray();
            UpdateGrid();
        }
        public void DataSource_Clear()
        {
            DataSource_Set(new string[0], new IUnit[0], new double[0][]);
        }

        /// <summary>
        /// Reads the cells back into DataSource_Values (SI); a cell that is no number gives NaN.
        /// </summary>
        public void DataSource_Apply(DataSource_ApplyMode Mode)
        {
            // Commits an edit in progress so that its text is what gets read.
            dgv.EndEdit();
            int rows = Mode == DataSource_ApplyMode.All ? dgv.Rows.Cast<DataGridViewRow>().Count(rx => !rx.IsNewRow) : RowCount;
            int first = DataSource_FirstColumnIndex;
            for (int c = 0; c < Values_.Length; c++)
            {
                double[] v = new double[rows];
                for (int r = 0; r < rows; r++)
                {
                    // Rows past the grid's end, and cell values that are not strings, give null
                    // and so NaN.
                    object o = r < dgv.Rows.Count ? dgv.Rows[r].Cells[first + c].Value : null;
                    v[r] = ParseCell(o as string, Units_[c]);
                }
                // Only the inner arrays are replaced; DataSource_Values returns this same outer
                // array, so a caller holding it sees the new columns.
                Values_[c] = v;
            }
            if (Mode == DataSource_ApplyMode.All)
                Flags_ = Enumerable.Range(0, rows).Select(ix => ix < Flags_.Length ? Flags_[ix] : true).ToArray();
        }

        public event EventHandler DataChanged;
        public event EventHandler<UnitNumberGridEventArgs> HeaderToolTipTextChanged;
        public event CancelEventHandler ContextMenuStrip_Opening;

        /// <summary>
        /// For example, Decimals_ 2 gives "F2" for every column whatever its unit.
        /// </summary>
        private string Format(IUnit Unit) => Decimals_ >= 0 ? "F" + Decimals_ : (Unit != null ? Unit.Standard.Format : "G");
        private string CellText(double SI, IUnit Unit)
        {
            // NaN shows as an empty cell, and ParseCell turns an empty cell back into NaN, so gaps
            // survive a round trip.
            if (double.IsNaN(SI)) return string.Empty;
            if (Unit == null) return SI.ToString(Format(null), CultureInfo.CurrentCulture);
            string s = Unit.Standard.FromSI(SI).ToString(Format(Unit), CultureInfo.CurrentCulture);
            // With NumberWithUnit the short unit name follows the number; the column header then
            // leaves out the unit.
            return NumberWithUnit_ ? s + " " + Unit.Standard.ShortName : s;
        }
        private static double ParseCell(string Text, IUnit UnitOfColumn)
        {
            string t = (Text ?? string.Empty).Trim();
            if (t.Length == 0) return double.NaN;
            // A column without a unit parses the text in the current culture and gives NaN on
            // failure.
            if (UnitOfColumn == null) return double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out double d0) ? d0 : double.NaN;
            return Basics.Unit.SI_FromUnitString(t, UnitOfColumn);
        }

        private bool UpdateActive = false;
        private void UpdateGrid()
        {
            if (dgv == null) return;
            UpdateActive = true;
            try
            {
                dgv.SuspendLayout();
                // Clearing the columns also clears every row, so the rebuild starts from an empty
                // grid.
                dgv.Columns.Clear();
                if (ColumnWithFlag_) dgv.Columns.Add(new DataGridViewCheckBoxColumn() { HeaderText = ColumnWithFlagHeader_, SortMode = DataGridViewColumnSortMode.NotSortable });
                // The row-name column is always read-only.
                if (ColumnWithText_) dgv.Columns.Add(new DataGridViewTextBoxColumn() { HeaderText = ColumnWithTextHeader_, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
                for (int c = 0; c < Values_.Length; c++)
                {
                    IUnit u = Units_[c];
                    var col = new DataGridViewTextBoxColumn()
                    {
                        HeaderText = Names_[c] + (u != null && !NumberWithUnit_ ? " [" + u.Standard.ShortName + "]" : string.Empty),
                        SortMode = AllowUserToSortColumns ? DataGridViewColumnSortMode.Automatic : DataGridViewColumnSortMode.NotSortable,
                    };
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    dgv.Columns.Add(col);
                    // The owner can adjust each header tooltip after it is set, because the event
                    // passes the header cell and the value column index.
                    col.HeaderCell.ToolTipText = Names_[c] + (u != null ? " in " + u.Standard.Name : string.Empty);
                    HeaderToolTipTextChanged?.Invoke(this, new UnitNumberGridEventArgs(col.HeaderCell, c));
                }
                int rows = RowCount, first = DataSource_FirstColumnIndex;
                for (int r = 0; r < rows; r++)
                {
                    object[] cells = new object[dgv.Columns.Count];
                    // A row without a stored flag is shown unchecked.
                    if (ColumnWithFlag_) cells[0] = r < Flags_.Length && Flags_[r];
                    if (ColumnWithText_) cells[ColumnWithFlag_ ? 1 : 0] = r < Texts_.Length ? Texts_[r] : string.Empty;
                    for (int c = 0; c < Values_.Length; c++) cells[first + c] = r < Values_[c].Length ? CellText(Values_[c][r], Units_[c]) : string.Empty;
                    dgv.Rows.Add(cells);
                }
                // The columns were just recreated, so read-only settings and row headers must be
                // applied again after the rows exist.
                UpdateColumnsReadOnly();
                UpdateRowHeaders();
                dgv.ResumeLayout();
            }
            finally { UpdateActive = false; }
        }

        private void dgv_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            // Only the flag column of a row with a stored flag takes part.
            if (!ColumnWithFlag_ || e.ColumnIndex != 0 || e.RowIndex < 0 || e.RowIndex >= Flags_.Length) return;
            // NewData proposes the toggled flag; leaving Replace false cancels the edit before the
            // check box changes.
            var args = new EventArgsWithObjReplacement<bool>() { Index = e.RowIndex, OldData = Flags_[e.RowIndex], NewData = !Flags_[e.RowIndex] };
            FlagChanging?.Invoke(this, args);
            if (!args.Replace) e.Cancel = true;
        }
        private void dgv_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (UpdateActive || e.RowIndex < 0) return;
            if (ColumnWithFlag_ && e.ColumnIndex == 0)
            {
                // Reads the committed check box value, treating null as false. FlagChanged is
                // raised even for rows past the stored flags.
                if (e.RowIndex < Flags_.Length) Flags_[e.RowIndex] = (bool)(dgv.Rows[e.RowIndex].Cells[0].Value ?? false);
                FlagChanged?.Invoke(this, new EventArgsWithIndex(e.RowIndex));
                return;
            }
            // Any other cell change, in the text or value columns, counts as a data change.
            DataChanged?.Invoke(this, EventArgs.Empty);
        }

        private void dgv_ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ToolStripItemCollection items = (sender as ContextMenuStrip).Items;
            Point p = dgv.PointToClient(Control.MousePosition);
            DataGridView.HitTestInfo hti = dgv.HitTest(p.X, p.Y);
            // Takes the data cell under the mouse if there is one, otherwise the column's header
            // cell when the pointer is over a column, and null otherwise.
            DataGridViewCell cell = hti.RowIndex >= 0 && hti.ColumnIndex >= 0 ? dgv.Rows[hti.RowIndex].Cells[hti.ColumnIndex] : hti.ColumnIndex >= 0 ? dgv.Columns[hti.ColumnIndex].HeaderCell : null;
            items.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DocDouble.ToBitmap(ToolStripMenuItemIconSize), "Copy table", (s, ee) => Clipboard.SetText(CsvFromData())));
            AddMenuItems_UnitsWatched(items);
            // The index is passed even when it is negative, that is, for the flag and text columns
            // or no column.
            ContextMenuStrip_Opening?.Invoke(sender, e, new UnitNumberGridEventArgs(cell, hti.ColumnIndex - DataSource_FirstColumnIndex));
        }
        #endregion Data source

        #region Text
        /// <summary>
        /// The table as tab separated text with a header line.
        /// </summary>
        public string CsvFromData() => CsvFromDoubleArray(Names_, true, Units_, NumberWithUnit_, Values_);

        /// <summary>
        /// Columns of values (SI) as tab separated text in their units' standard casts, with a
        /// header line of names (and units) when WithHeader is set.
        /// </summary>
        public static string CsvFromDoubleArray(string[] Names, bool WithHeader, IUnit[] Units, bool NumberWithUnit, double[][] Values)
        {
            StringBuilder sb = new StringBuilder();
            Values = Values ?? new double[0][];
            // Missing units act as plain numbers, and a missing name as an empty header.
            Func<int, IUnit> unit = c => Units != null && c < Units.Length ? Units[c] : null;
            if (WithHeader)
                sb.AppendLine(string.Join("\t", Enumerable.Range(0, Values.Length).Select(c => (Names != null && c < Names.Length ? Names[c] : string.Empty) + (unit(c) != null ? " [" + unit(c).Standard.ShortName + "]" : string.Empty))));
            int rows = Values.Length == 0 ? 0 : Values.Max(vx => vx?.Length ?? 0);
            for (int r = 0; r < rows; r++)
                sb.AppendLine(string.Join("\t", Enumerable.Range(0, Values.Length).Select(c =>
                {
                    double[] v = Values[c];
                    // Missing entries and NaN give empty fields, so every line has one field for
                    // each column.
                    if (v == null || r >= v.Length || double.IsNaN(v[r])) return string.Empty;
                    IUnit u = unit(c);
                    // Plain numbers use the default format. Unit columns use the unit's standard
                    // format, so the decimals chosen with the grid buttons do not apply here.
                    if (u == null) return v[r].ToString(CultureInfo.CurrentCulture);
                    string s = u.Standard.FromSI(v[r]).ToString(u.Standard.Format, CultureInfo.CurrentCulture);
                    return NumberWithUnit ? s + " " + u.Standard.ShortName : s;
                })));
            return sb.ToString();
        }

        /// <summary>
        /// The cells as shown, with the header line first.
        /// </summary>
        public string[][] TableContent
        {
            get
            {
                string[] header = dgv.Columns.Cast<DataGridViewColumn>().Select(cx => cx.HeaderText).ToArray();
                // The text comes from the grid as shown, with null cells as empty strings; flags
                // appear as the bool's text. The placeholder new row is left out.
                return new[] { header }.Concat(dgv.Rows.Cast<DataGridViewRow>().Where(rx => !rx.IsNewRow).Select(rx => rx.Cells.Cast<DataGridViewCell>().Select(cx => cx.Value?.ToString() ?? string.Empty).ToArray())).ToArray();
            }
        }
        #endregion Text

        #region IRecurSerializable
        private const int ClassVersion = 0;
        /// <summary>
        /// Keys are prefix_0 to prefix_2: the version, the decimals, then NumberWithUnit.
        /// SetObjectData reads them in the same order.
        /// </summary>
        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, Decimals_);
            info.AddValue(prefix + 2, NumberWithUnit_);
        }
        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.GetInt32(prefix + 0);
            // Decimals_ is restored before the NumberWithUnit property, whose setter rebuilds the
            // grid, so the rebuild shows the restored decimals.
            Decimals_ = info.GetInt32(prefix + 1);
            NumberWithUnit = info.GetBoolean(prefix + 2);
        }
        #endregion IRecurSerializable
    }
}
