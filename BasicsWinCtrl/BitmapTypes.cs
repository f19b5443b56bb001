namespace BasicsWinCtrl
{
  /// <summary>
  /// Kind of content of a bitmap. The aliases name the same kinds.
  /// </summary>
  public enum BitmapTypes
  {
    None = 0,
    Film = 1, Scan = 2, Color = 3, Gray = 4, ContentBitmap = 5,
    Dose = 10, CalculatedDose = 11, Dose3D = 12, Dose3DMC = 13,
    RelThickness = 20, CalculatedRelThickness = 21, Thickness = 22,
    Consistency = 30, Uniformity = 31,
    XrayTransmission = 40, Signal = 41,
    Pass00 = 50,

    DoseMap = Dose, RelativeThickness = RelThickness, RelativeThicknessMap = RelThickness, ConsistencyMap = Consistency,
  }
}
