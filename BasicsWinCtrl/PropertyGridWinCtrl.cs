using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Editor of the public properties of one object: a labelled grid with one row per property,
    /// the display name in the first column and the value as text in the second. Values are shown
    /// through PropertyFormatterFromValue; an edited text is written back with the property's type
    /// converter (Basics.ClassExtensions.SetPropertyValue). Read-only properties (no setter or
    /// ReadOnly(true)) are not editable; Browsable(false) properties are not shown.
    /// </summary>
    public class PropertyGridWinCtrl : BaseControlLabelled, IRecurSerializable
    {
        #region Types
        /// <summary>
        /// Asks for the tool tip text of a cell; the handler may change ToolTipText.
        /// </summary>
        public class ToolTipChangingEventArgs : EventArgs
        {
            public ToolTipChangingEventArgs(DataGridViewCell Cell, string ToolTipText) { this.Cell = Cell; this.ToolTipText = ToolTipText; }
            public DataGridViewCell Cell { get; }
            public string ToolTipText { get; set; }
        }
        #endregion Types

        #region Constructor
        public PropertyGridWinCtrl() : this(null) { }
        public PropertyGridWinCtrl(ControlArrayWinCtrl LabelCounterControl)
            : base(NewGrid(), LabelCounterControl)
        {
            dgv = (DataGridView)ClientControl;
            dgv.Columns.Add(new DataGridViewTextBoxColumn() { Name = "Property", HeaderText = "Property", ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, FillWeight = 40 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn() { Name = "Value", HeaderText = "Value", SortMode = DataGridViewColumnSortMode.NotSortable, FillWeight = 60 });
            dgv.Columns[0].DefaultCellStyle.BackColor = SystemColors.Control;
            dgv.CellValueChanged += dgv_CellValueChanged;
            dgv.CellBeginEdit += (s, e) => { if (e.RowIndex < 0 || e.RowIndex >= PropertyReadOnly_.Length || PropertyReadOnly_[e.RowIndex] || e.ColumnIndex != PropertyValueColumnIndex) e.Cancel = true; };
            dgv.DataError += (s, e) => { e.ThrowException = false; };
            dgv.DragEnter += (s, e) => OnDragEnter(e);
            dgv.DragOver += (s, e) => OnDragOver(e);
            dgv.DragDrop += (s, e) => OnDragDrop(e);
            dgv.DragLeave += (s, e) => OnDragLeave(e);
            cms_Own = ContextMenuStripNew((s, e) => cms_Opening(s as ContextMenuStrip, e));
            dgv.ContextMenuStrip = cms_Own;
            Label.ContextMenuStrip = cms_Own;
            Size = new Size(250, 200);
        }
        private static DataGridView NewGrid()
        {
            return new DataGridView()
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                ColumnHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EditMode = DataGridViewEditMode.EditOnEnter,
                ShowCellToolTips = true,
            };
        }
        #endregion Constructor

        #region Controls
        private readonly DataGridView dgv;
        public DataGridView DataGridView => dgv;
        public int PropertyNameColumnIndex => 0;
        public int PropertyValueColumnIndex => 1;

        public override bool AllowDrop
        {
            get => base.AllowDrop;
            set { base.AllowDrop = value; if (dgv != null) dgv.AllowDrop = value; }
        }

        /// <summary>
        /// Grid cell under the mouse.
        /// </summary>
        public DataGridView.HitTestInfo HitTestMouse()
        {
            Point p = dgv.PointToClient(Control.MousePosition);
            return dgv.HitTest(p.X, p.Y);
        }
        #endregion Controls

        #region Properties shown
        private Type PropertyType_;
        private object PropertyObj_;
        private string[] PropertyNames_ = new string[0];
        private bool[] PropertyReadOnly_ = new bool[0];

        /// <summary>
        /// Names of the shown properties, one a row.
        /// </summary>
        public string[] PropertyNames => (string[])PropertyNames_.Clone();
        /// <summary>
        /// Read-only flag of each row.
        /// </summary>
        public bool[] PropertyReadOnly => (bool[])PropertyReadOnly_.Clone();
        /// <summary>
        /// Row of the property, -1 if it is not shown.
        /// </summary>
        public int PropertyRowIndex(string PropertyName) => Array.IndexOf(PropertyNames_, PropertyName);

        /// <summary>
        /// Shows the properties of Type, with the values of Obj (null: empty values).
        /// </summary>
        public void PropertyObjAssign(Type Type, object Obj)
        {
            PropertyType_ = Type ?? Obj?.GetType();
            PropertyNames_ = PropertyNamesOf(PropertyType_);
            PropertyReadOnly_ = PropertyNames_.Select(nx => PropertyType_.GetPropertyReadOnlyFlag(true, nx)).ToArray();
            PropertyObj_ = Obj;
            UpdateGrid();
        }
        /// <summary>
        /// The edited object (the same instance, edits are written into it). Assigning an object of
        /// another type than the shown one shows that type's properties.
        /// </summary>
        public object PropertyObj
        {
            get => PropertyObj_;
            set
            {
                if (value != null && (PropertyType_ == null || !PropertyType_.IsInstanceOfType(value))) { PropertyObjAssign(value.GetType(), value); return; }
                PropertyObj_ = value;
                UpdateValues();
                PropertyObjChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Raised after a new object was assigned.
        /// </summary>
        public event EventHandler PropertyObjChanged;
        /// <summary>
        /// Raised after an edit was written into the object.
        /// </summary>
        public event EventHandler PropertyValueChanged;
        /// <summary>
        /// Tool tip text of each cell, asked when the rows are built.
        /// </summary>
        public event EventHandler<ToolTipChangingEventArgs> ToolTipChanging;

        /// <summary>
        /// Text of a value: (type of the object, property name, value) -> text.
        /// </summary>
        public Func<Type, string, object, string> PropertyFormatterFromValue { get; set; } = ClassExtensions.FormatterToString;
        /// <summary>
        /// Public readable instance properties of the type in declaration order, without those
        /// marked Browsable(false) and without indexers.
        /// </summary>
        internal static string[] PropertyNamesOf(Type Type)
        {
            if (Type == null) return new string[0];
            return Type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(px => px.CanRead && px.GetGetMethod() != null && px.GetIndexParameters().Length == 0)
                .Where(px => !(Attribute.GetCustomAttribute(px, typeof(BrowsableAttribute), true) is BrowsableAttribute ba) || ba.Browsable)
                .OrderBy(px => px.MetadataToken)
                .Select(px => px.Name).Distinct().ToArray();
        }

        private string FormatValue(string PropertyName)
        {
            if (PropertyObj_ == null || PropertyType_ == null) return string.Empty;
            object v;
            try { v = PropertyType_.GetPropertyValue(PropertyName, PropertyObj_); }
            catch (Exception) { return string.Empty; }
            try { return (PropertyFormatterFromValue ?? ClassExtensions.FormatterToString)(PropertyType_, PropertyName, v) ?? string.Empty; }
            catch (Exception) { return v?.ToString() ?? string.Empty; }
        }

        private bool UpdateActive = false;
        private void UpdateGrid()
        {
            UpdateActive = true;
            try
            {
                dgv.Rows.Clear();
                for (int i = 0; i < PropertyNames_.Length; i++)
                {
                    string n = PropertyNames_[i];
                    int r = dgv.Rows.Add(PropertyType_.GetPropertyDisplayName(n), FormatValue(n));
                    DataGridViewRow row = dgv.Rows[r];
                    row.Cells[PropertyValueColumnIndex].ReadOnly = PropertyReadOnly_[i];
                    if (PropertyReadOnly_[i]) row.Cells[PropertyValueColumnIndex].Style.ForeColor = SystemColors.GrayText;
                    string desc = Description(PropertyType_, n);
                    foreach (DataGridViewCell cx in row.Cells)
                    {
                        var args = new ToolTipChangingEventArgs(cx, desc);
                        ToolTipChanging?.Invoke(this, args);
                        cx.ToolTipText = args.ToolTipText ?? string.Empty;
                    }
                }
            }
            finally { UpdateActive = false; }
        }
        private void UpdateValues()
        {
            if (dgv.Rows.Count != PropertyNames_.Length) { UpdateGrid(); return; }
            UpdateActive = true;
            try
            {
                for (int i = 0; i < PropertyNames_.Length; i++) dgv.Rows[i].Cells[PropertyValueColumnIndex].Value = FormatValue(PropertyNames_[i]);
            }
            finally { UpdateActive = false; }
        }
        internal static string Description(Type Type, string PropertyName)
        {
            PropertyInfo pi = Type?.GetProperty(PropertyName, BindingFlags.Instance | BindingFlags.Public);
            return pi != null && Attribute.GetCustomAttribute(pi, typeof(DescriptionAttribute), true) is DescriptionAttribute da ? da.Description : string.Empty;
        }

        private void dgv_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (UpdateActive || e.RowIndex < 0 || e.RowIndex >= PropertyNames_.Length || e.ColumnIndex != PropertyValueColumnIndex) return;
            string n = PropertyNames_[e.RowIndex];
            if (PropertyObj_ == null || PropertyReadOnly_[e.RowIndex]) { UpdateValues(); return; }
            try
            {
                PropertyType_.SetPropertyValue(n, dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value as string ?? string.Empty, PropertyObj_);
                PropertyValueChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                ExceptionRequest("'" + PropertyType_.GetPropertyDisplayName(n) + "': value not accepted.", ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex);
            }
            // Shows the value as the object has it now (also after a refused edit).
            BeginInvokeSafe(UpdateValues);
        }
        private void BeginInvokeSafe(Action Action)
        {
            if (IsHandleCreated) BeginInvoke(Action); else Action();
        }

        /// <summary>
        /// The shown properties as tab separated text, name and value a line.
        /// </summary>
        public string CsvFromProperties()
        {
            var sb = new StringBuilder();
            foreach (DataGridViewRow rx in dgv.Rows)
                sb.AppendLine(rx.Cells[PropertyNameColumnIndex].Value + "\t" + rx.Cells[PropertyValueColumnIndex].Value);
            return sb.ToString();
        }
        #endregion Properties shown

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
                ToolStripMenuItemNew(Resources.Icons.PreDef.DocDouble.ToBitmap(ToolStripMenuItemIconSize), "Copy", (s, ee) => { try { Clipboard.SetText(CsvFromProperties()); } catch (Exception ex) { ExceptionRequest("Copying to the clipboard failed.", ex); } }),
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
            info.AddValue(prefix + 1, dgv.Columns[PropertyNameColumnIndex].FillWeight);
            info.AddValue(prefix + 2, dgv.Columns[PropertyValueColumnIndex].FillWeight);
        }
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            if (info.GetValue(prefix + 1, typeof(float)) is float w1 && w1 > 0) dgv.Columns[PropertyNameColumnIndex].FillWeight = w1;
            if (info.GetValue(prefix + 2, typeof(float)) is float w2 && w2 > 0) dgv.Columns[PropertyValueColumnIndex].FillWeight = w2;
        }
        #endregion IRecurSerializable
    }
}
