using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// The fiducials (and other markers) a registration template found in an image, for one
  /// orientation of the template, with the detection's score (the summed contrast of the marks).
  /// </summary>
  [Serializable]
  public class RegistrationDetectionSet : IRecurSerializable, ICloneable
  {
    public BitmapPointSelector[] FiducialsAndMarkers { get; set; } = new BitmapPointSelector[0];
    public RotateFlipModifications RotateFlipCase { get; set; } = (RotateFlipModifications)9999;
    public ContentAlignment RegionTemplateContentAlignment { get; set; } = ContentAlignment.MiddleCenter;
    public double Score { get; set; }

    /// <summary>The fiducials found: the points of the template's fiducial marks.</summary>
    public BitmapPointSelector[] Fiducials => Array.FindAll(FiducialsAndMarkers, bpsx => bpsx != null && bpsx.PointType == BitmapPointSelector.PointTypes.Fiducial);

    public RegistrationDetectionSet() { }

    public RegistrationDetectionSet(RegistrationDetectionSet From)
    {
      FiducialsAndMarkers = Array.ConvertAll(From.FiducialsAndMarkers, bpsx => bpsx == null ? null : new BitmapPointSelector(bpsx));
      RotateFlipCase = From.RotateFlipCase; RegionTemplateContentAlignment = From.RegionTemplateContentAlignment; Score = From.Score;
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", FiducialsAndMarkers);
      info.AddValue(prefix + "2", (int)RotateFlipCase);
      info.AddValue(prefix + "3", (int)RegionTemplateContentAlignment);
      info.AddValue(prefix + "4", Score);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      FiducialsAndMarkers = info.GetValue(prefix + "1", typeof(BitmapPointSelector[])) as BitmapPointSelector[] ?? new BitmapPointSelector[0];
      RotateFlipCase = (RotateFlipModifications)info.GetInt32(prefix + "2");
      RegionTemplateContentAlignment = (ContentAlignment)info.GetInt32(prefix + "3");
      Score = info.GetDouble(prefix + "4");
    }

    public object Clone() { return new RegistrationDetectionSet(this); }
  }
}
