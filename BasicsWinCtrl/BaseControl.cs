using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Base of the program's controls: a UserControl that passes its exceptions and status
    /// messages up to its parent and finally to the host form, hands on the host form's main menu
    /// strip, and builds the menu items the controls fill their context menus with.
    /// </summary>
    public class BaseControl : UserControl, IExceptionRequester, IProgressReporter
    {
        #region Static settings
        /// <summary>
        /// Flavour of the program, set by the start before the first control is created.
        /// </summary>
        public static StartupMode StartupMode { get; set; } = StartupMode.None;

        public static IconSize ToolStripMenuItemIconSize { get; set; } = IconSize.Size16;
        public static IconSize ToolStripBarIconSize { get; set; } = IconSize.Size16;
        public static IconSize ComboBoxItemIconSize { get; set; } = IconSize.Size16;
        public static Padding ButtonImagePadding { get; set; } = new Padding(2);
        public static Padding ComboBoxImagePadding { get; set; } = new Padding(1);
        /// <summary>
        /// Offset from the mouse position at which a context menu opened by a button click shows.
        /// </summary>
        public static Size ContextMenuStripOffset { get; set; } = new Size(-8, -8);

        /// <summary>
        /// Folder of the program's executable.
        /// </summary>
        public static string ApplicationDirectory => Path.GetDirectoryName(Application.ExecutablePath) ?? AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The form of the application that has the focus, or null.
        /// </summary>
        public static Form ActiveForm => Form.ActiveForm;

        public const string ToolStripMenuItemText_Options = "Options";
        public static Icon ToolStripMenuItemText_Options_Icon => Resources.Icons.PreDef.Settings1;
        public static Icon ToolStripMenuItemText_Copy_Icon => Resources.Icons.PreDef.DocDouble;
        public static Icon ToolStripMenuItemText_Paste_Icon => Resources.Icons.PreDef.Paste;
        /// <summary>
        /// Icon of the program, used where a control has no picture of its own (e.g. the customer
        /// logo of a report that has none).
        /// </summary>
        public static Icon IconDefault => Resources.Icons.PreDef.MineTra;

        public static Font FontEquiSpacedDefault { get; set; } = new Font(FontFamily.GenericMonospace, 8.25f);

        private static Graphics Graphics_;
        /// <summary>
        /// A screen-compatible graphics for measuring texts outside of a paint event.
        /// </summary>
        public static Graphics Graphics
        {
            get
            {
                if (Graphics_ == null) Graphics_ = Graphics.FromImage(new Bitmap(1, 1));
                return Graphics_;
            }
        }

        /// <summary>
        /// Lateral correction chosen per film calibration, by calibration name, shared by the dose
        /// maps that use the calibration.
        /// </summary>
        public static Dictionary<string, string> CorrectionFactorsOnCalibrationFilms { get; } = new Dictionary<string, string>();
        #endregion Static settings

        #region Constructor
        public BaseControl()
        {
            ToolTip_ = new ToolTip();
            FontLabel_ = Font;
            FontHeader_ = new Font(Font, FontStyle.Bold);
            Load += (s, e) => Loaded_ = true;
            Disposed += this_Disposed;
        }

        private void this_Disposed(object sender, EventArgs e)
        {
            ToolTip_.Dispose();
            foreach (Control c in ControlsAssociated_.ToArray()) c.Dispose();
            ControlsAssociated_.Clear();
            UnitsWatched = null;
            FormHooked = null;
        }
        #endregion Constructor

        #region Events
        /// <summary>
        /// Releases the window handle (public, so owners can make a control recreate it).
        /// </summary>
        public new void DestroyHandle() => base.DestroyHandle();
        /// <summary>
        /// Raises the event (if anyone listens) with this control as sender and empty arguments.
        /// </summary>
        protected void OnEvent(EventHandler Handler) => Handler?.Invoke(this, EventArgs.Empty);
        #endregion Events

        #region Layout
        /// <summary>
        /// Paints through a buffer (public, so owners can switch it on for child controls).
        /// </summary>
        public new bool DoubleBuffered
        {
            get => base.DoubleBuffered;
            set => base.DoubleBuffered = value;
        }
        private bool Loaded_ = false;
        /// <summary>
        /// True once the Load event has been raised.
        /// </summary>
        public bool Loaded => Loaded_;

        private int dX_ = 3;
        private int dY_ = 3;
        /// <summary>
        /// Horizontal gap between child controls.
        /// </summary>
        public int dX { get => dX_; set { if (dX_ != value) { dX_ = value; PerformLayout(); } } }
        /// <summary>
        /// Vertical gap between child controls.
        /// </summary>
        public int dY { get => dY_; set { if (dY_ != value) { dY_ = value; PerformLayout(); } } }

        /// <summary>
        /// The control sizes itself to its content (AutoSize, growing and shrinking).
        /// </summary>
        public virtual bool SizeAutoAdapt
        {
            get => AutoSize;
            set
            {
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                AutoSize = value;
            }
        }

        public void Controls_Add(Control Control)
        {
            ControlsAssociated_Remove(Control);
            Controls.Add(Control);
        }
        public void Controls_Remove(Control Control)
        {
            Controls.Remove(Control);
        }

        private readonly List<Control> ControlsAssociated_ = new List<Control>();
        /// <summary>
        /// A control that belongs to this one while it is not shown in it: its exceptions and
        /// messages still come here and it is disposed with this control.
        /// </summary>
        public void ControlsAssociated_Add(Control Control)
        {
            if (Control == null || ControlsAssociated_.Contains(Control)) return;
            ControlsAssociated_.Add(Control);
            if (Control is BaseControl bc) bc.ParentAssociated_ = this;
        }
        public void ControlsAssociated_Remove(Control Control)
        {
            if (Control == null || !ControlsAssociated_.Remove(Control)) return;
            if (Control is BaseControl bc && bc.ParentAssociated_ == this) bc.ParentAssociated_ = null;
        }
        private BaseControl ParentAssociated_ = null;
        private Control ParentOrAssociated => Parent ?? ParentAssociated_;

        private const int WM_SETREDRAW = 0x000B;
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        private static readonly Dictionary<Control, bool> DrawingSuspended_ = new Dictionary<Control, bool>();
        /// <summary>
        /// Stops the control from redrawing until ResumeDrawing; on Windows through WM_SETREDRAW,
        /// elsewhere by suspending its layout.
        /// </summary>
        public static void SuspendDrawing(Control Control)
        {
            if (Control == null || DrawingSuspended_.ContainsKey(Control)) return;
            DrawingSuspended_[Control] = true;
            Control.SuspendLayout();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Control.IsHandleCreated)
                SendMessage(Control.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
        }
        public static void ResumeDrawing(Control Control)
        {
            if (Control == null || !DrawingSuspended_.Remove(Control)) return;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Control.IsHandleCreated)
                SendMessage(Control.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
            Control.ResumeLayout(true);
            Control.Refresh();
        }

        /// <summary>
        /// Runs the handler on the control's thread: directly when called there or while the control
        /// has no window yet, else through Invoke.
        /// </summary>
        public void InvokeSmart(EventHandler Handler)
        {
            if (Handler == null) return;
            if (IsHandleCreated && InvokeRequired) Invoke(Handler, this, EventArgs.Empty);
            else Handler(this, EventArgs.Empty);
        }
        #endregion Layout

        #region Fonts
        private Font FontLabel_;
        /// <summary>
        /// Font of labels and of texts drawn by the control.
        /// </summary>
        public Font FontLabel
        {
            get => FontLabel_;
            set
            {
                if (value == null || Equals(FontLabel_, value)) return;
                FontLabel_ = value;
                FontLabelChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler FontLabelChanged;

        private Font FontHeader_;
        public Font FontHeader
        {
            get => FontHeader_;
            set
            {
                if (value == null || Equals(FontHeader_, value)) return;
                FontHeader_ = value;
                FontHeaderChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler FontHeaderChanged;
        #endregion Fonts

        #region ToolTip
        private readonly ToolTip ToolTip_;
        public ToolTip ToolTip => ToolTip_;

        /// <summary>
        /// Shows or hides the tool tips of this control.
        /// </summary>
        public bool ToolTip_Active
        {
            get => ToolTip_.Active;
            set
            {
                if (ToolTip_.Active == value) return;
                ToolTip_.Active = value;
                ToolTip_Active_Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler ToolTip_Active_Changed;

        /// <summary>
        /// The tool tip text of the control itself.
        /// </summary>
        public virtual string ToolTip_Caption
        {
            get => ToolTip_.GetToolTip(this);
            set => ToolTip_.SetToolTip(this, value);
        }

        /// <summary>
        /// Adds the "Show tool tips" toggle and returns the number of items added.
        /// </summary>
        public int AddMenuItems_ToolTip(ToolStripItemCollection tsic)
        {
            tsic.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.ToolTip.ToBitmap(ToolStripMenuItemIconSize), "Show tool tips", (s, e) => ToolTip_Active = !ToolTip_Active, ToolTip_Active));
            return 1;
        }
        #endregion ToolTip

        #region Drag
        /// <summary>
        /// Lets the user drag items out of the control.
        /// </summary>
        public bool AllowDrag { get; set; } = true;
        #endregion Drag

        #region Exceptions
        /// <summary>
        /// Raised for every exception this control reports; with a handler attached the exception
        /// goes no further.
        /// </summary>
        public event ExceptionOccurredEventHandler ExceptionOccurred;

        public void ExceptionRequest(string message)
        {
            ExceptionRequest(new Exception(message));
        }
        public void ExceptionRequest(string message, Exception InnerException)
        {
            ExceptionRequest(new Exception(message, InnerException));
        }
        /// <summary>
        /// Hands the exception to the ExceptionOccurred handlers, or else to the parent (or the
        /// control this one is associated with) and finally to the host form. With nobody to take
        /// it, it is thrown.
        /// </summary>
        public void ExceptionRequest(Exception ex)
        {
            if (ExceptionOccurred != null) { ExceptionOccurred(this, ex); return; }
            if (ParentOrAssociated is IExceptionRequester parentRequester) { parentRequester.ExceptionRequest(ex); return; }
            if (FindForm() is IExceptionRequester formRequester && !ReferenceEquals(formRequester, this)) { formRequester.ExceptionRequest(ex); return; }
            throw ex;
        }

        private readonly Dictionary<IExceptionRequester, ExceptionOccurredEventHandler> ExceptionInvokers_ = new Dictionary<IExceptionRequester, ExceptionOccurredEventHandler>();
        /// <summary>
        /// Reports the exceptions of Requester as this control's own.
        /// </summary>
        public void ExceptionInvoker_Add(IExceptionRequester Requester)
        {
            if (Requester == null || ExceptionInvokers_.ContainsKey(Requester)) return;
            ExceptionOccurredEventHandler h = (s, ex) => ExceptionRequest(ex);
            ExceptionInvokers_[Requester] = h;
            Requester.ExceptionOccurred += h;
        }
        public void ExceptionInvoker_Remove(IExceptionRequester Requester)
        {
            if (Requester == null || !ExceptionInvokers_.TryGetValue(Requester, out var h)) return;
            Requester.ExceptionOccurred -= h;
            ExceptionInvokers_.Remove(Requester);
        }
        #endregion Exceptions

        #region Progress
        public event ProgressEventHandler ProgressStatusRequested;

        public void ProgressStatusRequest(string Message)
        {
            ProgressStatusRequest(new ProgressEventArgs(Message));
        }
        /// <summary>
        /// Raises ProgressStatusRequested and passes the message up to the parent or the host form.
        /// A message nobody above takes is only informational and is dropped.
        /// </summary>
        public void ProgressStatusRequest(ProgressEventArgs e)
        {
            ProgressStatusRequested?.Invoke(this, e);
            if (ParentOrAssociated is IProgressReporter parentReporter) parentReporter.ProgressStatusRequest(e);
            else if (FindForm() is IProgressReporter formReporter) formReporter.ProgressStatusRequest(e);
        }

        private readonly Dictionary<IProgressReporter, ProgressEventHandler> ProgressReporters_ = new Dictionary<IProgressReporter, ProgressEventHandler>();
        /// <summary>
        /// Passes the messages of Reporter on as this control's own.
        /// </summary>
        public void ProgressReporter_Add(IProgressReporter Reporter)
        {
            if (Reporter == null || ProgressReporters_.ContainsKey(Reporter)) return;
            ProgressEventHandler h = (s, e) => ProgressStatusRequest(e);
            ProgressReporters_[Reporter] = h;
            Reporter.ProgressStatusRequested += h;
        }
        public void ProgressReporter_Remove(IProgressReporter Reporter)
        {
            if (Reporter == null || !ProgressReporters_.TryGetValue(Reporter, out var h)) return;
            Reporter.ProgressStatusRequested -= h;
            ProgressReporters_.Remove(Reporter);
        }
        #endregion Progress

        #region Host form and main menu
        /// <summary>
        /// The main menu strip of the form this control sits in, or null.
        /// </summary>
        public MenuStrip MainMenuStrip => FindForm()?.MainMenuStrip;

        /// <summary>
        /// Raised once for each main menu strip the control gets from its host form: when the
        /// control joins a form that has one, and when the form's strip is replaced.
        /// </summary>
        public event EventHandler MainMenuStripChanged;

        private MenuStrip MainMenuStripAnnounced_ = null;
        /// <summary>
        /// Raises MainMenuStripChanged unless it was raised for the current strip already.
        /// </summary>
        protected internal void OnMainMenuStripChanged()
        {
            MenuStrip ms = MainMenuStrip;
            if (ms == null || ms == MainMenuStripAnnounced_) return;
            MainMenuStripAnnounced_ = ms;
            MainMenuStripChanged?.Invoke(this, EventArgs.Empty);
        }

        private Form FormHooked_ = null;
        private Form FormHooked
        {
            set
            {
                if (FormHooked_ == value) return;
                if (FormHooked_ is FormFromControl ffcOld) ffcOld.MainMenuStripChanged -= Form_MainMenuStripChanged;
                FormHooked_ = value;
                if (FormHooked_ is FormFromControl ffcNew) ffcNew.MainMenuStripChanged += Form_MainMenuStripChanged;
            }
        }
        private void Form_MainMenuStripChanged(object sender, EventArgs e) => OnMainMenuStripChanged();

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            FormHooked = FindForm();
            OnMainMenuStripChanged();
        }
        #endregion Host form and main menu

        #region Lock watch
        private readonly List<ILockableControl> LockWatched_ = new List<ILockableControl>();
        /// <summary>
        /// While Lockable is locked, the host's main menu and the other child controls of this one
        /// are disabled.
        /// </summary>
        public void LockWatch_Add(ILockableControl Lockable)
        {
            if (Lockable == null || LockWatched_.Contains(Lockable)) return;
            LockWatched_.Add(Lockable);
            Lockable.LockedChanged += Lockable_LockedChanged;
            UpdateLockWatch();
        }
        public void LockWatch_Remove(ILockableControl Lockable)
        {
            if (Lockable == null || !LockWatched_.Remove(Lockable)) return;
            Lockable.LockedChanged -= Lockable_LockedChanged;
            UpdateLockWatch();
        }
        private void Lockable_LockedChanged(object sender, EventArgs e) => InvokeSmart((s, ee) => UpdateLockWatch());
        private void UpdateLockWatch()
        {
            bool locked = LockWatched_.Any(lx => lx.Locked);
            if (MainMenuStrip != null) MainMenuStrip.Enabled = !locked;
            foreach (Control c in Controls)
                if (!LockWatched_.Any(lx => lx is Control lc && (lc == c || c.Contains(lc)))) c.Enabled = !locked;
        }
        #endregion Lock watch

        #region Units
        private IUnitSystem UnitSystem_ = null;
        /// <summary>
        /// The units the control shows its values in; until one is set, the program's default.
        /// </summary>
        public IUnitSystem UnitSystem
        {
            get => UnitSystem_ ?? Basics.UnitSystem.Default;
            set => UnitSystem_ = value;
        }

        private IUnitId[] UnitsWatched_ = new IUnitId[0];
        private readonly List<IUnit> UnitsHooked_ = new List<IUnit>();
        /// <summary>
        /// The quantities whose display unit the control follows: a change of their standard cast
        /// or format raises UnitsWatchedStandardChanged, and AddMenuItems_UnitsWatched lets the user
        /// pick them.
        /// </summary>
        public IUnitId[] UnitsWatched
        {
            get => (IUnitId[])UnitsWatched_.Clone();
            set
            {
                foreach (IUnit u in UnitsHooked_)
                {
                    u.StandardChange -= Unit_StandardChange;
                    u.FormatChange -= Unit_StandardChange;
                }
                UnitsHooked_.Clear();
                UnitsWatched_ = value == null ? new IUnitId[0] : value.Where(ux => ux != null).ToArray();
                foreach (IUnitId id in UnitsWatched_)
                {
                    IUnit u = UnitSystem[id];
                    if (u == null || UnitsHooked_.Contains(u)) continue;
                    UnitsHooked_.Add(u);
                    u.StandardChange += Unit_StandardChange;
                    u.FormatChange += Unit_StandardChange;
                }
                if (value != null) UnitsWatchedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler UnitsWatchedChanged;
        public event EventHandler UnitsWatchedStandardChanged;
        private void Unit_StandardChange(object sender, EventArgs e) => UnitsWatchedStandardChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Adds one submenu per watched quantity to pick its display unit; returns the number of
        /// items added.
        /// </summary>
        public int AddMenuItems_UnitsWatched(ToolStripItemCollection tsic)
        {
            return AddMenuItems_UnitsWatched(tsic, tsic.Count);
        }
        public int AddMenuItems_UnitsWatched(ToolStripItemCollection tsic, int pos)
        {
            int count = 0;
            foreach (IUnit u in UnitsHooked_)
            {
                if (u.CastsLength < 2) continue;
                IUnit ux = u;
                ToolStripMenuItem mi = ToolStripMenuItemNew("Unit of " + ux.DedicatedQuantity.ToLower());
                for (int i = 0; i < ux.CastsLength; i++)
                {
                    int ix = i;
                    mi.DropDownItems.Add(ToolStripMenuItemNew(ux[ix].Name + " [" + ux[ix].ShortName + "]", (s, e) => ux.StandardIndex = ix, ux.StandardIndex == ix));
                }
                tsic.Insert(pos + count++, mi);
            }
            return count;
        }
        /// <summary>
        /// Adds a submenu per watched quantity to pick the number of decimals its values are shown
        /// with; returns the number of items added.
        /// </summary>
        public int AddMenuItems_UnitsWatchedFormat(ToolStripItemCollection tsic)
        {
            int count = 0;
            foreach (IUnit u in UnitsHooked_)
            {
                IUnit ux = u;
                ToolStripMenuItem mi = ToolStripMenuItemNew("Number format of " + ux.DedicatedQuantity.ToLower());
                foreach (string fx in UnitFormats_PreDef)
                {
                    string fxx = fx;
                    mi.DropDownItems.Add(ToolStripMenuItemNew(1.2345678.ToString(fxx), (s, e) => ux.Format = fxx, ux.Standard.Format == fxx));
                }
                tsic.Add(mi);
                count++;
            }
            return count;
        }
        private static readonly string[] UnitFormats_PreDef = { "0", "0.0", "0.00", "0.000", "0.0000", "g" };
        #endregion Units

        #region Configuration
        /// <summary>
        /// Folder of the configuration files of the controls marked with
        /// ConfigurationBaseControlAttribute.
        /// </summary>
        public static string ConfigurationDirectory
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Configurations");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private ConfigurationBaseControlAttribute ConfigurationAttribute => GetType().GetCustomAttributes(typeof(ConfigurationBaseControlAttribute), true).FirstOrDefault() as ConfigurationBaseControlAttribute;

        /// <summary>
        /// The default configuration file: its stem and extension are the key name of the class's
        /// ConfigurationBaseControlAttribute.
        /// </summary>
        public string ConfigurationFileNameDefault
        {
            get
            {
                ConfigurationBaseControlAttribute cbca = ConfigurationAttribute;
                if (cbca == null) return null;
                return Path.Combine(ConfigurationDirectory, cbca.KeyName + "." + cbca.KeyName);
            }
        }

        /// <summary>
        /// Configuration files used last, the most recent first.
        /// </summary>
        private readonly List<string> ConfigurationHistory_ = new List<string>();
        private void ConfigurationHistory_Add(string FileName)
        {
            ConfigurationHistory_.Remove(FileName);
            ConfigurationHistory_.Insert(0, FileName);
            int max = ConfigurationAttribute?.TabIndex ?? 16;
            while (ConfigurationHistory_.Count > max) ConfigurationHistory_.RemoveAt(ConfigurationHistory_.Count - 1);
        }

        public void ConfigurationHistoryGetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            info.AddValue(prefix, ConfigurationHistory_.ToArray());
        }
        public void ConfigurationHistorySetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            ConfigurationHistory_.Clear();
            if (info.GetValue(prefix, typeof(string[])) is string[] history) ConfigurationHistory_.AddRange(history);
        }

        /// <summary>
        /// Writes the control's state (IRecurSerializable) to FileName.
        /// </summary>
        public void ConfigurationFileSave(string FileName)
        {
            if (!(this is IRecurSerializable rs)) throw new InvalidOperationException(GetType().Name + " keeps no configuration.");
            RecurSerializable.SerializeFlatToFile(FileName, rs.GetObjectData);
            ConfigurationHistory_Add(FileName);
        }
        /// <summary>
        /// Restores the control's state from FileName.
        /// </summary>
        public void ConfigurationFileLoad(string FileName)
        {
            if (!(this is IRecurSerializable rs)) throw new InvalidOperationException(GetType().Name + " keeps no configuration.");
            RecurSerializable.DeserializeFlatFromFile(FileName, rs.SetObjectData);
            ConfigurationHistory_Add(FileName);
        }
        /// <summary>
        /// Restores the control's state from its default configuration file. A missing file is
        /// reported only when ReportMissing is set.
        /// </summary>
        public void ConfigurationFileLoadDefault(bool ReportMissing)
        {
            string fn = ConfigurationFileNameDefault;
            if (fn == null || !File.Exists(fn))
            {
                if (ReportMissing) ExceptionRequest(GetType().Name + ".ConfigurationFileLoadDefault: No default configuration file '" + fn + "'.");
                return;
            }
            ConfigurationFileLoad(fn);
        }

        /// <summary>
        /// Adds the configuration submenu (save as default, open, save as, recent files); returns
        /// the number of items added.
        /// </summary>
        public int AddMenuItems_ConfigurationHistory(ToolStripItemCollection tsic)
        {
            return AddMenuItems_ConfigurationHistory(tsic, tsic.Count);
        }
        public int AddMenuItems_ConfigurationHistory(ToolStripItemCollection tsic, int pos)
        {
            ConfigurationBaseControlAttribute cbca = ConfigurationAttribute;
            string title = cbca != null ? cbca.Title : GetType().Name;
            string filter = cbca != null ? "Configuration (*." + cbca.KeyName + ")|*." + cbca.KeyName + "|All files (*.*)|*.*" : "All files (*.*)|*.*";
            ToolStripMenuItem mi = ToolStripMenuItemNew(Resources.Icons.PreDef.DocSettings.ToBitmap(ToolStripMenuItemIconSize), "Configuration of " + title);
            mi.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize), "Save as default", (s, e) =>
            {
                try { ConfigurationFileSave(ConfigurationFileNameDefault); }
                catch (Exception ex) { ExceptionRequest(GetType().Name + ".AddMenuItems_ConfigurationHistory: Exception saving default configuration.", ex); }
            }, false, cbca != null));
            mi.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpen.ToBitmap(ToolStripMenuItemIconSize), "Open ...", (s, e) =>
            {
                using (OpenFileDialog ofd = new OpenFileDialog() { Filter = filter, InitialDirectory = ConfigurationDirectory })
                {
                    if (ofd.ShowDialog(this) != DialogResult.OK) return;
                    try { ConfigurationFileLoad(ofd.FileName); }
                    catch (Exception ex) { ExceptionRequest(GetType().Name + ".AddMenuItems_ConfigurationHistory: Exception reading configuration '" + ofd.FileName + "'.", ex); }
                }
            }));
            mi.DropDownItems.Add(ToolStripMenuItemNew(Resources.Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize), "Save as ...", (s, e) =>
            {
                using (SaveFileDialog sfd = new SaveFileDialog() { Filter = filter, InitialDirectory = ConfigurationDirectory })
                {
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;
                    try { ConfigurationFileSave(sfd.FileName); }
                    catch (Exception ex) { ExceptionRequest(GetType().Name + ".AddMenuItems_ConfigurationHistory: Exception writing configuration '" + sfd.FileName + "'.", ex); }
                }
            }));
            if (ConfigurationHistory_.Count > 0)
            {
                mi.DropDownItems.Add(new ToolStripSeparator());
                foreach (string fn in ConfigurationHistory_.ToArray())
                {
                    string fnx = fn;
                    mi.DropDownItems.Add(ToolStripMenuItemNew(fnx, (s, e) =>
                    {
                        try { ConfigurationFileLoad(fnx); }
                        catch (Exception ex) { ExceptionRequest(GetType().Name + ".AddMenuItems_ConfigurationHistory: Exception reading configuration '" + fnx + "'.", ex); }
                    }, false, File.Exists(fnx)));
                }
            }
            tsic.Insert(pos, mi);
            return 1;
        }
        #endregion Configuration

        #region Menu builders
        /// <summary>
        /// A context menu whose items are built by Opening each time it opens; it must not open
        /// empty, so the cancel flag of the event is cleared when the handler added items.
        /// </summary>
        public static ContextMenuStrip ContextMenuStripNew(CancelEventHandler Opening)
        {
            ContextMenuStrip cms = new ContextMenuStrip();
            // Without an item the strip does not open at all, so a placeholder is there until the
            // first opening fills it.
            cms.Items.Add(new ToolStripSeparator());
            if (Opening != null)
            {
                cms.Opening += (s, e) =>
                {
                    cms.Items.Clear();
                    Opening(s, e);
                    e.Cancel = e.Cancel || cms.Items.Count == 0;
                };
            }
            return cms;
        }

        /// <summary>
        /// Index of the first item whose text is Text (mnemonic ampersands ignored), or -1.
        /// </summary>
        public static int ToolStripItemIdxFromText(string Text, ToolStripItemCollection Items)
        {
            if (Items == null) return -1;
            for (int i = 0; i < Items.Count; i++)
                if (string.Equals(Items[i].Text?.Replace("&", string.Empty), Text?.Replace("&", string.Empty), StringComparison.Ordinal)) return i;
            return -1;
        }

        public static ToolStripMenuItem ToolStripMenuItemNew(string text)
        {
            return new ToolStripMenuItem(text);
        }
        public static ToolStripMenuItem ToolStripMenuItemNew(Image icon, string text)
        {
            return new ToolStripMenuItem(text, icon);
        }
        public static ToolStripMenuItem ToolStripMenuItemNew(string text, EventHandler onClick, bool isChecked = false, bool enabled = true, string toolTipText = null)
        {
            return ToolStripMenuItemNew(null, text, onClick, isChecked, enabled, toolTipText);
        }
        public static ToolStripMenuItem ToolStripMenuItemNew(Image icon, string text, EventHandler onClick, bool isChecked = false, bool enabled = true, string toolTipText = null, bool visible = true)
        {
            ToolStripMenuItem mi = new ToolStripMenuItem(text, icon);
            if (onClick != null) mi.Click += onClick;
            mi.Checked = isChecked;
            mi.Enabled = enabled;
            mi.Visible = visible;
            if (toolTipText != null) mi.ToolTipText = toolTipText;
            return mi;
        }
        public static ToolStripMenuItem ToolStripMenuItemNew(string text, IEnumerable<ToolStripItem> items)
        {
            return ToolStripMenuItemNew(null, text, items);
        }
        public static ToolStripMenuItem ToolStripMenuItemNew(Image icon, string text, IEnumerable<ToolStripItem> items)
        {
            ToolStripMenuItem mi = new ToolStripMenuItem(text, icon);
            if (items != null) mi.DropDownItems.AddRange(items.Where(ix => ix != null).ToArray());
            return mi;
        }

        /// <summary>
        /// A menu item with one checkable sub-item per name; the one equal to selected is checked,
        /// and onClick gets the sub-item as sender (its Text is the name).
        /// </summary>
        public static ToolStripMenuItem ToolStripMenuItemNew_NameSelector(string text, IEnumerable<string> names, string selected, EventHandler onClick)
        {
            return ToolStripMenuItemNew_NameSelector(null, text, names, selected, onClick);
        }
        public static ToolStripMenuItem ToolStripMenuItemNew_NameSelector(Image icon, string text, IEnumerable<string> names, string selected, EventHandler onClick)
        {
            return ToolStripMenuItemNew(icon, text, ToolStripMenuItemsFromNames(names, selected, onClick));
        }

        /// <summary>
        /// One checkable item per name, the one equal to selected checked.
        /// </summary>
        public static ToolStripMenuItem[] ToolStripMenuItemsFromNames(IEnumerable<string> names, string selected, EventHandler onClick)
        {
            if (names == null) return new ToolStripMenuItem[0];
            return names.Select(nx => ToolStripMenuItemNew(nx, onClick, nx == selected)).ToArray();
        }
        /// <summary>
        /// One item per object: its text is the object's string, its Tag the object and its Name
        /// the object's index; the item of the object equal to selected is checked.
        /// </summary>
        public static ToolStripMenuItem[] ToolStripMenuItemsFromObjects(IEnumerable<object> objects, object selected, EventHandler onClick)
        {
            if (objects == null) return new ToolStripMenuItem[0];
            return objects.Select((ox, ix) =>
            {
                ToolStripMenuItem mi = ToolStripMenuItemNew(ox?.ToString() ?? string.Empty, onClick, selected != null && Equals(ox, selected));
                mi.Tag = ox;
                mi.Name = ix.ToString();
                return mi;
            }).ToArray();
        }

        /// <summary>
        /// A menu item with one ColorToolStripMenuItem per colour; the one equal to color is
        /// checked, and onClick gets the ColorToolStripMenuItem as sender.
        /// </summary>
        public static ToolStripMenuItem ToolStripMenuItemNew_ColorSelector(Image icon, string text, IEnumerable<Color> colors, Color color, EventHandler onClick)
        {
            ToolStripMenuItem mi = ToolStripMenuItemNew(icon, text);
            if (colors != null)
            {
                foreach (Color cx in colors)
                {
                    ColorToolStripMenuItem ci = new ColorToolStripMenuItem(cx, ToolStripMenuItemIconSize) { Checked = cx.ToArgb() == color.ToArgb() };
                    if (onClick != null) ci.Click += onClick;
                    mi.DropDownItems.Add(ci);
                }
            }
            return mi;
        }
        /// <summary>
        /// A menu item that opens a ColorDialog primed with color and the custom colours; a colour
        /// picked with OK goes to onColorChanged.
        /// </summary>
        public static ToolStripMenuItem ToolStripMenuItemNew_ColorDialog(string text, IEnumerable<Color> colors, Color color, ColorEventHandler onColorChanged)
        {
            ToolStripMenuItem mi = ToolStripMenuItemNew(Resources.Icons.PreDef.Colors.ToBitmap(ToolStripMenuItemIconSize), text);
            mi.Click += (s, e) =>
            {
                using (ColorDialog cd = new ColorDialog() { Color = color, FullOpen = true, AnyColor = true })
                {
                    if (colors != null) cd.CustomColors = colors.Take(16).Select(cx => ColorTranslator.ToWin32(cx)).ToArray();
                    if (cd.ShowDialog() == DialogResult.OK) onColorChanged?.Invoke(s, new ColorEventArgs(cd.Color));
                }
            };
            return mi;
        }
        #endregion Menu builders
    }
}
