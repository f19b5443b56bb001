/*
 * Holds a two-dimensional floating-point dose plan with its unit, resolution, isocenter and tags,
 * and turns it into a grayscale BitmapManaged. ToBitmapManaged first resolves the dose unit from
 * the default unit system. It then copies each row into a rectangular buffer as wide as the widest
 * row, tracking the smallest and largest non-NaN values, and maps every value linearly onto the
 * color channel range, writing the same level to red, green and blue. The result carries the
 * plan's name, unit id and SI dose range on each channel, the machine tag as source info, and an
 * isocenter fiducial when IsoCenter is regular.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;
using BitmapManaged = BasicsWinCtrl.BitmapManaged;
using ImageInfo = BasicsWinCtrl.ImageInfo;
using ImageContext = BasicsWinCtrl.ImageContext;
using SourceInfo = BasicsWinCtrl.SourceInfo;
using Bitmap64 = BasicsWinCtrl.Bitmap64;
using Bitmap48bppRGB = BasicsWinCtrl.Bitmap48bppRGB;
using BitmapPointSelector = BasicsWinCtrl.BitmapPointSelector;
using BitmapPointSelectorExtensions = BasicsWinCtrl.BitmapPointSelectorExtensions;
using ColorChannel = BasicsWinCtrl.ColorChannel;
using Color64 = BasicsWinCtrl.Color64;
using DrawingFormsExtensions = BasicsWinCtrl.DrawingFormsExtensions;
using ClassExtensions = BasicsWinCtrl.ClassExtensions;
using FilmQaWinCtrl;

namespace FilmQaWinCtrl
{   public class DosePlanFloat
    {
        public string   Name;

        /// <summary>
        /// Indexed as [row][column]; rows may differ in length, and Size takes its width from the
        /// longest row.
        /// </summary>
        public float[][] DosePlan;
        public string    DoseUnit;

        /// <summary>
        /// NaN in either coordinate marks the point as unset; ToBitmapManaged adds the isocenter
        /// fiducial only when IsRegular() holds.
        /// </summary>
        public System.Drawing.PointF IsoCenter    = new System.Drawing.PointF(float.NaN, float.NaN);
        public System.Drawing.PointF ResolutionDpi = new System.Drawing.PointF(float.NaN, float.NaN);    // Pixels per inch, horizontal, vertical

        public object TagPatient;
        public object TagMachine;

        /// <summary>
        /// Width is the longest row and height is the row count, so rows of lengths 3, 5 and 4 give
        /// 5 x 3. The size is empty for a null or empty plan, or when every row has zero length.
        /// </summary>
        public System.Drawing.Size Size
        {
            get
            {
                if (DosePlan.IsNullOrEmpty())
                {
                    return System.Drawing.Size.Empty;
                }

                var xMax = DosePlan.LengthMax();

                return (xMax == 0 ? System.Drawing.Size.Empty :
                    new System.Drawing.Size(xMax, DosePlan.Length));
            }
        }

        public BitmapManaged ToBitmapManaged()
        {
            var Size = this.Size;

            // The cast comes from the first unit group whose IndexOf finds the trimmed unit name,
            // indexed by that same name; a blank or missing unit throws before any pixel work is
            // done.
            IUnitCast DoseUnitCast = null;
            {
                var DoseUnit = this.DoseUnit?.Trim();
                if (DoseUnit.IsNullOrEmpty()) throw new System.Exception("DosePlanFloat.ToBitmapManaged: Dose unit not assigned.");

                var UnitSystem = Basics.UnitSystem.Default;

                var _DoseUnit = UnitSystem.Units.First(ux => ux.IndexOf(DoseUnit) >= 0);

                DoseUnitCast = _DoseUnit[DoseUnit];
            }

            float[][] DoseMap_SI = new float[DosePlan.Length][];

            float DoseMin_SI = float.MaxValue;
            float DoseMax_SI = float.MinValue;

            for (int iy = 0; iy < DoseMap_SI.Length; iy++)
            {   var doseRow_px = DosePlan[iy];

                // Every row gets Size.Width entries, so cells past the end of a shorter source row
                // keep the float default 0 and are not counted in the minimum or maximum.
                var DoseRow = new float[Size.Width];

                int ixMax = doseRow_px.LengthSafe();

                for (int ix = 0; ix < ixMax; ix++)
                {
                    var doseMap_Val = doseRow_px[ix];

                    DoseRow[ix] = doseMap_Val;

                    // NaN is still copied into the row, but it does not take part in the minimum
                    // and maximum.
                    if (float.IsNaN(doseMap_Val))
                        continue;

                    DoseMin_SI = Math.Min(DoseMin_SI, doseMap_Val);
                    DoseMax_SI = Math.Max(DoseMax_SI, doseMap_Val);
                }

                DoseMap_SI[iy] = DoseRow;
            }

            // The minimum and maximum are found in the plan's own unit and only then converted to
            // SI for the range stored on the image.
            var DoseRangeSI = new RangeScalar(DoseUnitCast.ToSI(DoseMin_SI), DoseUnitCast.ToSI(DoseMax_SI));

            var DoseRangeSIMin = DoseRangeSI.Min;

            // Maps the SI range width onto the full channel: with an SI range from 1 to 3, a value
            // of 2 gives (2 - 1) * ColorChannelMax / 2, which is half the channel maximum.
            var scl = Color64.ColorChannelMax / DoseRangeSI.Width;

            Bitmap48bppRGB doseBitmap = new Bitmap48bppRGB(Size, this.ResolutionDpi);

            for (int iy = 0; iy < DoseMap_SI.Length; iy++)
            {   var DoseRow = DoseMap_SI[iy];

                for (int ix = 0; ix < DoseRow.Length; ix++)
                {
                    // The level is clamped to 0 through ColorChannelMax, so values outside the
                    // range saturate at black or white.
                    var cVal = (int)Math.Min((int)Color64.ColorChannelMax, Math.Max(0, ((DoseUnitCast.ToSI(DoseRow[ix]) - DoseRangeSIMin) * scl).ToInt()));

                    doseBitmap[ix, iy] = Color64.FromArgb(cVal, cVal, cVal);
                }
            }

            // The managed bitmap is created even for an empty size; a null result throws with the
            // default bitmap type name, the size and the resolution.
            BitmapManaged bitmapManaged = BitmapManaged.New(Size, this.ResolutionDpi);

            if (bitmapManaged == null)
            {
                throw new Exception(GetType().Name + ".ToBitmapManaged: Unable to instantiate bitmap of type " + (BitmapManaged.TypeDefault != null ? BitmapManaged.TypeDefault.Name : "null") + ", Size = " + Size + ", Resolution " + this.ResolutionDpi + " dpi.");
            }

            // An empty plan returns here, before Bitmap64, the name or any channel metadata is
            // assigned.
            if (Size.IsEmpty)
            {
                return bitmapManaged;   // With null bitmap; as is.
            }

            bitmapManaged.Bitmap64 = doseBitmap;
            bitmapManaged.Name = this.Name;
            {
                var imageInfo = bitmapManaged.ImageContext.ImageInfo;

                imageInfo.Name[ColorChannel.Red   ] = this.Name;
                imageInfo.Name[ColorChannel.Green ] = this.Name;
                imageInfo.Name[ColorChannel.Blue  ] = this.Name;

                imageInfo.UnitId[ColorChannel.Red   ] = DoseUnitCast.Id;
                imageInfo.UnitId[ColorChannel.Green ] = DoseUnitCast.Id;
                imageInfo.UnitId[ColorChannel.Blue  ] = DoseUnitCast.Id;

                imageInfo.Range[ColorChannel.Red   ] = DoseRangeSI;
                imageInfo.Range[ColorChannel.Green ] = DoseRangeSI;
                imageInfo.Range[ColorChannel.Blue  ] = DoseRangeSI;

                // A string tag fills both manufacturer and product name, and a SourceInfo tag is
                // assigned directly; any other tag leaves the source info as it is.
                if (this.TagMachine is string)
                    bitmapManaged.ImageContext.SourceInfo = new SourceInfo { Manufacturer = this.TagMachine as string, ProductName = this.TagMachine as string };

                else if (this.TagMachine is SourceInfo)
                    bitmapManaged.ImageContext.SourceInfo = this.TagMachine as SourceInfo;
            }

            if (IsoCenter.IsRegular())
            {   // Isocenter
                // Replaces any existing fiducials with this single isocenter point.
                bitmapManaged.Fiducials = new BitmapPointSelector[]
                {   new BitmapPointSelector
                    {   Point = IsoCenter,

                        Name = "iso-center '" + this.Name + "'",
                        Text = "iso-center",

                        PointType = BitmapPointSelector.PointTypes.Isocenter,
                        PointerStyle = BitmapPointSelector.PointTypes.Isocenter.ToPointerStyle(),
                        PointerColor = System.Drawing.Color.DarkGreen
                    }
                };
            }

            return bitmapManaged;
        }
    }
}
