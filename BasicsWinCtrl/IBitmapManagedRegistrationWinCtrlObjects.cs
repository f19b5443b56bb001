namespace BasicsWinCtrl
{
  /// <summary>Holder of a registration control and the registration it shows.</summary>
  public interface IBitmapManagedRegistrationWinCtrlObjects
  {
    BitmapManagedRegistrationWinCtrl BitmapManagedRegistrationWinCtrl { get; set; }
    CoordinateSystemF CoordinateSystem { get; }
  }
}
