using System;
using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Dialog editing an ImageInfo (see ImageInfoWinCtrl). The caller assigns ImageInfo, shows the
    /// dialog and reads ImageInfo back after OK (or in its ButtonOK_Click/ButtonApply_Click
    /// handlers). With ButtonAutoEnable, OK and Apply are enabled only while the entries are valid.
    /// </summary>
    public class ImageInfoDialog : InputDialog
    {
        public ImageInfoDialog() : this(true, null) { }
        public ImageInfoDialog(bool ResolutionReadOnly, Control ClientControl)
            : this(new ImageInfoWinCtrl(ResolutionReadOnly, ClientControl))
        {
        }
        private ImageInfoDialog(ImageInfoWinCtrl Editor)
            : base(Editor)
        {
            ImageInfoWinCtrl_ = Editor;
            Text = "Image information";
            Editor.ImageInfoDataModified += (s, e) => UpdateButtons();
        }

        private readonly ImageInfoWinCtrl ImageInfoWinCtrl_;
        public ImageInfoWinCtrl ImageInfoWinCtrl => ImageInfoWinCtrl_;

        /// <summary>
        /// A copy of the edited information; assigning shows a copy and makes it the reset value.
        /// </summary>
        public ImageInfo ImageInfo
        {
            get => ImageInfoWinCtrl_.ImageInfo;
            set { ImageInfoWinCtrl_.ImageInfo = value; UpdateButtons(); }
        }
        /// <summary>
        /// The information the Reset button returns to.
        /// </summary>
        public ImageInfo ImageInfoReset
        {
            get => ImageInfoWinCtrl_.ImageInfoReset;
            set => ImageInfoWinCtrl_.ImageInfoReset = value;
        }

        private bool ButtonAutoEnable_ = false;
        public bool ButtonAutoEnable
        {
            get => ButtonAutoEnable_;
            set { ButtonAutoEnable_ = value; UpdateButtons(); }
        }
        private void UpdateButtons()
        {
            bool en = !ButtonAutoEnable_ || ImageInfoWinCtrl_.ImageInfoValid;
            InputWinCtrl.ButtonOK_Enabled = en;
            InputWinCtrl.ButtonApply_Enabled = en;
        }
    }
}
