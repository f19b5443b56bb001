using System;

namespace BasicsWinCtrl
{
  public class RegistrationDetectionSet
  {
  }
}
