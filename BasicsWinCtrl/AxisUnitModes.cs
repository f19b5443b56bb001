namespace BasicsWinCtrl
{
    /// <summary>
    /// How a pixel coordinate on an image axis is shown: in pixels, as physical length (SI metres
    /// from the image resolution), or as physical position relative to the centre of a reference
    /// range. The other names are the callers' names of these three modes.
    /// </summary>
    public enum AxisUnitModes
    {
        Pixel = 0,
        Length = 1,
        Position = 2,

        pix = Pixel,
        Length_m = Length,
        metre = Length,
        mm = Length,
        MilliMeter = Length,
        Physical = Length,
        Detector = Length,
        MillimeterPixel = Length,
        Position_mm = Position,
        InPlane = Position,
    }
}
