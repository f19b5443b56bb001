/*
 * Reads an RT dose DICOM stream into one DosePlanFloat per frame. Read looks up tags by group and
 * element number to get the grid size, frame count, bit depth, pixel spacing, dose scaling and
 * dose unit. It checks that the pixel data is long enough for the whole grid and then decodes
 * every voxel, scaling it by the Dose Grid Scaling. Each plan's isocentre is set to its grid
 * centre.
 */
using Basics;
using BasicsWinCtrl;

using System;

using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;


namespace FilmQaWinCtrl
{
  [DisplayName("Eclipse")]
  [FileExtension("dcm")]
  [DisplayIcon("Varian")]
  [Description("Varian Eclipse dicom file format.")]
  public class DosePlanReaderEclipse : IDosePlanFloatReader
  {
    static DicomTagDefinition TagDef_PixelSpacing = DicomTags.Tag("Pixel Spacing");
    static DicomTagDefinition TagDef_DoseUnits = DicomTags.Tag("Dose Units");
    static DicomTagDefinition TagDef_DoseScaling = DicomTags.Tag("Dose Grid Scaling");
    static DicomTagDefinition TagDef_PixelData = DicomTags.Tag("Pixel Data");


    #region Properties
    private IDicom Dicom
    {
      get
      {
        return DosePlanReaderTypes.DicomAccessor;
      }
    }
    #endregion

    #region Methods

    public DosePlanFloat[] Read(System.IO.Stream Stream)
    {
      List<DosePlanFloat> list = new List<DosePlanFloat>();
      float dxIsoX, dyIsoY;
      IDicom Dicom_ = Dicom;
      DicomTagData[] TagData = Dicom_.ParseTags(Stream, Dicom_.ParseTagsAvailable(Stream));
      DicomTagData PixelData = TagData.Find(0x7fe0, 0x0010);

      // Patient Name (0010,0010) becomes every plan's Name.
      String ImageID = TagData.Find(0x0010, 0x0010).strData;

      int Width = int.Parse(TagData.Find(0x0028, 0x0011).strData);
      int Height = int.Parse(TagData.Find(0x0028, 0x0010).strData);
      // Number of Frames is optional; without it the file yields one plan.
      int NumFrames = (TagData.Find(0x0028, 0x0008) != null ? int.Parse(TagData.Find(0x0028, 0x0008).strData) : 1);
      int BitsAllocated = int.Parse(TagData.Find(0x0028, 0x0100).strData);
      int BitsStored = int.Parse(TagData.Find(0x0028, 0x0101).strData);
      int HighBit = int.Parse(TagData.Find(0x0028, 0x0102).strData);
      // Pixel Spacing lists row spacing before column spacing, so index 1 is the horizontal step
      // and index 0 the vertical one, both in millimetres.
      float pw = float.Parse(((object[])TagData.Find(0x0028, 0x0030).Data)[1].ToString());
      float ph = float.Parse(((object[])TagData.Find(0x0028, 0x0030).Data)[0].ToString());
      float fScaling = float.Parse(TagData.Find(0x3004, 0x000E).strData);
      string DoseUnit = TagData.Find(0x3004, 0x0002).strData.ToUpper();
      // Units are compared upper-cased and rewritten as "Gy" or "cGy"; any other value stays
      // upper-cased.
      switch (DoseUnit)
      {
        case "GY":
          DoseUnit = "Gy";
          break;
        case "CGY":
          DoseUnit = "cGy";
          break;
      }


      //BrainLAB & Incisive:
      //Doses stored as unsigned shorts(16 bits / 2 bytes), no conversion needed

      //Eclipse:
      //Doses stored as 32bit floats(4 bytes)
      //ECLIPSE tags describe zero-dose voxels with the 32bit value 2147483647, substitution of these values with zeroes needed

      object oPixelData =TagData.Find(0x7fe0, 0x0010).Data;
      // Pixel data is used as bytes; a ushort array is expanded to two bytes per value in
      // BitConverter order, and any other type leaves bytes null, which fails the length check for
      // any non-empty grid.
      byte[] bytes = oPixelData is byte[] ? oPixelData as byte[]:
        oPixelData is ushort[] ? (oPixelData as ushort[]).Convert(usx => BitConverter.GetBytes(usx)).Merge():
        null;
      if (Width < 0 || Height < 0 || NumFrames < 0)
      {
        throw new System.IO.InvalidDataException("Invalid dose grid dimensions " + Width + " x " + Height + " x " + NumFrames + ".");
      }
      // Bytes per voxel follow Bits Stored for 16 and 32, otherwise Bits Allocated divided by 8,
      // at least 1.
      int bytesPerPixel = BitsStored == 16 ? 2 : BitsStored == 32 ? 4 : Math.Max(1, BitsAllocated / 8);
      // Computed as long so large grids cannot overflow: 100 x 100 pixels x 10 frames at 4 bytes
      // needs 400000 bytes.
      long requiredBytes = (long)NumFrames * Width * Height * bytesPerPixel;
      long availableBytes = bytes == null ? 0 : bytes.LongLength;
      if (requiredBytes > availableBytes)
      {
        throw new System.IO.InvalidDataException("Pixel data too short for dose grid " + Width + " x " + Height + " x " + NumFrames + ".");
      }
      for (int iFrame = 0; iFrame < NumFrames; iFrame++)
      {

        DosePlanFloat dplan = new DosePlanFloat();

        uint intValue;
        uint ZeroRef = 2147483647; // (0xFFFFFFFF / 2);
        ushort ushortValue;
        int offset = 0;
        byte[] miniBffr = new byte[4];
        float fValueMax;
        float fValueMin;

        float[][] fvalues = new float[Height][];
        fValueMax = 0;
        fValueMin = 1000000;
        for (int yHeight = 0; yHeight < Height; yHeight++)
        {
          fvalues[yHeight] = new float[Width];
          for (int xWidth = 0; xWidth < Width; xWidth++)
          {
            // Only 16 and 32 stored bits are decoded; for any other depth every voxel stays 0.
            switch (BitsStored)
            {
              case 16:
                offset = (iFrame * Width * Height) + (Width * yHeight) + xWidth;
                // 16-bit values are read straight from the ushort array rather than from bytes.
                ushortValue = ((ushort[])TagData.Find(0x7fe0, 0x0010).Data)[offset];
                fvalues[yHeight][xWidth] = Convert.ToSingle(ushortValue) * fScaling;
                break;
              case 32:
                // Frame-major layout: with Width 4 and Height 3, frame 1, row 2, column 1 gives 12
                // + 8 + 1 = 21, read from bytes 84 to 87.
                offset = (iFrame * Width * Height) + (Width * yHeight) + xWidth;
                miniBffr[0] = bytes[offset * 4];
                miniBffr[1] = bytes[offset * 4 + 1];
                miniBffr[2] = bytes[offset * 4 + 2];
                miniBffr[3] = bytes[offset * 4 + 3];
                // The four bytes are combined into an unsigned integer in BitConverter order,
                // which is then multiplied by the scaling.
                intValue = BitConverter.ToUInt32(miniBffr, 0);
                if (intValue == ZeroRef)
                {
                  intValue = 0;
                }
                fvalues[yHeight][xWidth] = Convert.ToSingle(intValue) * fScaling;
                break;
            }


            if (fvalues[yHeight][xWidth] > fValueMax)
            {
              fValueMax = fvalues[yHeight][xWidth];
            }
            if (fvalues[yHeight][xWidth] < fValueMin)
            {
              fValueMin = fvalues[yHeight][xWidth];
            }
          }
        }


        // Isocentre at the grid centre in pixel units: a width of 5 gives 2.
        float dIsoX = 0.5f * (Width - 1);
        float dIsoY = 0.5f * (Height - 1);

        dplan.DoseUnit = DoseUnit;
        dplan.Name = ImageID;
        dplan.DosePlan = fvalues;
        dplan.IsoCenter = new PointF(dIsoX, dIsoY);
        // 25.4 mm per inch: a 2.5 mm spacing gives 10.16 dpi.
        dplan.ResolutionDpi = new PointF(25.4f / pw, 25.4f / ph);
        list.Add(dplan);
      }

      // Copies the plans into an array of NumFrames entries, one for each frame in order.
      DosePlanFloat[] dpOut = new DosePlanFloat[NumFrames];
      for (int ix = 0; ix < NumFrames; ix++)
      {
        dpOut[ix] = list[ix];
      }
      return dpOut;
    }

    #endregion
  }
}
