using System;
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Consistency of each channel with the median dose of the three channels.
    /// </summary>
    [System.ComponentModel.DisplayName("Channel consistency map to median")]
    [System.ComponentModel.Description("Offset of the dose value of each color channel from the median dose of all channels.")]
    public class BitmapColorMapFromDoseMapToConsistencyMedian : BitmapColorMapFromDoseMapToConsistencyNorm
    {
        public static string NameColorChannel_Prefix = "Consistency";

        public BitmapColorMapFromDoseMapToConsistencyMedian()
        {
            Icon = Resources.Icons.PreDef.FilmConsistencySingleChannel;

            NameColorChannel[ColorChannel.Red] = NameColorChannel_Prefix + " R - median";
            NameColorChannel[ColorChannel.Green] = NameColorChannel_Prefix + " G - median";
            NameColorChannel[ColorChannel.Blue] = NameColorChannel_Prefix + " B - median";
        }

        public BitmapColorMapFromDoseMapToConsistencyMedian(BitmapColorMapFromDoseMapToConsistencyMedian From) : base(From)
        {
        }

        /// <summary>
        /// Each channel shows its distance from the median of the three doses, so one outlying
        /// channel does not shift the reference. Example with R=1.0, G=1.1, B=0.5: the median is
        /// 1.0 and the channels are 0.0, 0.1 and 0.5; in relative mode they are divided by the
        /// median.
        /// </summary>
        public override ColorF ColorFMap(ColorF colDose)
        {
            double Median = Math.Max(Math.Min(colDose.R, colDose.G), Math.Min(Math.Max(colDose.R, colDose.G), colDose.B));
            double Norm = RelativeConsistency ? Median : 1.0;

            return ColorF.FromArgb(colDose.A,
                                   (float)Range[ColorChannel.Red].ScaleTo01(Math.Abs(colDose.R - Median) / Norm),
                                   (float)Range[ColorChannel.Green].ScaleTo01(Math.Abs(colDose.G - Median) / Norm),
                                   (float)Range[ColorChannel.Blue].ScaleTo01(Math.Abs(colDose.B - Median) / Norm)
                                   );
        }

        #region ICloneable Members

        override public object Clone() { return new BitmapColorMapFromDoseMapToConsistencyMedian(this); }

        #endregion
    }
}
