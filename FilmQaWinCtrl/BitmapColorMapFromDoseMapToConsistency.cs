using System;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Consistency of each channel with the mean dose of the three channels.
    /// </summary>
    [System.ComponentModel.DisplayName("Channel consistency map")]
    [System.ComponentModel.Description("Offset of the dose value of each color channel from the mean dose of all channels.")]
    public class BitmapColorMapFromDoseMapToConsistency : BitmapColorMapFromDoseMapToConsistencyNorm
    {
        public static string NameColorChannel_Prefix = "Consistency";

        public BitmapColorMapFromDoseMapToConsistency()
        {
            Icon = Resources.Icons.PreDef.FilmConsistencySingleChannel;

            NameColorChannel[ColorChannel.Red] = NameColorChannel_Prefix + " R - mean";
            NameColorChannel[ColorChannel.Green] = NameColorChannel_Prefix + " G - mean";
            NameColorChannel[ColorChannel.Blue] = NameColorChannel_Prefix + " B - mean";
        }

        public BitmapColorMapFromDoseMapToConsistency(BitmapColorMapFromDoseMapToConsistency From) : base(From)
        {
        }

        /// <summary>
        /// Each channel shows its distance from the mean of the three doses. Example with R=1.0,
        /// G=1.1, B=0.9: the mean is 1.0 and the channels are 0.0, 0.1 and 0.1; in relative mode
        /// they are divided by the mean.
        /// </summary>
        public override ColorF ColorFMap(ColorF colDose)
        {
            double Mean = (colDose.R + colDose.G + colDose.B) / 3.0;
            double Norm = RelativeConsistency ? Mean : 1.0;

            return ColorF.FromArgb(colDose.A,
                                   (float)Range[ColorChannel.Red].ScaleTo01(Math.Abs(colDose.R - Mean) / Norm),
                                   (float)Range[ColorChannel.Green].ScaleTo01(Math.Abs(colDose.G - Mean) / Norm),
                                   (float)Range[ColorChannel.Blue].ScaleTo01(Math.Abs(colDose.B - Mean) / Norm)
                                   );
        }

        #region ICloneable Members

        override public object Clone() { return new BitmapColorMapFromDoseMapToConsistency(this); }

        #endregion
    }
}
