using System;

namespace BasicsWinCtrl
{
  public interface IRegistrationTemplateRef
  {
  }
}
