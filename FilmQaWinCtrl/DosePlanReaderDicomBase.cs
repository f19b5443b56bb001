/*
 * Reads a DICOM dose stream into a stack of bitmaps and attaches slice geometry to each. Read
 * parses tags and bitmaps through the IDicom accessor from DosePlanReaderTypes. It derives each
 * slice's z position in metres from the Grid Frame Offset Vector, spacing slices 1 mm apart when
 * that vector is absent. It takes the row and column directions from Image Orientation and the
 * corner from Image Position. The results are stored in each bitmap's Tags under
 * BitmapManagedTagDicomSliceData, together with a centre fiducial. Subclasses can supply another
 * IDicom by overriding Dicom.
 */
using Basics;
using BasicsWinCtrl;

using System;

namespace FilmQaWinCtrl
{
  [FileExtension("dcm")]
  [DisplayIcon("Reader")]
  public class DosePlanReaderDicomBase : ObjectBaseExceptionRequester
  {
    /// <summary>
    /// Key in each bitmap's Tags under which its DicomSliceData is stored.
    /// </summary>
    public const string BitmapManagedTagDicomSliceData = "DicomBitmap3DCubeSlice";

    #region Locals
    static DicomTagDefinition TagDef_DoseScaling = DicomTags.Tag("Dose Grid Scaling");
    static DicomTagDefinition TagDef_DoseUnit = DicomTags.Tag("Dose Units");
    static DicomTagDefinition TagDef_PixelSpacing = DicomTags.Tag("Pixel Spacing");
    static DicomTagDefinition TagDef_ImagePosition = DicomTags.Tag("Image Position (Patient)");
    static DicomTagDefinition TagDef_ImageOrientation = DicomTags.Tag("Image Orientation (Patient)");
    static DicomTagDefinition TagDef_SpacingBetweenSlices = DicomTags.Tag("Spacing Between Slices");
    static DicomTagDefinition TagDef_SliceThickness = DicomTags.Tag("Slice Thickness");
    static DicomTagDefinition TagDef_FrameIncrementPointer = DicomTags.Tag("Frame Increment Pointer");
    static DicomTagDefinition TagDef_GridFrameOffsetVector = DicomTags.Tag("Grid Frame Offset Vector");
    /// <summary>
    /// The tag definitions this reader consults, gathered in one array.
    /// </summary>
    private static DicomTagDefinition[] DicomTagDataArrayUsed = new DicomTagDefinition[]
    {
      TagDef_DoseScaling,
      TagDef_DoseUnit,
      TagDef_PixelSpacing,
      TagDef_ImagePosition,
      TagDef_ImageOrientation,
      TagDef_SpacingBetweenSlices,
      TagDef_SliceThickness,
      TagDef_FrameIncrementPointer,
      TagDef_GridFrameOffsetVector
    };


    /// <summary>
    /// Inch unit, used to turn a slice spacing in metres into a per-inch value.
    /// </summary>
    private static IUnitCast uc_Length_in = Unit.Length["in"];
    #endregion
    #region Properties
    protected virtual IDicom Dicom
    {
      get
      {
        return DosePlanReaderTypes.DicomAccessor;
      }
    }
    #endregion

    #region Methods
    public virtual BitmapManaged[] Read(System.IO.Stream Stream)
    {
      double BitmapCube3DDistance_m;
      double[] BitmapCube3D_Z_m;
      PointDbl3D TopLeftFront_m;
      PointDbl3D Normal;
      PointDbl3D V1;
      PointDbl3D V2;
      ImageInfo ImageInfo;

      IDicom Dicom_ = Dicom;
      DicomTagData[] TagData = Dicom_.ParseTags(Stream, Dicom_.ParseTagsAvailable(Stream));
      BitmapManaged[] Bitmaps = Dicom_.Read(Stream);
      // Returns null, not an empty array, when the stream yields no bitmaps.
      if (Bitmaps.IsNullOrEmpty()) return null;


      // The first slice's ImageInfo and Resolution stand for the whole stack.
      ImageInfo = Bitmaps[0].ImageContext.ImageInfo.CloneSmart();
      System.Drawing.PointF Resolution = Bitmaps[0].Resolution;

      TagData = Dicom_.ParseTags(Stream, Dicom_.ParseTagsAvailable(Stream));
      DicomTagData ImagePosition = TagData.Find(TagDef_ImagePosition.Name);
      DicomTagData ImageOrientation = TagData.Find(TagDef_ImageOrientation.Name);
      DicomTagData SpacingBetweenSlices = TagData.Find(TagDef_SpacingBetweenSlices.Name);
      DicomTagData SliceThickness = TagData.Find(TagDef_SliceThickness.Name);
      DicomTagData DoseUnit = TagData.Find(TagDef_DoseUnit.Name);
      DicomTagData DoseScaling = TagData.Find(TagDef_DoseScaling.Name);
      DicomTagData FrameIncrementPointer = TagData.Find(TagDef_FrameIncrementPointer.Name);
      DicomTagData GridFrameOffsetVector = TagData.Find(TagDef_GridFrameOffsetVector.Name);

      // Default spacing of 1 mm: three slices get z = 0, 0.001 and 0.002 m.
      BitmapCube3DDistance_m = 0.001;
      BitmapCube3D_Z_m = new double[Bitmaps.Length].Assign(ix => ix * BitmapCube3DDistance_m);
      if (GridFrameOffsetVector != null)
      {
        // A single value arrives unwrapped, so it is wrapped in an array to be indexed the same
        // way.
        object[] Data = GridFrameOffsetVector.Data as object[] ?? new object[] { GridFrameOffsetVector.Data };
        // Offsets are used only when there is at least one per bitmap; otherwise a mismatch is
        // reported and the 1 mm defaults stay.
        if (Data.Length >= BitmapCube3D_Z_m.Length)
        {
          // Offsets are in millimetres and their element type decides the unboxing; an unknown
          // type is reported and the defaults kept.
          if (Data[0] is decimal) BitmapCube3D_Z_m = BitmapCube3D_Z_m.Assign(ix => 0.001 * (double)(decimal)Data[ix]);
          else if (Data[0] is float) BitmapCube3D_Z_m = BitmapCube3D_Z_m.Assign(ix => 0.001 * (float)Data[ix]);
          else if (Data[0] is double) BitmapCube3D_Z_m = BitmapCube3D_Z_m.Assign(ix => 0.001 * (double)Data[ix]);
          else ExceptionRequest(DicomTagDefinition.ToStringConverter(TagDef_GridFrameOffsetVector) + " unexpected data type '" + Data.ToString() + "'.");

          // Mean spacing from first to last offset: 0, 2.5 and 5 mm give (0.005 - 0) / 2 = 0.0025
          // m.
          BitmapCube3DDistance_m = (BitmapCube3D_Z_m[BitmapCube3D_Z_m.Length - 1] - BitmapCube3D_Z_m[0]) / (Bitmaps.Length - 1);
        }
        else ExceptionRequest(DicomTagDefinition.ToStringConverter(TagDef_GridFrameOffsetVector) + " array size mismatch, data.Length = " + Data.Length + ", bitmap.Length = " + Bitmaps.Length + ".");
      }

      //GEOMETRY
      //Original position given in mm
      TopLeftFront_m = PointDbl3D.Empty;
      // Without orientation and position tags the slice axes stay the unit x and y vectors and the
      // corner stays at the origin.
      V1 = PointDbl3D.Ex;
      V2 = PointDbl3D.Ey;
      if (ImageOrientation != null && ImagePosition != null)
      {
        // Image Orientation holds six direction cosines, the row direction and then the column
        // direction, read as V1 and V2.
        if (ImageOrientation.Data is object[])
        {
          object[] od = ImageOrientation.Data as object[];
          if (od[0] is decimal)
          {
            V1 = new PointDbl3D((double)(decimal)od[0], (double)(decimal)od[1], (double)(decimal)od[2]);
            V2 = new PointDbl3D((double)(decimal)od[3], (double)(decimal)od[4], (double)(decimal)od[5]);
          }
          else if (od[0] is float)
          {
            V1 = new PointDbl3D((double)(float)od[0], (double)(float)od[1], (double)(float)od[2]);
            V2 = new PointDbl3D((double)(float)od[3], (double)(float)od[4], (double)(float)od[5]);
          }
          else if (od[0] is double)
          {
            V1 = new PointDbl3D((double)od[0], (double)od[1], (double)od[2]);
            V2 = new PointDbl3D((double)od[3], (double)od[4], (double)od[5]);
          }
        }
        if (ImagePosition.Data is object[])
        {
          object[] o = ImagePosition.Data as object[];
          if (o[0] is decimal) TopLeftFront_m = new PointDbl3D((double)(decimal)o[0], (double)(decimal)o[1], (double)(decimal)o[2]);
          else if (o[0] is float) TopLeftFront_m = new PointDbl3D((float)o[0], (float)o[1], (float)o[2]);
          else if (o[0] is double) TopLeftFront_m = new PointDbl3D((double)o[0], (double)o[1], (double)o[2]);
          // Image Position is given in millimetres and is converted to metres here.
          TopLeftFront_m = TopLeftFront_m.ToSI(Unit.Length["mm"]);
        }
        PointDbl3D GeometryResolution = new PointDbl3D(Resolution.X, Resolution.Y, 1 / uc_Length_in.FromSI(BitmapCube3DDistance_m));
      }

      // The product of the two in-plane directions serves as the normal along which the slices are
      // stacked.
      Normal = V1 * V2;

      DicomTagData IsocenterPosition = TagData.Find(0x300a, 0x012c);
      Bitmaps.Iterate((bm, ix) =>
      {
        // TopLeft_m places each slice by moving the first corner along Normal according to that
        // slice's z.
        bm.Tags[BitmapManagedTagDicomSliceData] = new DicomSliceData()
        {
          Index = ix,
          BitmapCube3D_Z_m = BitmapCube3D_Z_m[ix],
          TopLeft_m = TopLeftFront_m + Normal.NormSqrtTo(BitmapCube3D_Z_m[ix]),
          BasisX = V1,
          BasisY = V2
        };
        // One centre cross at half width and height, for example (100, 50) on a 200 x 100 bitmap.
        bm.Fiducials = new[] { new BitmapPointSelector() { PointType = BitmapPointSelector.PointTypes.CenterCross, Point = new System.Drawing.PointF(0.5f * bm.Width, 0.5f * bm.Height) } };
        // Each bitmap is given its own CloneSmart result of the first slice's ImageInfo.
        bm.ImageContext.ImageInfo = ImageInfo.CloneSmart();
      });

      return Bitmaps;
    }
    #endregion
  }
}
