using System;
using System.Windows.Forms;

using BasicsWinCtrl;
using FilmQaWinCtrl;

namespace FilmQa
{
    /// <summary>
    /// The program's start: hosts the case container (or, with the first argument QuickScan, the
    /// quick-scan control) in the main window. Any other first argument names the StartupMode;
    /// a second one names a case file to open (e.g. TreatmentCaseAtLoad file.Case).
    /// </summary>
    public static class Program
    {
        /// <summary>First argument that starts the quick-scan program instead of the case container.</summary>
        public const string QuickScanArgument = "QuickScan";

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(FormNew(args));
            }
            catch (Exception e)
            {
                MessageBox.Show(StartFailureMessage(e), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sets the startup mode and the scanner type, and builds the main window around a new top
        /// control.
        /// </summary>
        public static FormFromControl FormNew(string[] args)
        {
            string Argument = args.Length > 0 ? args[0] : null;
            if (Argument != null && Argument != QuickScanArgument)
                BaseControl.StartupMode = (StartupMode)Enum.Parse(typeof(StartupMode), Argument);
            TwainAcquisitionWinCtrl.TwainType = typeof(TwainStandIn.TwainScannerFromFile);
            if (Argument == QuickScanArgument) return new FormFromControl(new SingleExposureQuickScanWinCtrl());
            // A null case parks a new case, seeded for the startup mode, until the container loads;
            // a second argument names a case file opened in its place.
            TreatmentObjectContainerWinCtrl Container = new TreatmentObjectContainerWinCtrl() { TreatmentCase = null };
            if (args.Length > 1) Container.TreatmentCase_AssignAtLoad_FileName = args[1];
            return new FormFromControl(Container);
        }

        /// <summary>
        /// The message shown when the start fails: that of the innermost exception, e.g. the
        /// licence refusal behind a type initializer.
        /// </summary>
        public static string StartFailureMessage(Exception e)
        {
            return e.GetBaseException().Message;
        }
    }
}
