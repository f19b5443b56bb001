using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Read-only table of the public properties of an array of objects of one type: a counter
    /// column, then one column a property (named by the property's display name, so
    /// Rows[i].Cells[DisplayName] finds it), one row an object. Cells hold the values' texts made
    /// by PropertyFormatterFromValue; PropertyFormatterFromString turns such a text back into a
    /// value.
    /// </summary>
    public class PropertyArrayGridWinCtrl : BaseControlLabelled, IRecurSerializable
    {
        #region Constructor
        public PropertyArrayGridWinCtrl() : this(null) { }
        public PropertyArrayGridWinCtrl(ControlArrayWinCtrl LabelCounterControl)
            : base(NewGrid(), LabelCounterControl)
        {
            dgv = (DataGridView)ClientControl;
            dgv.DataError += (s, e) => { e.ThrowException = false; };
            cms_Own = ContextMenuStripNew((s, e) => cms_Opening(s as ContextMenuStrip, e));
            dgv.ContextMenuStrip = cms_Own;
            Label.ContextMenuStrip = cms_Own;
            Size = new Size(300, 200);
        }
        private static DataGridView NewGrid()
        {
            return new DataGridView()
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                ShowCellToolTips = true,
            };
        }
        #endregion Constructor

        #region Controls
        private readonly DataGridView dgv;
        public DataGridView DataGridView => dgv;
        /// <summary>
        /// The first column counts the rows (1, 2, ...).
        /// </summary>
        public int CounterColumnIndex => 0;

        /// <summary>
        /// Grid cell under the mouse.
        /// </summary>
        public DataGridView.HitTestInfo HitTestMouse()
        {
            Point p = dgv.PointToClient(Control.MousePosition);
            return dgv.HitTest(p.X, p.Y);
        }
        /// <summary>
        /// Grid cell at a point given in this control's coordinates.
        /// </summary>
        public DataGridView.HitTestInfo HitTest(Point Point)
        {
            return dgv.HitTest(Point.X - dgv.Left, Point.Y - dgv.Top);
        }
        #endregion Controls

        #region Data
        private Type PropertyType_;
        private object[] PropertyObjArray_ = new object[0];
        private string[] PropertyNames_ = new string[0];

        /// <summary>
        /// Shows the objects (elements of Type) with one column a property of Type.
        /// </summary>
        public void PropertyObjArrayAssign(Type Type, IEnumerable Objects)
        {
            PropertyType_ = Type;
            PropertyNames_ = PropertyGridWinCtrl.PropertyNamesOf(Type);
            PropertyObjArray_ = Objects == null ? new object[0] : Objects.Cast<object>().ToArray();
            UpdateColumns();
            UpdateRows();
        }
        /// <summary>
        /// The shown objects; assigning (an array or ArrayReadOnlyScalar of the shown type) refreshes
        /// the rows.
        /// </summary>
        public IEnumerable PropertyObjArray
        {
            get => (object[])PropertyObjArray_.Clone();
            set
            {
                PropertyObjArray_ = value == null ? new object[0] : value.Cast<object>().ToArray();
                if (PropertyType_ == null && PropertyObjArray_.Length > 0) { PropertyObjArrayAssign(PropertyObjArray_[0].GetType(), PropertyObjArray_); return; }
                UpdateRows();
            }
        }
        /// <summary>
        /// The objects of the selected rows (of any selected cell), in row order, as an array of
        /// the shown type (e.g. ScannerHeader[]).
        /// </summary>
        public Array PropertyObjRowSelected
        {
            get
            {
                var rows = new SortedSet<int>();
                foreach (DataGridViewRow rx in dgv.SelectedRows) rows.Add(rx.Index);
                foreach (DataGridViewCell cx in dgv.SelectedCells) rows.Add(cx.RowIndex);
                var objs = rows.Where(ix => ix >= 0 && ix < PropertyObjArray_.Length).Select(ix => PropertyObjArray_[ix]).ToArray();
                Array a = Array.CreateInstance(PropertyType_ ?? typeof(object), objs.Length);
                for (int i = 0; i < objs.Length; i++) a.SetValue(objs[i], i);
                return a;
            }
        }

        /// <summary>
        /// Text of a value: (type of the object, property name, value) -> text.
        /// </summary>
        public Func<Type, string, object, string> PropertyFormatterFromValue { get; set; } = ClassExtensions.FormatterToString;
        /// <summary>
        /// Value of a text: (type of the value, property name, text) -> value.
        /// </summary>
        public Func<Type, string, string, object> PropertyFormatterFromString { get; set; } = ValueFromString;

        private static object ValueFromString(Type ValueType, string PropertyName, string Text)
        {
            if (ValueType == null || ValueType == typeof(string)) return Text;
            if (Text == null) return null;
            return TypeDescriptor.GetConverter(ValueType).ConvertFromString(Text);
        }

        private void UpdateColumns()
        {
            dgv.Columns.Clear();
            dgv.Columns.Add(new DataGridViewTextBoxColumn() { Name = "#", HeaderText = "#", SortMode = DataGridViewColumnSortMode.NotSortable });
            dgv.Columns[CounterColumnIndex].DefaultCellStyle.BackColor = SystemColors.Control;
            foreach (string nx in PropertyNames_)
            {
                string dn = PropertyType_.GetPropertyDisplayName(nx);
                var col = new DataGridViewTextBoxColumn() { Name = dn, HeaderText = dn, SortMode = DataGridViewColumnSortMode.NotSortable };
                col.HeaderCell.ToolTipText = PropertyGridWinCtrl.Description(PropertyType_, nx);
                dgv.Columns.Add(col);
            }
        }
        private string FormatValue(string PropertyName, object Obj)
        {
            if (Obj == null) return string.Empty;
            object v;
            try { v = PropertyType_.GetPropertyValue(PropertyName, Obj); }
            catch (Exception) { return string.Empty; }
            try { return (PropertyFormatterFromValue ?? ClassExtensions.FormatterToString)(PropertyType_, PropertyName, v) ?? string.Empty; }
            catch (Exception) { return v?.ToString() ?? string.Empty; }
        }
        private void UpdateRows()
        {
            if (PropertyType_ == null) return;
            int first = dgv.FirstDisplayedScrollingRowIndex;
            dgv.SuspendLayout();
            dgv.Rows.Clear();
            for (int r = 0; r < PropertyObjArray_.Length; r++)
            {
                object[] cells = new object[PropertyNames_.Length + 1];
                cells[CounterColumnIndex] = (r + 1).ToString();
                for (int c = 0; c < PropertyNames_.Length; c++) cells[c + 1] = FormatValue(PropertyNames_[c], PropertyObjArray_[r]);
                dgv.Rows.Add(cells);
            }
            dgv.ClearSelection();
            if (first >= 0 && first < dgv.Rows.Count) try { dgv.FirstDisplayedScrollingRowIndex = first; } catch (InvalidOperationException) { }
            dgv.ResumeLayout();
        }

        /// <summary>
        /// The table as tab separated text with a header line.
        /// </summary>
        public string CsvFromTable()
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join("\t", dgv.Columns.Cast<DataGridViewColumn>().Select(cx => cx.HeaderText)));
            foreach (DataGridViewRow rx in dgv.Rows)
                sb.AppendLine(string.Join("\t", rx.Cells.Cast<DataGridViewCell>().Select(cx => cx.Value?.ToString() ?? string.Empty)));
            return sb.ToString();
        }
        #endregion Data

        #region Context menu
        private readonly ContextMenuStrip cms_Own;
        private ContextMenuStrip cms_External;
        private readonly List<ToolStripItem> cms_ItemsAdded = new List<ToolStripItem>();

        /// <summary>
        /// A strip assigned here (possibly shared with other controls) is shown by the grid; the
        /// grid adds its items when it opens over this control.
        /// </summary>
        public override ContextMenuStrip ContextMenuStrip
        {
            get => base.ContextMenuStrip;
            set
            {
                if (cms_External != null) cms_External.Opening -= cms_External_Opening;
                base.ContextMenuStrip = value;
                cms_External = value;
                if (value != null) value.Opening += cms_External_Opening;
                if (dgv != null) dgv.ContextMenuStrip = value ?? cms_Own;
                Label.ContextMenuStrip = value ?? cms_Own;
            }
        }
        private void cms_External_Opening(object sender, CancelEventArgs e)
        {
            var cms = sender as ContextMenuStrip;
            Control src = cms?.SourceControl;
            if (src != null && src != dgv && src != Label && src != this) return;
            cms_Opening(cms, e);
        }
        /// <summary>
        /// Raised while the grid's context menu opens; sender is the ContextMenuStrip.
        /// </summary>
        public event CancelEventHandler ContextMenuStrip_Opening;

        private void cms_Opening(ContextMenuStrip cms, CancelEventArgs e)
        {
            if (cms == null) return;
            foreach (var ix in cms_ItemsAdded) cms.Items.Remove(ix);
            cms_ItemsAdded.Clear();
            var items = new List<ToolStripItem>
            {
                ToolStripMenuItemNew(Resources.Icons.PreDef.DocDouble.ToBitmap(ToolStripMenuItemIconSize), "Copy table", (s, ee) => { try { Clipboard.SetText(CsvFromTable()); } catch (Exception ex) { ExceptionRequest("Copying to the clipboard failed.", ex); } }),
                new ToolStripSeparator(),
            };
            for (int i = 0; i < items.Count; i++) cms.Items.Insert(i, items[i]);
            cms_ItemsAdded.AddRange(items);
            ContextMenuStrip_Opening?.Invoke(cms, e);
            e.Cancel = e.Cancel || cms.Items.Count == 0;
        }
        #endregion Context menu

        #region IRecurSerializable
        private const int ClassVersion = 0;
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, (int)dgv.AutoSizeColumnsMode);
        }
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            if (info.GetValue(prefix + 1, typeof(int)) is int m && Enum.IsDefined(typeof(DataGridViewAutoSizeColumnsMode), m)) dgv.AutoSizeColumnsMode = (DataGridViewAutoSizeColumnsMode)m;
        }
        #endregion IRecurSerializable
    }
}
