/*
 * Edits a private copy of an ImageInfo. UpdateGrid writes the copy into a grid row per channel,
 * two resolution text boxes and a light path list. ReadBack runs on each user edit and parses
 * those fields back into the copy. The UpdateActive flag stops the change events that UpdateGrid
 * itself causes from calling ReadBack. An entry that does not parse keeps the copy's previous
 * value, tints its field and clears ImageInfoValid. ImageInfoDataModified is still raised after
 * every read-back, so listeners check ImageInfoValid. ImageInfo and ImageInfoReset store copies
 * and hand out copies.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Editor of an ImageInfo: a table with one row per colour channel (name, value range and unit
    /// of the pixel values), the resolution in dpi and the light path. An optional client control
    /// (e.g. a check box of the caller) sits below. Every edit that gives a valid ImageInfo raises
    /// ImageInfoDataModified; ImageInfo hands out a copy.
    /// </summary>
    public class ImageInfoWinCtrl : BaseControl
    {
        #region Constructor
        public ImageInfoWinCtrl() : this(true, null) { }
        public ImageInfoWinCtrl(bool ResolutionReadOnly, Control ClientControl)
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
                Dock = DockStyle.Fill,
            };
            // Read-only, because a row's channel is fixed and comes from its Tag, not from this
            // text.
            dgv.Columns.Add(new DataGridViewTextBoxColumn() { Name = ColChannel, HeaderText = "Channel", ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            dgv.Columns.Add(new DataGridViewTextBoxColumn() { Name = ColName, HeaderText = "Name", SortMode = DataGridViewColumnSortMode.NotSortable });
            dgv.Columns.Add(new DataGridViewTextBoxColumn() { Name = ColMin, HeaderText = "Min", SortMode = DataGridViewColumnSortMode.NotSortable });
            dgv.Columns.Add(new DataGridViewTextBoxColumn() { Name = ColMax, HeaderText = "Max", SortMode = DataGridViewColumnSortMode.NotSortable });
            dgv.Columns.Add(new DataGridViewComboBoxColumn() { Name = ColUnit, HeaderText = "Unit", SortMode = DataGridViewColumnSortMode.NotSortable, FlatStyle = FlatStyle.Flat });
            // RowIndex is -1 for header cells, so only data cells trigger a read-back.
            dgv.CellValueChanged += (s, e) => { if (!UpdateActive && e.RowIndex >= 0) ReadBack(); };
            // A combo box cell normally commits only when the cell is left. Committing as soon as
            // it turns dirty raises CellValueChanged at once, so a unit choice takes effect
            // without moving focus.
            dgv.CurrentCellDirtyStateChanged += (s, e) => { if (dgv.IsCurrentCellDirty && dgv.CurrentCell is DataGridViewComboBoxCell) dgv.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Swallows grid data errors, such as a cell value missing from the combo items,
            // instead of letting the grid throw.
            dgv.DataError += (s, e) => { e.ThrowException = false; };

            tb_ResolutionX = new TextBox() { Width = 70, TextAlign = HorizontalAlignment.Right };
            tb_ResolutionY = new TextBox() { Width = 70, TextAlign = HorizontalAlignment.Right };
            cb_LightPath = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
            cb_LightPath.Items.AddRange(Enum.GetNames(typeof(ImageInfo.LightPathModes)));
            tb_ResolutionX.TextChanged += (s, e) => { if (!UpdateActive) ReadBack(); };
            tb_ResolutionY.TextChanged += (s, e) => { if (!UpdateActive) ReadBack(); };
            cb_LightPath.SelectedIndexChanged += (s, e) => { if (!UpdateActive) ReadBack(); };
            fp_Settings = new FlowLayoutPanel() { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(dX) };
            fp_Settings.Controls.Add(new Label() { Text = "Resolution [dpi] x", AutoSize = true, Anchor = AnchorStyles.Left, TextAlign = ContentAlignment.MiddleLeft });
            fp_Settings.Controls.Add(tb_ResolutionX);
            fp_Settings.Controls.Add(new Label() { Text = "y", AutoSize = true, Anchor = AnchorStyles.Left, TextAlign = ContentAlignment.MiddleLeft });
            fp_Settings.Controls.Add(tb_ResolutionY);
            fp_Settings.Controls.Add(new Label() { Text = "Light path", AutoSize = true, Anchor = AnchorStyles.Left, TextAlign = ContentAlignment.MiddleLeft });
            fp_Settings.Controls.Add(cb_LightPath);

            ClientControl_ = ClientControl;
            // The filling grid is added first and the bottom-docked controls after it. Docking
            // runs in reverse z-order, so the bottom-docked controls take their space first, with
            // the client control lowest and the settings panel above it.
            Controls.Add(dgv);
            Controls.Add(fp_Settings);
            if (ClientControl_ != null)
            {
                ClientControl_.Dock = DockStyle.Bottom;
                // A check box or label gets its preferred height plus dY; other client controls
                // keep their own height.
                if (ClientControl_ is CheckBox || ClientControl_ is Label) ClientControl_.Height = ClientControl_.GetPreferredSize(Size.Empty).Height + dY;
                Controls.Add(ClientControl_);
            }
            Size = new Size(420, 220);
            ResumeLayout(true);
            // Set after the controls exist. The ImageInfo assignment comes last because UpdateGrid
            // fills every control, here from a default RGB info.
            this.ResolutionReadOnly = ResolutionReadOnly;
            ImageInfo = new ImageInfo();
        }
        #endregion Constructor

        #region Controls
        private const string ColChannel = "Channel", ColName = "Name", ColMin = "Min", ColMax = "Max", ColUnit = "Unit";
        private readonly DataGridView dgv;
        private readonly TextBox tb_ResolutionX, tb_ResolutionY;
        private readonly ComboBox cb_LightPath;
        private readonly FlowLayoutPanel fp_Settings;
        private readonly Control ClientControl_;

        /// <summary>
        /// The caller's control shown below the editor, or null.
        /// </summary>
        public Control ClientControl => ClientControl_;

        private bool ResolutionReadOnly_;
        public bool ResolutionReadOnly
        {
            get => ResolutionReadOnly_;
            set { ResolutionReadOnly_ = value; tb_ResolutionX.ReadOnly = value; tb_ResolutionY.ReadOnly = value; }
        }

        private IUnitId[] UnitIdAvailable_ = new IUnitId[] { Basics.UnitId.ColorChannel };
        /// <summary>
        /// The units offered for the pixel values; a unit of the ImageInfo not in the list is
        /// offered too.
        /// </summary>
        public IUnitId[] UnitIdAvailable
        {
            // Returns a copy of the array, so changing it has no effect until it is assigned back
            // through the setter, which refills the grid.
            get => (IUnitId[])UnitIdAvailable_.Clone();
            set { UnitIdAvailable_ = value ?? new IUnitId[0]; UpdateGrid(); }
        }
        #endregion Controls

        #region Data
        private ImageInfo ImageInfo_;
        private ImageInfo ImageInfoReset_;
        /// <summary>
        /// True if the edited values are complete numbers (each range min below max).
        /// </summary>
        public bool ImageInfoValid { get; private set; } = true;

        /// <summary>
        /// A copy of the edited image information; assigning shows a copy of it and makes it the
        /// reset value unless ImageInfoReset is assigned afterwards.
        /// </summary>
        public ImageInfo ImageInfo
        {
            get => ImageInfo_ == null ? null : (ImageInfo)ImageInfo_.Clone();
            set
            {
                // Null becomes a default RGB info. The reset copy is taken from the same value and
                // validity starts true. No ImageInfoDataModified is raised here; only user edits
                // and Reset raise it.
                ImageInfo_ = value == null ? new ImageInfo() : (ImageInfo)value.Clone();
                ImageInfoReset_ = (ImageInfo)ImageInfo_.Clone();
                ImageInfoValid = true;
                UpdateGrid();
            }
        }
        /// <summary>
        /// The information Reset returns to.
        /// </summary>
        public ImageInfo ImageInfoReset
        {
            get => ImageInfoReset_ == null ? null : (ImageInfo)ImageInfoReset_.Clone();
            // Null is allowed, and then Reset does nothing.
            set => ImageInfoReset_ = value == null ? null : (ImageInfo)value.Clone();
        }
        /// <summary>
        /// Shows the reset information again (see ImageInfoReset).
        /// </summary>
        public void Reset()
        {
            if (ImageInfoReset_ == null) return;
            ImageInfo_ = (ImageInfo)ImageInfoReset_.Clone();
            ImageInfoValid = true;
            UpdateGrid();
            // Unlike the ImageInfo setter, Reset announces the change, so a dialog's buttons
            // update.
            ImageInfoDataModified?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Raised after an edit or a reset.
        /// </summary>
        public event EventHandler ImageInfoDataModified;

        /// <summary>
        /// The name is both the combo text and the key ReadBack uses to find the unit again.
        /// </summary>
        private static string UnitText(IUnitId u) => u == null ? string.Empty : u.Name;
        private IUnitId[] UnitChoices()
        {
            var l = UnitIdAvailable_.Where(ux => ux != null).ToList();
            if (ImageInfo_ != null)
                foreach (var ux in ImageInfo_.UnitId.ToObjectArray())
                    if (ux != null && !l.Any(lx => lx.SameAs(ux))) l.Add(ux);
            return l.ToArray();
        }

        private bool UpdateActive = false;
        private void UpdateGrid()
        {
            if (dgv == null || ImageInfo_ == null) return;
            UpdateActive = true;
            try
            {
                var units = UnitChoices();
                var colUnit = (DataGridViewComboBoxColumn)dgv.Columns[ColUnit];
                colUnit.Items.Clear();
                // Only distinct names are offered, so two units with one name appear once.
                // ReadBack then maps that name to the first unit in the choices that has it.
                colUnit.Items.AddRange(units.Select(UnitText).Distinct().Cast<object>().ToArray());
                dgv.Rows.Clear();
                // Rows follow the keys of the Name map. A channel missing from Range or UnitId
                // gets empty cells.
                foreach (ColorChannel ccx in ImageInfo_.Name.ToIndexArray())
                {
                    IRangeScalar r = ImageInfo_.Range.Contains(ccx) ? ImageInfo_.Range[ccx] : null;
                    IUnitId u = ImageInfo_.UnitId.Contains(ccx) ? ImageInfo_.UnitId[ccx] : null;
                    int i = dgv.Rows.Add(ColorChannelExtensions.DisplayNameOf(ccx), ImageInfo_.Name[ccx],
                        r == null ? string.Empty : r.Min.ToString("G6", CultureInfo.CurrentCulture),
                        r == null ? string.Empty : r.Max.ToString("G6", CultureInfo.CurrentCulture),
                        u == null ? null : UnitText(u));
                    // The Tag keeps the channel key for ReadBack; rows without a ColorChannel tag
                    // are skipped there.
                    dgv.Rows[i].Tag = ccx;
                    dgv.Rows[i].Cells[ColChannel].Style.ForeColor = ccx.ToColor();
                }
                // Six significant digits in the current culture, the same culture TryNumber parses
                // with: 300 shows as "300" and 0.123456789 as "0.123457".
                tb_ResolutionX.Text = ImageInfo_.Resolution.X.ToString("G6", CultureInfo.CurrentCulture);
                tb_ResolutionY.Text = ImageInfo_.Resolution.Y.ToString("G6", CultureInfo.CurrentCulture);
                cb_LightPath.SelectedItem = ImageInfo_.LightPathMode.ToString();
            }
            finally { UpdateActive = false; }
        }

        private static bool TryNumber(object Cell, out double Value)
        {
            // A null cell becomes an empty string and fails to parse. NumberStyles.Float takes a
            // sign, a decimal point, an exponent and surrounding spaces but no group separators,
            // so in en-US "1e3" parses and "1,000" does not.
            return double.TryParse((Cell as string ?? Cell?.ToString() ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out Value);
        }

        /// <summary>
        /// Reads the cells into the edited information; invalid entries leave ImageInfoValid false.
        /// </summary>
        private void ReadBack()
        {
            if (ImageInfo_ == null) return;
            bool valid = true;
            var units = UnitChoices();
            foreach (DataGridViewRow rx in dgv.Rows)
            {
                if (!(rx.Tag is ColorChannel ccx)) continue;
                // The name is taken as it is, and an empty cell gives an empty name.
                ImageInfo_.Name[ccx] = rx.Cells[ColName].Value as string ?? string.Empty;
                bool okMin = TryNumber(rx.Cells[ColMin].Value, out double min), okMax = TryNumber(rx.Cells[ColMax].Value, out double max);
                // Both numbers must parse with min below max. Min 1 and max 0 tint both cells,
                // keep the previous range and make the whole info invalid.
                bool ok = okMin && okMax && min < max;
                rx.Cells[ColMin].Style.BackColor = ok ? Color.Empty : Color.MistyRose;
                rx.Cells[ColMax].Style.BackColor = ok ? Color.Empty : Color.MistyRose;
                if (ok) ImageInfo_.Range[ccx] = new RangeScalar(min, max);
                valid &= ok;
                string un = rx.Cells[ColUnit].Value as string;
                // A cell value that matches no offered name, null included, leaves the channel's
                // unit unchanged.
                IUnitId u = units.FirstOrDefault(ux => UnitText(ux) == un);
                if (u != null) ImageInfo_.UnitId[ccx] = u;
            }
            // Both resolutions must be positive numbers. Otherwise both boxes keep their tint
            // rules and the previous resolution stays.
            bool okX = TryNumber(tb_ResolutionX.Text, out double x) && x > 0, okY = TryNumber(tb_ResolutionY.Text, out double y) && y > 0;
            tb_ResolutionX.BackColor = okX ? SystemColors.Window : Color.MistyRose;
            tb_ResolutionY.BackColor = okY ? SystemColors.Window : Color.MistyRose;
            if (okX && okY) ImageInfo_.Resolution = new PointF((float)x, (float)y);
            valid &= okX && okY;
            // The list items are the enum names themselves, so they parse back to the mode
            // directly.
            if (cb_LightPath.SelectedItem is string lp && Enum.TryParse(lp, out ImageInfo.LightPathModes lpm)) ImageInfo_.LightPathMode = lpm;
            ImageInfoValid = valid;
            // Raised after every read-back, valid or not.
            ImageInfoDataModified?.Invoke(this, EventArgs.Empty);
        }
        #endregion Data
    }
}
