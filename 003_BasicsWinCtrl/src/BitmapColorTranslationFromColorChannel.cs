using System;

namespace BasicsWinCtrl
{
  public class BitmapColorTranslationFromColorChannel
  {
  }
}
