using System;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>The registration template of each image type; DataModified tells that a template or the set changed.</summary>
  [Serializable]
  public class RegistrationTemplateCollection : ArrayOfAnyType<BitmapTypes, RegistrationTemplate>
  {
    public RegistrationTemplateCollection() { }

    public RegistrationTemplateCollection(BitmapTypes[] Index, RegistrationTemplate[] Templates) : base(Index, Templates)
    {
      foreach (RegistrationTemplate rtx in Templates)
        if (rtx != null) rtx.DataChangedChanged += (s, e) => { if ((s as RegistrationTemplate).DataChanged) OnDataModified(); };
    }

    public event EventHandler DataModified;

    public void OnDataModified()
    { DataModified?.Invoke(this, EventArgs.Empty); }
  }
}
