namespace BasicsWinCtrl
{
  /// <summary>The value on [0,1] of a (stored or derived) colour channel.</summary>
  public class BitmapColorTranslationFromColorChannel : BitmapColorTranslation
  {
    public ColorChannel ColorChannel { get; private set; }

    public BitmapColorTranslationFromColorChannel(ColorChannel ColorChannel)
    { this.ColorChannel = ColorChannel; }

    public override double Translate(Color64 Color)
    { return ColorChannel.ToColor64Filter()(Color); }
  }
}
