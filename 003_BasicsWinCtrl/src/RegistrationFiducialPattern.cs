using System;

namespace BasicsWinCtrl
{
  public class RegistrationFiducialPattern
  {
  }
}
