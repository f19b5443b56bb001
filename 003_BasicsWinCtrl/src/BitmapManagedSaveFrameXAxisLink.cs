using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedSaveFrameXAxisLink
  {
  }
}
