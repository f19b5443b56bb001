using System;
using System.ComponentModel;

using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    ///<summary>
    ///<para>Hyper scan calibration with the reciprocal linear equation X( D ) = A + B / (D - C) for each
    ///channel (<see cref="CalibrationEquation_ReciprocalLinear"/>).</para>
    ///<para>The single channel fit of the base gives the first function. Then, a fixed number of
    ///passes, every pixel's density is scaled by the factor Δd that makes its three channel doses agree
    ///best, and the equation is fitted again to the averages of the scaled calibration patches. The
    ///last function is the calibration; Δd and ϰ2 of the calibration and consistency images are
    ///calculated with it.</para>
    ///</summary>
    [DisplayName("Hyper scan calibration, reciprocal linear")]
    [Description("Hyper scan calibration with color reciprocal linear vs dose relation X( D ) = A + B / (D - C)\n"
        + "and pixel wise density scaling making the red, green and blue doses agree.")]
    public class CalibrationFromHyperScan_ReciprocalLinear : CalibrationFromHyperScanBase
    {
        /// <summary>
        /// Number of fit passes with scaled densities, as in the base's iteration.
        /// </summary>
        private const int CorrelationPasses = 7;

        public CalibrationFromHyperScan_ReciprocalLinear()
        {
            CalibrationFromSingleChannelType = typeof(CalibrationEquation_ReciprocalLinear);
        }

        public CalibrationFromHyperScan_ReciprocalLinear(CalibrationFromHyperScan_ReciprocalLinear From) : base(From)
        {
        }

        public override object Clone()
        {
            return new CalibrationFromHyperScan_ReciprocalLinear(this);
        }

        /// <summary>
        /// Sets the single channel type again after the base cleared it.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            CalibrationFromSingleChannelType = typeof(CalibrationEquation_ReciprocalLinear);
        }

        ///<summary>Calculates the calibration from the assigned data.</summary>
        public override bool Correlate()
        {
            if (!CorrelateBase()) return false;
            try
            {
                CalibrationEquation equation = CalibrationFromSingleChannelType.New() as CalibrationEquation;
                CalibrationFunction function = CalibrationFunction0;
                ArrayOfAnyType<CalibrationPointIndices, double[]> points = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
                points[CalibrationPointIndices.Target] = CalibrationValue_SI;
                // Pixels outside the alpha mask keep the factor 1.
                IBitmapDblGray[] bm_Δd = BitmapCalibration_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                IBitmapDblGray[] bm_ϰ2 = BitmapCalibration_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                IBitmapDbl[] bm_X = BitmapCalibration_A.Convert(bx => new BitmapDoubleRGB(bx.Size, bx.Resolution));
                for (int pass = 0; pass < CorrelationPasses; pass++)
                {
                    X2D x2d = new X2D_TripleChannelDensity(function.FromRed.Fcts, function.FromGreen.Fcts, function.FromBlue.Fcts);
                    Update_Δd_ϰ2(x2d, BitmapCalibration_A, BitmapCalibration_R, BitmapCalibration_G, BitmapCalibration_B, bm_Δd, bm_ϰ2);
                    Update_X_Δd(BitmapCalibration_A, BitmapCalibration, bm_X, bm_Δd);
                    ArrayOfAnyType<ColorChannel, ArrayStatistics>[] stats = bm_X.ToStatisticsArray();
                    points[CalibrationPointIndices.Red] = stats.Convert(asx => asx[ColorChannel.Red].Ave);
                    points[CalibrationPointIndices.Green] = stats.Convert(asx => asx[ColorChannel.Green].Ave);
                    points[CalibrationPointIndices.Blue] = stats.Convert(asx => asx[ColorChannel.Blue].Ave);
                    equation.Correlate(points);
                    function = equation.CalibrationFunction;
                }

                // Δd and ϰ2 of the final function, for the calibration and the consistency images.
                X2D x2dFinal = new X2D_TripleChannelDensity(function.FromRed.Fcts, function.FromGreen.Fcts, function.FromBlue.Fcts);
                BitmapCalibration_Δd = BitmapCalibration_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                BitmapCalibration_ϰ2 = BitmapCalibration_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                Update_Δd_ϰ2(x2dFinal, BitmapCalibration_A, BitmapCalibration_R, BitmapCalibration_G, BitmapCalibration_B, BitmapCalibration_Δd, BitmapCalibration_ϰ2);
                if (BitmapConsistency.IsNotNullOrEmpty())
                {
                    BitmapConsistency_Δd = BitmapConsistency_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                    BitmapConsistency_ϰ2 = BitmapConsistency_A.Convert(bx => new BitmapDoubleGray(bx.Size, bx.Resolution, 1));
                    Update_Δd_ϰ2(x2dFinal, BitmapConsistency_A, BitmapConsistency_R, BitmapConsistency_G, BitmapConsistency_B, BitmapConsistency_Δd, BitmapConsistency_ϰ2);
                }
                else BitmapConsistency_Δd = BitmapConsistency_ϰ2 = null;
                BitmapCalibration_ϰ2_Statistics = BitmapCalibration_ϰ2.Convert(bmx => bmx.ToStatistics());
                BitmapConsistency_ϰ2_Statistics = BitmapConsistency_ϰ2?.Convert(bmx => bmx.ToStatistics());
                // The dose maps are built again, lazily, with the new function and Δd.
                BitmapCalibration_D = BitmapConsistency_D = null;
                BitmapCalibration_X_Δd = BitmapConsistency_X_Δd = null;
                CalibrationFunction = function;
                IsValid = CalibrationFunction.IsNotNullAndValid();
                DataChanged = true;
                return IsValid;
            }
            catch (Exception e)
            {
                ExceptionRequest(GetType().Name + ".Correlate: Exception correlating hyper scan calibration.", e);
                return false;
            }
        }
    }
}
