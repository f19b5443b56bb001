using System;

namespace BasicsWinCtrl
{
  public class BitmapManagedEditorWinCtrl : BaseControl
  {
  }
}
