using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// The fiducials of a plan (or phantom) and its isocentre, with the size and resolution of the
  /// image they were marked on: a pattern to place on other plans relative to their isocentre.
  /// </summary>
  [Serializable]
  public class RegistrationFiducialPattern : IRecurSerializable, ICloneable
  {
    /// <summary>The patterns used so far.</summary>
    public static HistoryBuffer<RegistrationFiducialPattern> KnownPattern { get; } = new HistoryBuffer<RegistrationFiducialPattern>();

    public string Name { get; set; } = string.Empty;
    [NonSerialized] private Icon Icon_;
    public Icon Icon { get { return Icon_ ?? (Icon_ = Resources.Icons.Get("RegistrationFiducialPattern")); } set { Icon_ = value; } }
    public ArrayReadOnlyScalar<BitmapPointSelector> Fiducials { get; set; } = new ArrayReadOnlyScalar<BitmapPointSelector>(new BitmapPointSelector[0]);
    public BitmapPointSelector FiducialIsocenter { get; set; }
    public Size   BitmapSize           { get; set; }
    public PointF BitmapResolution_dpi { get; set; }

    /// <summary>The orientation markers: the fiducials of type Float.</summary>
    public BitmapPointSelector[] FiducialsOrientation => Array.FindAll(~Fiducials, bpsx => bpsx != null && bpsx.PointType == BitmapPointSelector.PointTypes.Float);

    public RegistrationFiducialPattern() { }

    /// <summary>The pattern of the image's fiducials and isocentre.</summary>
    public RegistrationFiducialPattern(BitmapManaged BitmapManaged)
    {
      Name = BitmapManaged.Name;
      BitmapSize = BitmapManaged.Size;
      BitmapResolution_dpi = BitmapManaged.Resolution;
      BitmapPointSelector[] F = ~BitmapManaged.Fiducials;
      Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(Array.ConvertAll(FiducialsValidatedTypes(F), bpsx => new BitmapPointSelector(bpsx)));
      BitmapPointSelector Iso = Array.Find(F, bpsx => bpsx != null && bpsx.PointType == BitmapPointSelector.PointTypes.Isocenter);
      FiducialIsocenter = Iso != null ? new BitmapPointSelector(Iso) : null;
      KnownPattern.Add(this);
    }

    public RegistrationFiducialPattern(RegistrationFiducialPattern From)
    {
      Name = From.Name; Icon_ = From.Icon_; BitmapSize = From.BitmapSize; BitmapResolution_dpi = From.BitmapResolution_dpi;
      Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(Array.ConvertAll(~From.Fiducials, bpsx => new BitmapPointSelector(bpsx)));
      FiducialIsocenter = From.FiducialIsocenter != null ? new BitmapPointSelector(From.FiducialIsocenter) : null;
    }

    /// <summary>The points that are fiducials of a pattern: fiducials and orientation markers (Float).</summary>
    public BitmapPointSelector[] FiducialsValidatedTypes(BitmapPointSelector[] Points)
    {
      return Points == null ? new BitmapPointSelector[0]
        : Array.FindAll(Points, bpsx => bpsx != null && (bpsx.PointType == BitmapPointSelector.PointTypes.Fiducial || bpsx.PointType == BitmapPointSelector.PointTypes.Float));
    }

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", Name);
      info.AddValue(prefix + "2", ~Fiducials);
      info.AddValue(prefix + "3", FiducialIsocenter);
      info.AddValue(prefix + "4", new[] { BitmapSize.Width, BitmapSize.Height });
      info.AddValue(prefix + "5", new[] { BitmapResolution_dpi.X, BitmapResolution_dpi.Y });
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      Name = info.GetString(prefix + "1");
      Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(info.GetValue(prefix + "2", typeof(BitmapPointSelector[])) as BitmapPointSelector[] ?? new BitmapPointSelector[0]);
      FiducialIsocenter = info.GetValue(prefix + "3", typeof(BitmapPointSelector)) as BitmapPointSelector;
      int[] s = (int[])info.GetValue(prefix + "4", typeof(int[]));
      BitmapSize = new Size(s[0], s[1]);
      float[] r = (float[])info.GetValue(prefix + "5", typeof(float[]));
      BitmapResolution_dpi = new PointF(r[0], r[1]);
    }

    public object Clone() { return new RegistrationFiducialPattern(this); }

    public override string ToString() { return Name; }
  }
}
