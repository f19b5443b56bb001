using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedCommandInvoker
  {
  }
}
