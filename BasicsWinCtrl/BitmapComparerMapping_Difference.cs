/*
 * Builds a difference map between a registrant image and a reference image over the area both
 * images cover. For each of R, G and B, pixel values are first scaled through that channel's
 * range. The difference registrant − reference is then divided by the largest scaled reference
 * value, unless Absolute is set. Pixels outside the region, or where the registrant's alpha is
 * zero, get NaN. The parameter panel is created on demand and writes its checkbox back into
 * Absolute. Serialization and Clone carry only Absolute.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// The default comparison: per channel the difference registrant − reference of the scaled
  /// quantities, relative to the reference maximum unless Absolute.
  /// </summary>
  [Serializable]
  [DisplayName("Dose difference")]
  public class BitmapComparerMapping_Difference : ObjectBaseExceptionRequester, IBitmapComparerMapping, IRecurSerializable
  {
    public bool Absolute { get; set; }

    /// <summary>
    /// Not serialized; a deserialized or cloned instance builds a new panel on first access.
    /// </summary>
    [NonSerialized] private BitmapComparerParameterAbsoluteWinCtrl ParameterPanel_;
    public BaseControl ParameterPanel
    {
      get
      {
        if (ParameterPanel_ == null)
        {
          // The panel starts from the current Absolute. After that, edits in the panel set
          // Absolute, but setting Absolute does not update an existing panel.
          ParameterPanel_ = new BitmapComparerParameterAbsoluteWinCtrl { Absolute = Absolute };
          ParameterPanel_.ParameterChanged += (s, e) => Absolute = ParameterPanel_.Absolute;
        }
        return ParameterPanel_;
      }
    }

    public string DisplayName => Absolute ? "Dose difference (absolute)" : "Dose difference (relative)";

    /// <summary>
    /// Two mappings count as the same when both are difference mappings with equal Absolute.
    /// </summary>
    public bool SameAs(IBitmapComparerMapping Other)
    { return Other is BitmapComparerMapping_Difference && (Other as BitmapComparerMapping_Difference).Absolute == Absolute; }

    private static double Scaled(ArrayOfAnyType<ColorChannel, IRangeScalar> R, ColorChannel c, float v)
    {
      // No range for the channel leaves v unchanged; with a range [0, 2], v = 0.25 gives 0 +
      // 0.25·2 = 0.5.
      IRangeScalar r = R != null && R.Contains(c) ? R[c] : null;
      return r == null ? v : r.Min + v * (r.Max - r.Min);
    }

    public BitmapComparerData Map(IBitmapF Reference, ArrayOfAnyType<ColorChannel, IRangeScalar> RangeReference,
                                  IBitmapF Registrant, ArrayOfAnyType<ColorChannel, IRangeScalar> RangeRegistrant,
                                  BitmapRegionSelector Region, Func<bool> CancelledTest)
    {
      if (Reference == null || Registrant == null) { ExceptionRequest("BitmapComparerMapping_Difference.Map: Both images are needed."); return null; }
      // Uses the common area: 100×80 and 90×120 images give 90×80.
      System.Drawing.Size S = new System.Drawing.Size(Math.Min(Reference.Size.Width, Registrant.Size.Width), Math.Min(Reference.Size.Height, Registrant.Size.Height));
      BitmapComparerData D = new BitmapComparerData(S, Reference.Resolution) { Name = DisplayName };
      ColorChannel[] C = { ColorChannel.R, ColorChannel.G, ColorChannel.B };
      foreach (ColorChannel c in C)
      {
        // The maximum starts at 0, so if every scaled reference value is zero or below, norm falls
        // back to 1.
        double max = 0;
        for (int y = 0; y < S.Height; y++)
          for (int x = 0; x < S.Width; x++) max = Math.Max(max, Scaled(RangeReference, c, Reference[x, y][c]));
        // Example: reference maximum 2, registrant 1.5, reference 1.0 gives (1.5 − 1.0)/2 = 0.25
        // in relative mode, or 0.5 when Absolute.
        double norm = Absolute || max <= 0 ? 1 : max;
        double[] V = D.Values[c];
        for (int y = 0; y < S.Height; y++)
        {
          // Checked once per row; cancelling drops everything computed so far and returns null.
          if (CancelledTest != null && CancelledTest()) return null;
          for (int x = 0; x < S.Width; x++)
            V[y * S.Width + x] = Region != null && !Region.InSelector(new System.Drawing.PointF(x, y)) || Registrant[x, y].A == 0 ? double.NaN
              : (Scaled(RangeRegistrant, c, Registrant[x, y][c]) - Scaled(RangeReference, c, Reference[x, y][c])) / norm;
        }
        D.NameColorChannel[c] = DisplayName + " " + ColorChannelExtensions.DisplayNameOf(c).ToLower();
        // Relative mode gives relative-error units. Absolute mode gives dose units only when the
        // reference has a range for this channel; otherwise the unit is left as it is.
        if (!Absolute) D.UnitId[c] = UnitId.RelativeError;
        else if (RangeReference != null && RangeReference.Contains(c)) D.UnitId[c] = UnitId.RadiationAbsorbedDose;
      }
      return D;
    }

    /// <summary>
    /// Absolute is the only stored value, under the key prefix + "_0", which SetObjectData reads
    /// back.
    /// </summary>
    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    { info.AddValue(prefix + "_0", Absolute); }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    { Absolute = info.GetBoolean(prefix + "_0"); }

    public object Clone() { return new BitmapComparerMapping_Difference { Absolute = Absolute }; }
  }
}
