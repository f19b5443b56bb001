/*
 * Reads a DICOM stream into bitmaps through an IDicom object created on first use from the type
 * set on DicomPlane3DSelectorWinCtrl, and returns an empty array instead of throwing when that
 * object is unavailable, nothing is selected or reading fails.
 */
using Basics;
using BasicsWinCtrl;

using System;
using System.ComponentModel;

namespace FilmQaWinCtrl
{
  [DisplayName("DICOM")]
  [FileExtension("dcm")]
  [DisplayIcon("DicomHand")]
  [Description("General DICOM dose plan reader.")]
  public class DosePlanReaderDicom : ObjectBase, IDosePlanReader
  {
    private IDicom Dicom_;
    /// <summary>
    /// Created once and cached; while DicomPlane3DSelectorWinCtrl.DicomType is unassigned it
    /// reports and returns null, so a later call tries again.
    /// </summary>
    private IDicom Dicom
    {
      get
      {
        if (Dicom_ == null)
        {
          if (DicomPlane3DSelectorWinCtrl.DicomType == null)
          {
            ExceptionRequest(GetType().Name + ".Dicom.get: " + typeof(DicomPlane3DSelectorWinCtrl).Name + ".DicomType not assigned, unable to provide IDicom object.");
            return null;
          }
          Dicom_ = DicomPlane3DSelectorWinCtrl.DicomType.New() as IDicom;
        }
        return Dicom_;
      }
    }

    public BitmapManaged[] Read(System.IO.Stream Stream)
    {
      try
      {
        IDicom Dicom_ = Dicom;
        if (Dicom_ == null)
        {
          ExceptionRequest(GetType().Name + ".InvokeOpenFileDialog: Dicom handler not assigned, unable to proceed.");
          return new BitmapManaged[0];
        }

        // Handed to DicomRead with ThrowException turned off.
        IExceptionRequester CmdOut = new ExceptionCollector() { ThrowException = false };
        DicomPlane3DSelectorWinCtrl.DicomBitmapManagedCube3D Selected = DicomPlane3DSelectorWinCtrl.DicomRead(Stream, Dicom_, CmdOut);

        if (Selected != null)
        {
          // The first bitmap carries the whole cube in its Tag, so the volume can be reached from
          // the returned array.
          if (Selected.BitmapFArray.LengthSafe() > 0) Selected.BitmapFArray[0].Tag = Selected;
          return Selected.ToBitmapManagedArray();
        }
      }
      catch (Exception e)
      {
        ExceptionRequest("DicomWinCtrl.bt_OpenFile_Click: Exception opening Dicom stream" + ((Stream is System.IO.FileStream ? " '" + (Stream as System.IO.FileStream).Name + "'" : string.Empty)) + ".", e);
      }

      return new BitmapManaged[0];
    }
  }

}
