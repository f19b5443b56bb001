/*
 * Puts an MLC data editor control inside an input dialog and passes the MlcData property and the
 * MlcDataChanged event straight through to that control, so callers can edit and watch MLC data
 * through the dialog.
 */
using System.Drawing;
using System.Windows.Forms;
using BasicsWinCtrl;

namespace FilmQaWinCtrl {
    public class MlcDataDialog : InputDialog {
        private MlcDataWinCtrl MlcDataWinCtrl_;
        public MlcDataDialog() : base(new MlcDataWinCtrl()) {
            // The base constructor holds the control created above, and this cast gets it back;
            // the cast yields null if ClientControl is some other type.
            MlcDataWinCtrl_ = InputWinCtrl.ClientControl as MlcDataWinCtrl;
            Text = "MLC Data Editor";
            Size = new Size(900, 450);
        }
        public MlcDataWinCtrl MlcDataWinCtrl => MlcDataWinCtrl_;
        public MlcData MlcData {
            get { return MlcDataWinCtrl_.MlcData; }
            set { MlcDataWinCtrl_.MlcData = value; }
        }
        public event System.EventHandler MlcDataChanged {
            add { MlcDataWinCtrl_.MlcDataChanged += value; }
            remove { MlcDataWinCtrl_.MlcDataChanged -= value; }
        }
        protected override bool OnApplicationExit() => true;
    } // public class MlcDataDialog
} // namespace FilmQaWinCtrl
