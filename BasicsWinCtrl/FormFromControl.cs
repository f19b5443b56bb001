/*
 * Builds a window around one hosted control, adding a menu strip and a status strip with a label
 * and a progress bar. On construction the window adds the control, tells it about the menu strip,
 * then reads the default configuration file before the control's Load runs. The configuration is a
 * flat serialization of three form flags followed by the hosted control's own state, and it works
 * only when that control implements IRecurSerializable. On closing, the window asks, raises
 * OnApplicationExitInitiating and only then saves the configuration. Progress and exception
 * reports from other code end in the status line or a message box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// The program's main window: it hosts one control, gives it a main menu strip with the File
    /// (Configuration, Exit), Data (Preferences › File management) and Help (Generate license
    /// data) menus, shows its status messages and reports its exceptions. The hosted control adds
    /// its own items to these menus each time one opens, so the form rebuilds its items first.
    /// </summary>
    public class FormFromControl : Form, IExceptionRequester, IProgressReporter
    {
        #region Constructor
        public FormFromControl(Control ClientControl)
        {
            // Layout is deferred until the three children are added and docked, then
            // ResumeLayout(true) lays them out once.
            SuspendLayout();
            Text = Application.ProductName;
            Size = new Size(1024, 768);
            StartPosition = FormStartPosition.CenterScreen;

            ms_Main = new MenuStrip();
            mi_File = new ToolStripMenuItem("File");
            mi_Data = new ToolStripMenuItem("Data");
            mi_Help = new ToolStripMenuItem("Help");
            ms_Main.Items.AddRange(new ToolStripItem[] { mi_File, mi_Data, mi_Help });
            // The form's own handlers are attached first, so they rebuild the default items before
            // the hosted control's handlers add theirs.
            mi_File.DropDownOpening += (s, e) => FileMenuItems_Reset();
            mi_Data.DropDownOpening += (s, e) => DataMenuItems_Reset();
            mi_Help.DropDownOpening += (s, e) => HelpMenuItems_Reset();
            // The menus are filled once here so they hold items before their first opening; every
            // later opening clears and rebuilds them.
            FileMenuItems_Reset();
            DataMenuItems_Reset();
            HelpMenuItems_Reset();

            ss_Status = new StatusStrip();
            sl_Status = new ToolStripStatusLabel() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            // The progress bar stays hidden until ProgressStatusRequest gets arguments with
            // UseProgressBar set.
            pb_Status = new ToolStripProgressBar() { Visible = false };
            ss_Status.Items.AddRange(new ToolStripItem[] { sl_Status, pb_Status });

            // The menu strip is the form's main menu before the control joins, so the control
            // finds it when it is placed.
            MainMenuStrip = ms_Main;
            this.ClientControl = ClientControl;
            ClientControl.Dock = DockStyle.Fill;
            // The filling control is added before the strips because docking lays out the controls
            // added later first; the menu then takes the top, the status strip the bottom, and the
            // client gets the remaining space.
            Controls.Add(ClientControl);
            Controls.Add(ss_Status);
            Controls.Add(ms_Main);
            ResumeLayout(true);

            // Subscribers to the event are told first; a BaseControl client is also called
            // directly, whether or not it subscribed.
            MainMenuStripChanged?.Invoke(this, EventArgs.Empty);
            if (ClientControl is BaseControl bc) bc.OnMainMenuStripChanged();

            // The start-up configuration is applied before the hosted control loads (a child's
            // Load runs before the form's), so the control finds it in its own Load.
            ConfigurationLoadDefault();
            // The closing handler is attached only after the start-up load, so the save at exit
            // writes the state that was loaded or changed since.
            FormClosing += this_FormClosing;
        }
        #endregion Constructor

        #region Controls
        private readonly MenuStrip ms_Main;
        private readonly ToolStripMenuItem mi_File, mi_Data, mi_Help;
        private readonly StatusStrip ss_Status;
        private readonly ToolStripStatusLabel sl_Status;
        private readonly ToolStripProgressBar pb_Status;

        /// <summary>
        /// The hosted control.
        /// </summary>
        public Control ClientControl { get; }

        /// <summary>
        /// Raised when the form's main menu strip is set up; the hosted control takes it through
        /// BaseControl.MainMenuStripChanged.
        /// </summary>
        public event EventHandler MainMenuStripChanged;

        public static IconSize ToolStripMenuItemIconSize => BaseControl.ToolStripMenuItemIconSize;
        #endregion Controls

        #region Menus
        private void FileMenuItems_Reset()
        {
            ToolStripItemCollection items = mi_File.DropDownItems;
            // Clearing drops the items the hosted control added on the previous opening, which its
            // own DropDownOpening handler adds again after this rebuild.
            items.Clear();
            ToolStripMenuItem mi_Configuration = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DocSettings.ToBitmap(ToolStripMenuItemIconSize), "Configuration");
            // The last argument is true only when the client implements IRecurSerializable, the
            // same test that ConfigurationSave and ConfigurationLoad make before they do anything.
            mi_Configuration.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpen.ToBitmap(ToolStripMenuItemIconSize), "Open configuration ...", (s, e) => ConfigurationOpenWithDialog(), false, ClientControl is IRecurSerializable));
            mi_Configuration.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize), "Save configuration as ...", (s, e) => ConfigurationSaveWithDialog(), false, ClientControl is IRecurSerializable));
            mi_Configuration.DropDownItems.Add(new ToolStripSeparator());
            // Each click flips the property; the state passed here is read when the menu is
            // rebuilt, and that happens on every opening, so it shows the current value.
            mi_Configuration.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Save configuration at exit", (s, e) => ConfigurationSaveAtExit = !ConfigurationSaveAtExit, ConfigurationSaveAtExit));
            mi_Configuration.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Load configuration at start", (s, e) => ConfigurationLoadAtStart = !ConfigurationLoadAtStart, ConfigurationLoadAtStart));
            items.Add(mi_Configuration);
            items.Add(new ToolStripSeparator());
            items.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize), "Exit", (s, e) => Close()));
        }

        private void DataMenuItems_Reset()
        {
            ToolStripItemCollection items = mi_Data.DropDownItems;
            items.Clear();
            ToolStripMenuItem mi_Preferences = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Settings1.ToBitmap(ToolStripMenuItemIconSize), "Preferences");
            ToolStripMenuItem mi_FileManagement = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpen.ToBitmap(ToolStripMenuItemIconSize), "File management");
            // The folder name is written into the item's text when the menu is rebuilt.
            mi_FileManagement.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Configuration folder: " + ConfigurationDirectory, (s, e) =>
            {
                // Clipboard failures are passed to ExceptionRequest, so the menu action never
                // throws into the message loop.
                try { Clipboard.SetText(ConfigurationDirectory); StatusLabel_Text = "Folder name copied to the clipboard."; }
                catch (Exception ex) { ExceptionRequest("FormFromControl: Exception copying the folder name.", ex); }
            }));
            mi_Preferences.DropDownItems.Add(mi_FileManagement);
            items.Add(mi_Preferences);
        }

        private void HelpMenuItems_Reset()
        {
            ToolStripItemCollection items = mi_Help.DropDownItems;
            items.Clear();
            items.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.User1.ToBitmap(ToolStripMenuItemIconSize), "Generate license data", (s, e) => LicenseDataGenerate()));
            items.Add(new ToolStripSeparator());
            items.Add(BaseControl.ToolStripMenuItemNew("About " + Application.ProductName, (s, e) =>
                MessageBox.Show(this, Application.ProductName + " " + Application.ProductVersion, "About", MessageBoxButtons.OK, MessageBoxIcon.Information)));
        }

        /// <summary>
        /// Writes the profile of this machine (Basics.Profile) as CSV to a file the user picks;
        /// the file goes with a licence application.
        /// </summary>
        private void LicenseDataGenerate()
        {
            using (SaveFileDialog sfd = new SaveFileDialog() { Filter = "License data (*.csv)|*.csv|All files (*.*)|*.*", FileName = Application.ProductName + "_LicenseData.csv" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    StatusLabel_Text = "Generating license data ...";
                    // The wait cursor is reset in the finally block, so it is reset even when
                    // writing the file fails.
                    Cursor = Cursors.WaitCursor;
                    File.WriteAllText(sfd.FileName, new Profile(true).ToCsv());
                    StatusLabel_Text = "License data written to '" + sfd.FileName + "'.";
                }
                catch (Exception ex) { ExceptionRequest("FormFromControl: Exception generating license data.", ex); }
                finally { Cursor = Cursors.Default; }
            }
        }
        #endregion Menus

        #region Configuration
        /// <summary>
        /// Folder of the configuration files.
        /// </summary>
        public static string ConfigurationDirectory => BaseControl.ConfigurationDirectory;
        /// <summary>
        /// The configuration written at exit and read at start: the hosted control's state.
        /// </summary>
        public string ConfigurationFileNameDefault => Path.Combine(ConfigurationDirectory, Path.GetFileNameWithoutExtension(Application.ExecutablePath) + ".config.rs");

        /// <summary>
        /// Both flags are part of the saved configuration (keys FormFromControl_0 and _1), so their
        /// values carry over to the next start.
        /// </summary>
        public bool ConfigurationSaveAtExit { get; set; } = true;
        public bool ConfigurationLoadAtStart { get; set; } = true;

        /// <summary>
        /// Writes the form's three flags under prefix + "FormFromControl_0" to "_2", then lets the
        /// client add its state under the same prefix. The key names must match those read by
        /// ConfigurationLoad. For a client that is not IRecurSerializable it returns without a file
        /// and without a status message.
        /// </summary>
        private void ConfigurationSave(string FileName)
        {
            if (!(ClientControl is IRecurSerializable rs)) return;
            RecurSerializable.SerializeFlatToFile(FileName, (prefix, info, context) =>
            {
                info.AddValue(prefix + "FormFromControl_0", ConfigurationSaveAtExit);
                info.AddValue(prefix + "FormFromControl_1", ConfigurationLoadAtStart);
                info.AddValue(prefix + "FormFromControl_2", AskBeforeExiting);
                rs.GetObjectData(prefix, info, context);
            });
            StatusLabel_Text = "Configuration saved to '" + FileName + "'.";
        }
        /// <summary>
        /// Reads what ConfigurationSave wrote. With AtStart false, as from the Open dialog, all
        /// three flags and the client state are applied. With AtStart true and the stored
        /// load-at-start flag unset, only that flag is applied, so the choice the user made is kept
        /// for the next start.
        /// </summary>
        private void ConfigurationLoad(string FileName, bool AtStart = false)
        {
            if (!(ClientControl is IRecurSerializable rs)) return;
            RecurSerializable.DeserializeFlatFromFile(FileName, (prefix, info, context) =>
            {
                // At start the stored flag is read first: unticked, it is all that is applied.
                ConfigurationLoadAtStart = info.GetBoolean(prefix + "FormFromControl_1");
                // This return leaves only the lambda, so the status line below still reports the
                // file as read.
                if (AtStart && !ConfigurationLoadAtStart) return;
                ConfigurationSaveAtExit = info.GetBoolean(prefix + "FormFromControl_0");
                AskBeforeExiting = info.GetBoolean(prefix + "FormFromControl_2");
                // The client's state is applied last, after the form flags.
                rs.SetObjectData(prefix, info, context);
            });
            StatusLabel_Text = "Configuration read from '" + FileName + "'.";
        }
        private void ConfigurationOpenWithDialog()
        {
            using (OpenFileDialog ofd = new OpenFileDialog() { Filter = "Configuration (*.rs)|*.rs|All files (*.*)|*.*", InitialDirectory = ConfigurationDirectory })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                // A damaged or foreign file ends in ExceptionRequest, so the window stays open
                // with its state as far as it was applied.
                try { ConfigurationLoad(ofd.FileName); }
                catch (Exception ex) { ExceptionRequest("FormFromControl: Exception reading configuration '" + ofd.FileName + "'.", ex); }
            }
        }
        private void ConfigurationSaveWithDialog()
        {
            using (SaveFileDialog sfd = new SaveFileDialog() { Filter = "Configuration (*.rs)|*.rs|All files (*.*)|*.*", InitialDirectory = ConfigurationDirectory })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try { ConfigurationSave(sfd.FileName); }
                catch (Exception ex) { ExceptionRequest("FormFromControl: Exception writing configuration '" + sfd.FileName + "'.", ex); }
            }
        }
        #endregion Configuration

        #region Start and exit
        /// <summary>
        /// On a first run the default file does not exist yet, so nothing is read and no error is
        /// reported.
        /// </summary>
        private void ConfigurationLoadDefault()
        {
            if (!ConfigurationLoadAtStart || !File.Exists(ConfigurationFileNameDefault)) return;
            try { ConfigurationLoad(ConfigurationFileNameDefault, true); }
            catch (Exception ex) { ExceptionRequest("FormFromControl: Exception reading the configuration at start.", ex); }
        }

        /// <summary>
        /// Asks before exiting when set.
        /// </summary>
        public bool AskBeforeExiting { get; set; } = false;

        /// <summary>
        /// Raised when the user closes the program; a handler that sets Cancel keeps it open.
        /// </summary>
        public event CancelEventHandler OnApplicationExitInitiating;

        private void this_FormClosing(object sender, FormClosingEventArgs e)
        {
            // When AskBeforeExiting is set, any answer other than Yes cancels the close before
            // subscribers hear of it.
            if (AskBeforeExiting && MessageBox.Show(this, "Exit " + Application.ProductName + "?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // The arguments start uncancelled; if any handler sets Cancel, the close is stopped
            // and the configuration is not saved.
            CancelEventArgs cea = new CancelEventArgs(false);
            OnApplicationExitInitiating?.Invoke(this, cea);
            if (cea.Cancel) { e.Cancel = true; return; }
            // The save comes only after both checks have passed, so a cancelled close writes
            // nothing.
            if (!ConfigurationSaveAtExit) return;
            // A failed save is reported but does not cancel the close.
            try { ConfigurationSave(ConfigurationFileNameDefault); }
            catch (Exception ex) { ExceptionRequest("FormFromControl: Exception writing the configuration at exit.", ex); }
        }
        #endregion Start and exit

        #region Status and exceptions
        /// <summary>
        /// Text of the status line.
        /// </summary>
        public string StatusLabel_Text
        {
            get => sl_Status.Text;
            set => sl_Status.Text = value;
        }

        public event ProgressEventHandler ProgressStatusRequested;

        public void ProgressStatusRequest(string Message)
        {
            ProgressStatusRequest(new ProgressEventArgs(Message));
        }
        public void ProgressStatusRequest(ProgressEventArgs e)
        {
            // Calls from other threads are posted to the UI thread once the window handle exists;
            // the method then runs again there.
            if (InvokeRequired && IsHandleCreated) { BeginInvoke(new Action(() => ProgressStatusRequest(e))); return; }
            StatusLabel_Text = e.Message;
            pb_Status.Visible = e.UseProgressBar;
            if (e.UseProgressBar)
            {
                // Reversed bounds are swapped and the value is clamped, e.g. Minimum 100, Maximum
                // 0, Value 150 gives a bar from 0 to 100 at 100.
                pb_Status.Minimum = Math.Min(e.Minimum, e.Maximum);
                pb_Status.Maximum = Math.Max(e.Minimum, e.Maximum);
                pb_Status.Value = Math.Max(pb_Status.Minimum, Math.Min(pb_Status.Maximum, e.Value));
            }
            // Subscribers get the same arguments after the status strip shows them.
            ProgressStatusRequested?.Invoke(this, e);
        }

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
        /// The end of every control's exception chain: handlers of ExceptionOccurred take it when
        /// attached, else the message shows in the status line and in a message box.
        /// </summary>
        public void ExceptionRequest(Exception ex)
        {
            // When a handler is attached, it alone receives the exception, on the calling thread,
            // with no status text and no message box.
            if (ExceptionOccurred != null) { ExceptionOccurred(this, ex); return; }
            if (InvokeRequired && IsHandleCreated) { BeginInvoke(new Action(() => ExceptionRequest(ex))); return; }
            string msg = ex.Message;
            // The box lists the whole chain, e.g. "FormFromControl: Exception reading …" then the
            // inner message on the next line; the status line gets only the outer message.
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException) msg += "\n" + inner.Message;
            StatusLabel_Text = ex.Message;
            MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        #endregion Status and exceptions
    }
}
