namespace BasicsWinCtrl
{
  /// <summary>
  /// Access to the pixels of one row of an image.
  /// </summary>
  public abstract class BitmapRow
  {
    public int Row { get; protected set; }
    public abstract Color64 this[int x] { get; set; }
  }
}
