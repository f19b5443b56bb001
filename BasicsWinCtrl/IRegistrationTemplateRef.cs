namespace BasicsWinCtrl
{
  /// <summary>Holder of a registration template.</summary>
  public interface IRegistrationTemplateRef
  {
    RegistrationTemplate RegistrationTemplate { get; set; }
  }
}
