/*
 * Shows the names and values of an IParameterizedObject in a two-column DataGridView inside a
 * labelled panel, with an optional line above it that holds the object's ToString text. Setting
 * Data or Decimals rebuilds the rows through UpdateGrid, which also copies the values into
 * ParameterValuesEdited_. Cell edits change only that copy, and the "Copy parameters" menu entry
 * puts the copy on the clipboard. UpdateActive keeps the grid's own writes from being taken as
 * user edits. While SizeAutoAdapt is on, UpdateSize sets the height to fit all rows. Only
 * ShowObjReference and Decimals are serialized.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Basics;
using Numerics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Labelled table of the parameters of a parameterized object (e.g. a fitted function): one
    /// row a parameter with its name and value. With ShowObjReference a line above the table names
    /// the object. IParameterizedObject has no setter of its values, so an edit (ReadOnly false)
    /// is only kept for the copied parameters; the object is left as it is.
    /// </summary>
    public class ParameterizedObjectGridWinCtrl : BaseControl, IRecurSerializable
    {
        #region Constructor
        public ParameterizedObjectGridWinCtrl()
        {
            SuspendLayout();
            dgv = new DataGridView()
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
            };
            dgv.Columns.Add(new DataGridViewTextBoxColumn() { Name = "Parameter", HeaderText = "Parameter", ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, FillWeight = 40 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn() { Name = "Value", HeaderText = "Value", SortMode = DataGridViewColumnSortMode.NotSortable, FillWeight = 60 });
            dgv.Columns[1].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dgv.CellValueChanged += dgv_CellValueChanged;
            // Setting ThrowException false keeps a cell data error from being thrown; bad text is
            // dealt with in dgv_CellValueChanged.
            dgv.DataError += (s, e) => { e.ThrowException = false; };
            lb_ObjReference = new Label() { Dock = DockStyle.Top, AutoSize = false, AutoEllipsis = true, Visible = false };
            panel = new Panel() { Dock = DockStyle.Fill };
            dgv.Dock = DockStyle.Fill;
            panel.Controls.Add(dgv);
            // Added after dgv, so the Top-docked label is docked first (WinForms docks the last
            // added control first) and dgv fills what is left.
            panel.Controls.Add(lb_ObjReference);
            bcl_Grid = new BaseControlLabelled(panel) { Dock = DockStyle.Fill };
            Controls.Add(bcl_Grid);
            dgv.ContextMenuStrip = ContextMenuStripNew(cms_Opening);
            Size = new Size(200, 120);
            ResumeLayout(true);
            UpdateSize();
        }
        #endregion Constructor

        #region Controls
        private readonly DataGridView dgv;
        private readonly Label lb_ObjReference;
        private readonly Panel panel;
        private readonly BaseControlLabelled bcl_Grid;

        public Label Label => bcl_Grid.Label;

        private bool ReadOnly_ = true;
        public bool ReadOnly
        {
            get => ReadOnly_;
            set
            {
                if (ReadOnly_ == value) return;
                ReadOnly_ = value;
                dgv.ReadOnly = value;
                // Set again after dgv.ReadOnly changes, so that at most the Value column becomes
                // editable.
                dgv.Columns[0].ReadOnly = true;
                ReadOnlyChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ReadOnlyChanged;

        private bool ShowObjReference_ = true;
        /// <summary>
        /// A line above the table names the object.
        /// </summary>
        public bool ShowObjReference
        {
            get => ShowObjReference_;
            set { ShowObjReference_ = value; UpdateObjReference(); UpdateSize(); }
        }

        private bool SizeAutoAdapt_ = true;
        /// <summary>
        /// The height follows the number of parameters (HeightAllRowsVisible).
        /// </summary>
        public override bool SizeAutoAdapt
        {
            get => SizeAutoAdapt_;
            set { SizeAutoAdapt_ = value; UpdateSize(); }
        }
        private void UpdateSize()
        {
            // The null check covers calls made before the constructor has created dgv.
            if (SizeAutoAdapt_ && dgv != null) Height = HeightAllRowsVisible();
        }
        /// <summary>
        /// Height that shows the label, the reference line, the header and all rows.
        /// </summary>
        public int HeightAllRowsVisible()
        {
            // With no rows, one template row height is still reserved. The last term, Height minus
            // ClientSize.Height, adds this control's own border. E.g. label 20, no reference line,
            // header 23, three rows of 22, BorderSize 1 and no own border: 20 + 23 + 66 + 2 + 4 =
            // 115.
            int h = bcl_Grid.LabelRowHeight + (lb_ObjReference.Visible ? lb_ObjReference.Height : 0);
            h += dgv.ColumnHeadersVisible ? dgv.ColumnHeadersHeight : 0;
            h += dgv.Rows.Cast<DataGridViewRow>().Sum(rx => rx.Height);
            if (dgv.Rows.Count == 0) h += dgv.RowTemplate.Height;
            return h + 2 * SystemInformation.BorderSize.Height + 4 + (Height - ClientSize.Height);
        }
        #endregion Controls

        #region Data
        private IParameterizedObject Data_;
        /// <summary>
        /// The shown object; null empties the table.
        /// </summary>
        public IParameterizedObject Data
        {
            get => Data_;
            set
            {
                Data_ = value;
                UpdateGrid();
                DataChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler DataChanged;

        private int Decimals_ = -1;
        /// <summary>
        /// Digits after the decimal point of the values, -1 for 6 significant digits.
        /// </summary>
        public int Decimals
        {
            get => Decimals_;
            set { Decimals_ = value; UpdateGrid(); }
        }
        /// <summary>
        /// Decimals 2 turns 3.14159 into "3.14"; -1 turns 1234567.8 into "1.23457E+06". Both use
        /// the current culture's decimal separator.
        /// </summary>
        private string Format(double v) => Decimals_ >= 0 ? v.ToString("F" + Decimals_, CultureInfo.CurrentCulture) : v.ToString("G6", CultureInfo.CurrentCulture);

        /// <summary>
        /// The values as edited in the table (the object's values unless ReadOnly was cleared and
        /// the user edited them).
        /// </summary>
        private double[] ParameterValuesEdited_ = new double[0];

        private bool UpdateActive = false;
        private void UpdateGrid()
        {
            UpdateActive = true;
            try
            {
                dgv.Rows.Clear();
                // The row count is the longer of the two arrays: missing names read "p" plus the
                // index and missing values are left empty. E.g. names a, b with three values give
                // rows a, b, p2.
                string[] names = Data_?.ParameterNames ?? new string[0];
                double[] values = Data_?.ParameterValues ?? new double[0];
                // Cloned so that edits never write into the array that ParameterValues returned.
                ParameterValuesEdited_ = (double[])values.Clone();
                for (int i = 0; i < Math.Max(names.Length, values.Length); i++)
                    dgv.Rows.Add(i < names.Length ? names[i] : "p" + i, i < values.Length ? Format(values[i]) : string.Empty);
                UpdateObjReference();
            }
            finally { UpdateActive = false; }
            UpdateSize();
        }
        private void UpdateObjReference()
        {
            lb_ObjReference.Visible = ShowObjReference_ && Data_ != null;
            lb_ObjReference.Text = Data_ == null ? string.Empty : Data_.ToString();
            lb_ObjReference.Height = lb_ObjReference.PreferredHeight;
            ToolTip.SetToolTip(lb_ObjReference, lb_ObjReference.Text);
        }
        private void dgv_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Writes made by UpdateGrid or by this handler itself are skipped, and so are rows
            // past the value count, which come from surplus names.
            if (UpdateActive || e.RowIndex < 0 || e.RowIndex >= ParameterValuesEdited_.Length || e.ColumnIndex != 1) return;
            string t = dgv.Rows[e.RowIndex].Cells[1].Value as string;
            // Unparsable text keeps the previous value, and the cell is then rewritten in display
            // format either way. With Decimals -1, typing " 2.5 " shows "2.5" and "abc" brings
            // back the old number. UpdateActive stops this rewrite from calling the handler again.
            if (double.TryParse((t ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double v))
                ParameterValuesEdited_[e.RowIndex] = v;
            UpdateActive = true;
            try { dgv.Rows[e.RowIndex].Cells[1].Value = Format(ParameterValuesEdited_[e.RowIndex]); }
            finally { UpdateActive = false; }
        }

        /// <summary>
        /// The parameters as tab separated text, name and value a line.
        /// </summary>
        public string CsvFromData()
        {
            var sb = new StringBuilder();
            string[] names = Data_?.ParameterNames ?? new string[0];
            for (int i = 0; i < ParameterValuesEdited_.Length; i++)
                sb.AppendLine((i < names.Length ? names[i] : "p" + i) + "\t" + ParameterValuesEdited_[i].ToString("R", CultureInfo.CurrentCulture));
            return sb.ToString();
        }
        #endregion Data

        #region Context menu
        /// <summary>
        /// Raised while the table's context menu opens; sender is the ContextMenuStrip.
        /// </summary>
        public event CancelEventHandler ContextMenuStrip_Opening;
        private void cms_Opening(object sender, CancelEventArgs e)
        {
            var items = (sender as ContextMenuStrip).Items;
            var copy = ToolStripMenuItemNew(Resources.Icons.PreDef.DocDouble.ToBitmap(ToolStripMenuItemIconSize), "Copy parameters", (s, ee) =>
            {
                try { Clipboard.SetText(CsvFromData()); }
                catch (Exception ex) { ExceptionRequest("Copying to the clipboard failed.", ex); }
            });
            // Disabled while no object is shown, when there would be no parameter lines to copy.
            copy.Enabled = Data_ != null;
            items.Add(copy);
            items.Add(ToolStripMenuItemNew("Show object name", (s, ee) => ShowObjReference = !ShowObjReference, ShowObjReference));
            // Subscribers get the same sender and CancelEventArgs, so they can add their own items
            // or cancel the opening.
            ContextMenuStrip_Opening?.Invoke(sender, e);
        }
        #endregion Context menu

        #region IRecurSerializable
        private const int ClassVersion = 0;
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Keys are prefix_0 for the class version, prefix_1 for ShowObjReference and prefix_2
            // for Decimals; prefix "grid" gives "grid_1" and so on.
            prefix += "_";
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, ShowObjReference_);
            info.AddValue(prefix + 2, Decimals_);
        }
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // The version key is not read. An entry that is not a bool or an int leaves its
            // property unchanged, and setting through the properties refreshes the reference line
            // and the rows.
            if (info.GetValue(prefix + 1, typeof(bool)) is bool b) ShowObjReference = b;
            if (info.GetValue(prefix + 2, typeof(int)) is int d) Decimals = d;
        }
        #endregion IRecurSerializable
    }
}
