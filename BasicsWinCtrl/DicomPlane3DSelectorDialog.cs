using System;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Dialog that opens a DICOM image cube and selects the plane to be interpolated. OK raises
    /// <see cref="Assigned"/>, whose handlers take <see cref="BitmapInterpolated"/>.
    /// </summary>
    public class DicomPlane3DSelectorDialog : InputDialog
    {
        #region Constructors
        public DicomPlane3DSelectorDialog()
          : base(new DicomPlane3DSelectorWinCtrl(), "Open a Dicom file and select the plane whose image is interpolated.")
        {
            InputWinCtrl.ButtonOK_Click += (s, e) => Assigned?.Invoke(this, EventArgs.Empty);
        }
        #endregion Constructors

        #region Properties
        public DicomPlane3DSelectorWinCtrl DicomPlane3DSelectorWinCtrl
        {
            get { return (DicomPlane3DSelectorWinCtrl)InputWinCtrl.ClientControl; }
        }

        /// <summary>The file dialog opens as soon as the dialog is shown.</summary>
        public bool AutoOpenFileDialog { get; set; }

        public BitmapManaged BitmapInterpolated
        {
            get { return DicomPlane3DSelectorWinCtrl.BitmapInterpolated; }
        }

        /// <summary>Raised when the user confirms the selected plane.</summary>
        public event EventHandler Assigned;
        #endregion Properties

        #region Public Methods
        public void Clear()
        {
            DicomPlane3DSelectorWinCtrl.Clear();
        }

        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            DicomPlane3DSelectorWinCtrl.GetObjectData(prefix, info, context);
        }

        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            DicomPlane3DSelectorWinCtrl.SetObjectData(prefix, info, context);
        }
        #endregion Public Methods

        #region Events
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (AutoOpenFileDialog) DicomPlane3DSelectorWinCtrl.OpenFileDialog();
        }
        #endregion Events
    }
}
