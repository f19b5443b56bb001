using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Dialog that opens a DICOM file and selects images from it; after OK the caller takes
    /// <see cref="BitmapManagedArray"/> filtered by the control's BitmapManagedSelectedIndices.
    /// </summary>
    public class OpenDicomFileDialog : InputDialog
    {
        public OpenDicomFileDialog()
          : base(new OpenDicomFileWinCtrl(), "Open a Dicom file and select its images.")
        {
        }

        public OpenDicomFileWinCtrl OpenDicomFileWinCtrl
        {
            get { return (OpenDicomFileWinCtrl)InputWinCtrl.ClientControl; }
        }

        public bool BitmapManagedMultiSelection
        {
            get { return OpenDicomFileWinCtrl.BitmapManagedMultiSelection; }
            set { OpenDicomFileWinCtrl.BitmapManagedMultiSelection = value; }
        }

        public ArrayReadOnlyScalar<BitmapManaged> BitmapManagedArray
        {
            get { return OpenDicomFileWinCtrl.BitmapManagedArray; }
        }
    }
}
