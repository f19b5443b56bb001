/*
 * Shows a data source in a DataGridView wrapped with a label, and converts between text and
 * tables. Setting DataSource rebinds the grid, makes every generated column unsortable and raises
 * DataSourceChanged. The grid's context menu gets a "Copy table" item that puts CsvFromTable on
 * the clipboard, and the opening is then passed on to ContextMenuStrip_Opening. The static helpers
 * chain: StringArrayToStringMatrix squares ragged rows into a matrix, and DataTableFromString
 * turns that matrix into string columns ready to assign as DataSource. Only the columns auto-size
 * mode is saved and restored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A labelled DataGridView showing a DataSource (typically a DataTable made from text by
    /// DataTableFromString). Its context menu offers "Copy table" (tab separated text) and raises
    /// ContextMenuStrip_Opening with the strip as sender.
    /// </summary>
    public class DataGridViewWinCtrl : BaseControl, IRecurSerializable
    {
        #region Constructor
        public DataGridViewWinCtrl()
        {
            // The grid is read-only in shape: no rows can be added or deleted and there are no row
            // headers, so it shows exactly the source's rows.
            dgv = new DataGridView()
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                ShowCellToolTips = true,
            };
            // With ThrowException false, a value the grid cannot format or parse raises no
            // exception from the error event.
            dgv.DataError += (s, e) => { e.ThrowException = false; };
            bcl_Grid = new BaseControlLabelled(dgv) { Dock = DockStyle.Fill };
            Controls.Add(bcl_Grid);
            // cms_Opening runs each time the menu opens.
            cms_Own = ContextMenuStripNew(cms_Opening);
            dgv.ContextMenuStrip = cms_Own;
            Size = new Size(250, 150);
        }
        #endregion Constructor

        #region Controls
        private readonly DataGridView dgv;
        private readonly BaseControlLabelled bcl_Grid;
        private readonly ContextMenuStrip cms_Own;

        public DataGridView DataGridView => dgv;
        public Label Label => bcl_Grid.Label;

        public DataGridViewAutoSizeColumnsMode DataGridViewColumnsMode
        {
            get => dgv.AutoSizeColumnsMode;
            set => dgv.AutoSizeColumnsMode = value;
        }

        private bool BackColorUsedForGridBackgroundColor_ = false;
        /// <summary>
        /// The grid's empty area takes this control's back colour.
        /// </summary>
        public bool BackColorUsedForGridBackgroundColor
        {
            get => BackColorUsedForGridBackgroundColor_;
            set { BackColorUsedForGridBackgroundColor_ = value; UpdateColor(); }
        }
        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            UpdateColor();
        }
        private void UpdateColor()
        {
            // Base constructors run before this constructor assigns dgv, so a BackColorChanged
            // raised that early finds the field still null.
            if (dgv == null) return;
            // When the option is off, the grid gets SystemColors.AppWorkspace, the DataGridView
            // default.
            dgv.BackgroundColor = BackColorUsedForGridBackgroundColor_ ? BackColor : SystemColors.AppWorkspace;
        }

        /// <summary>
        /// The shown data (a DataTable, an array, ...); null empties the grid.
        /// </summary>
        public object DataSource
        {
            get => dgv.DataSource;
            set
            {
                dgv.DataSource = value;
                // Columns are generated anew on each binding, so the sort mode is set again every
                // time; unsortable columns keep the rows in source order, which CsvFromTable then
                // follows.
                foreach (DataGridViewColumn cx in dgv.Columns) cx.SortMode = DataGridViewColumnSortMode.NotSortable;
                DataSourceChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler DataSourceChanged;
        #endregion Controls

        #region Context menu
        /// <summary>
        /// Raised while the grid's context menu opens; sender is the ContextMenuStrip.
        /// </summary>
        public event CancelEventHandler ContextMenuStrip_Opening;

        private void cms_Opening(object sender, CancelEventArgs e)
        {
            var items = (sender as ContextMenuStrip).Items;
            items.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DocDouble.ToBitmap(ToolStripMenuItemIconSize), "Copy table", (s, ee) =>
            {
                // Clipboard.SetText throws on an empty text or a busy clipboard; either case goes
                // to ExceptionRequest.
                try { Clipboard.SetText(CsvFromTable()); }
                catch (Exception ex) { ExceptionRequest("Copying to the clipboard failed.", ex); }
            }));
            // The owner's handler runs after the item is added, so it can add its own items or
            // cancel the opening through e.
            ContextMenuStrip_Opening?.Invoke(sender, e);
        }

        /// <summary>
        /// The grid as tab separated text, header line first.
        /// </summary>
        public string CsvFromTable()
        {
            var sb = new StringBuilder();
            // The header line is written only while headers are shown; with hidden headers only
            // data lines come out.
            if (dgv.ColumnHeadersVisible) sb.AppendLine(string.Join("\t", dgv.Columns.Cast<DataGridViewColumn>().Select(cx => cx.HeaderText)));
            foreach (DataGridViewRow rx in dgv.Rows)
            {
                // Skips the placeholder row, which cannot appear while AllowUserToAddRows is
                // false.
                if (rx.IsNewRow) continue;
                // FormattedValue is the text as displayed; a null becomes an empty field, so a row
                // "a", null gives "a\t".
                sb.AppendLine(string.Join("\t", rx.Cells.Cast<DataGridViewCell>().Select(cx => cx.FormattedValue?.ToString() ?? string.Empty)));
            }
            return sb.ToString();
        }
        #endregion Context menu

        #region Text tables
        /// <summary>
        /// Rows of texts to a matrix [row, column]; short rows are padded with empty texts.
        /// </summary>
        public static string[,] StringArrayToStringMatrix(string[][] Rows)
        {
            Rows = Rows ?? new string[0][];
            // The column count is the length of the longest row, and null rows count as 0.
            // Example: {"a","b"} and {"c"} give a 2 x 2 matrix with m[1,1] empty.
            int cols = Rows.Length == 0 ? 0 : Rows.Max(rx => rx?.Length ?? 0);
            var m = new string[Rows.Length, cols];
            for (int r = 0; r < Rows.Length; r++)
                for (int c = 0; c < cols; c++)
                    m[r, c] = Rows[r] != null && c < Rows[r].Length ? Rows[r][c] ?? string.Empty : string.Empty;
            return m;
        }
        /// <summary>
        /// A DataTable of text columns from a matrix [row, column]; with FirstRowIsHeader the first
        /// row names the columns (made unique), otherwise they are named "1", "2", ...
        /// </summary>
        public static DataTable DataTableFromString(string[,] Matrix, bool FirstRowIsHeader)
        {
            var dt = new DataTable();
            if (Matrix == null) return dt;
            int rows = Matrix.GetLength(0), cols = Matrix.GetLength(1);
            var used = new HashSet<string>();
            for (int c = 0; c < cols; c++)
            {
                // An empty or missing header text falls back to the 1-based column number.
                string n = FirstRowIsHeader && rows > 0 ? Matrix[0, c] : null;
                if (string.IsNullOrEmpty(n)) n = (c + 1).ToString();
                string u = n;
                // A duplicate name gets " (2)", " (3)", ... until the name is unused. Example:
                // headers "x", "x", "" become the columns "x", "x (2)" and "3", with the captions
                // "x", "x" and "3".
                for (int k = 2; used.Contains(u); k++) u = n + " (" + k + ")";
                used.Add(u);
                dt.Columns.Add(new DataColumn(u, typeof(string)) { Caption = n });
            }
            // With a header row, the first matrix row is not added as data.
            for (int r = FirstRowIsHeader ? 1 : 0; r < rows; r++)
            {
                var row = dt.NewRow();
                for (int c = 0; c < cols; c++) row[c] = Matrix[r, c] ?? string.Empty;
                dt.Rows.Add(row);
            }
            return dt;
        }
        #endregion Text tables

        #region IRecurSerializable
        private const int ClassVersion = 0;
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // Key _0 holds the version and key _1 holds the mode as an int.
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, (int)dgv.AutoSizeColumnsMode);
        }
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // The version is not read; a missing value, a non-int value or a value outside the
            // enum leaves the current mode.
            if (info.GetValue(prefix + 1, typeof(int)) is int m && Enum.IsDefined(typeof(DataGridViewAutoSizeColumnsMode), m)) dgv.AutoSizeColumnsMode = (DataGridViewAutoSizeColumnsMode)m;
        }
        #endregion IRecurSerializable
    }
}
