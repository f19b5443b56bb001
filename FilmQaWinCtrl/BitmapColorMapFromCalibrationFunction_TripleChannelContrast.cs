using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Triple channel dose map: a common factor teta scales the contrast 1 − X of all three channels (film thickness), chosen so that the three channel doses agree best.
    /// The optimization is that of the intensity map, with X0 = 1 kept fixed.
    /// </summary>
    [System.ComponentModel.DisplayName("Dose map using triple channel contrast optimization")]
    [DisplayIconAttribute("DoseMapFromRGB")]
    public class BitmapColorMapFromCalibrationFunction_TripleChannelContrast : BitmapColorMapFromCalibrationFunction_ChannelIntensity
    {
        public BitmapColorMapFromCalibrationFunction_TripleChannelContrast() { }

        public BitmapColorMapFromCalibrationFunction_TripleChannelContrast(BitmapColorMapFromCalibrationFunction_TripleChannelContrast From) : base(From) { }

        /// <summary>
        /// X0 = 1, the unexposed channel, so teta scales the contrast 1 − X.
        /// </summary>
        protected override double X0 => 1;

        #region ICloneable Members

        override public object Clone() { return new BitmapColorMapFromCalibrationFunction_TripleChannelContrast(this); }

        #endregion
    }
}
