namespace BasicsWinCtrl
{
  /// <summary>Turns a pixel's colour into one value (e.g. a channel's value on [0,1]).</summary>
  public abstract class BitmapColorTranslation
  {
    public abstract double Translate(Color64 Color);
  }
}
