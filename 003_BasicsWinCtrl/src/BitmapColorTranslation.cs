using System;

namespace BasicsWinCtrl
{
  public class BitmapColorTranslation
  {
  }
}
