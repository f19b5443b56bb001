/*
 * Saves and restores the static settings of several FilmQa types under one prefix, each under its
 * own key suffix, A to F, after an underscore. Key A holds the class version, currently 1.
 * SetObjectData reads it first and restores MlcData (key F) only when the stored version is at
 * least 1, so data saved at version 0, which have no F entry, still load.
 */
using Basics;
using BasicsWinCtrl;
using Winform = System.Windows.Forms;

namespace FilmQaWinCtrl
{
  public class RecurSerializableStatic
  {
    private const int ClassVersion = 01;

    public static void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "A", ClassVersion);
      DosePlanReaderTypes.GetObjectData(prefix + "B", info, context);
      TreatmentObject_DoseFromFilm02.GetObjectDataStatic(prefix + "C", info, context);
      TreatmentObject_DoseToPlanComparison.GetObjectDataStatic(prefix + "D", info, context);
      CalibrationFunctionEquationWinCtrl.GetObjectDataStatic(prefix + "E", info, context);
      MlcData.GetObjectDataStatic(prefix + "F", info, context);
    }

    public static void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      var ClassVersion = info.GetInt32(prefix + "A");
      DosePlanReaderTypes.SetObjectData(prefix + "B", info, context);
      TreatmentObject_DoseFromFilm02.SetObjectDataStatic(prefix + "C", info, context);
      TreatmentObject_DoseToPlanComparison.SetObjectDataStatic(prefix + "D", info, context);
      CalibrationFunctionEquationWinCtrl.SetObjectDataStatic(prefix + "E", info, context);
      if (!(ClassVersion < 01))
        MlcData.SetObjectDataStatic(prefix + "F", info, context);
    }
  }
}
