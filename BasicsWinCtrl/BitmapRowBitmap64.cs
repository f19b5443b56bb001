namespace BasicsWinCtrl
{
  /// <summary>
  /// A row of a managed Bitmap64.
  /// </summary>
  public class BitmapRowBitmap64 : BitmapRow
  {
    private readonly IBitmap64 Bitmap;

    public BitmapRowBitmap64(IBitmap64 Bitmap, int Row)
    {
      this.Bitmap = Bitmap;
      this.Row = Row;
    }

    public override Color64 this[int x]
    {
      get { return Bitmap[x, Row]; }
      set { Bitmap[x, Row] = value; }
    }
  }
}
