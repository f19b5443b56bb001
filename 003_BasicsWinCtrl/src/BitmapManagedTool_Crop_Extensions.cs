using System;

namespace BasicsWinCtrl
{
  public static class BitmapManagedTool_Crop_Extensions
  {
  }
}
