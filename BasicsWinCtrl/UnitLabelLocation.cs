namespace BasicsWinCtrl
{
    /// <summary>
    /// Where a unit number control shows the unit: Left behind the label text in the label
    /// ("length [mm]"), Before the label text ("[mm] length"), GlobalStringFirst with the number
    /// in the text field ("12.5 mm"), where another cast of the unit can be typed as well.
    /// </summary>
    public enum UnitLabelLocation
    {
        Left = 0,
        Before = 1,
        GlobalStringFirst = 2,
    }
}
