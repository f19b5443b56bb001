namespace BasicsWinCtrl
{
    /// <summary>
    /// Shape of the thumbs of a TrackBarWinCtrl.
    /// </summary>
    public enum TrackBarSliderShapes
    {
        Triangle = 0,
        DoubleTriangle = 1,
        Rectangle = 2,
    }
}
