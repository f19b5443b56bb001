namespace BasicsWinCtrl
{
  /// <summary>Whether a map works on each colour channel apart (TripleChannel) or on one value for all (Single).</summary>
  public enum BitmapColorTripleSourceMode { Single = 0, TripleChannel = 1 }
}
