using System;

namespace BasicsWinCtrl
{
  public class RegistrationTemplateColl
  {
  }
}
