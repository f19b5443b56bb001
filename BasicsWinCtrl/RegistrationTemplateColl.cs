using System;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// The registration templates in use, one per image type, and the one currently selected.
  /// </summary>
  public static class RegistrationTemplateColl
  {
    private static readonly BitmapTypes[] Types = { BitmapTypes.Film, BitmapTypes.Dose, BitmapTypes.RelThickness, BitmapTypes.Consistency };

    /// <summary>A fresh set of default templates (each searching in its own image type).</summary>
    public static ArrayOfAnyType<BitmapTypes, RegistrationTemplate> CollectionDefault
      => new ArrayOfAnyType<BitmapTypes, RegistrationTemplate>(Types, Array.ConvertAll(Types, btx => new RegistrationTemplate { Name = "Default " + btx.DisplayName().ToLower() + " template", RegionTemplateBitmapType = btx }));

    private static RegistrationTemplateCollection Collection_;
    public static RegistrationTemplateCollection Collection
    {
      get
      {
        if (Collection_ == null)
        {
          ArrayOfAnyType<BitmapTypes, RegistrationTemplate> D = CollectionDefault;
          Collection_ = new RegistrationTemplateCollection(D.ToIndexArray(), D.ToObjectArray());
        }
        return Collection_;
      }
    }

    private static BitmapTypes CurrentRegistrationTemplateBitmapType_ = BitmapTypes.Film;
    /// <summary>The image type whose template is the current one.</summary>
    public static BitmapTypes CurrentRegistrationTemplateBitmapType
    {
      get { return CurrentRegistrationTemplateBitmapType_; }
      set { CurrentRegistrationTemplateBitmapType_ = value; Collection.OnDataModified(); }
    }

    public static RegistrationTemplate CurrentRegistrationTemplate
      => Collection.Contains(CurrentRegistrationTemplateBitmapType_) ? Collection[CurrentRegistrationTemplateBitmapType_] : null;
  }
}
