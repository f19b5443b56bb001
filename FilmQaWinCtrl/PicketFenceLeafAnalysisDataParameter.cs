using System;
using System.Linq;
using System.Drawing;

namespace FilmQaWinCtrl {
  using Basics;
  using BasicsWinCtrl;

  /// <summary>
  /// Settings for a leaf opening analysis, copied into PicketFenceLeafAnalysisData when it is
  /// built. Every setter raises DataChanged only when the stored value actually changes.
  /// </summary>
  public class PicketFenceLeafAnalysisDataParameter:Basics.ObjectBaseChangeableModifiable, Basics.IRecurSerializable, ICloneable {
    const int ClassVersion = 0;
    float ProfilePathRangeWidthRelative_ = 15;
    int[] PicketFenceLineIndex_ = new int[0];
    int[] LeafIndex_ = new int[0];
    float LeafWidthThreshold_ = 0.5f;
    int LengthAveragingLeafProfilesToOpening_ = 1;
    ProfileNormalizationModes ProfileNormalizationMode_ = ProfileNormalizationModes.NormalizeGlobal;

    public PicketFenceLeafAnalysisDataParameter() { }
    /// <summary>
    /// Copy constructor used by Clone. The two index arrays go through CloneSmart, so later edits
    /// to the source's arrays do not reach this copy.
    /// </summary>
    public PicketFenceLeafAnalysisDataParameter(PicketFenceLeafAnalysisDataParameter From) {
      ProfilePathRangeWidthRelative = From.ProfilePathRangeWidthRelative;
      PicketFenceLineIndex = From.PicketFenceLineIndex.CloneSmart();
      LeafIndex = From.LeafIndex.CloneSmart();
      LeafWidthThreshold_ = From.LeafWidthThreshold_;
      LengthAveragingLeafProfilesToOpening_= From.LengthAveragingLeafProfilesToOpening_;
      ProfileNormalizationMode_ = From.ProfileNormalizationMode_;
    }

    public virtual void GetObjectData(string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context) {
      prefix += "_";
      // Keys are the prefix, an underscore and a fixed number. Renumbering a key makes previously
      // serialized settings unreadable.
      info.AddValue(prefix + 0.ToString(), ClassVersion);
      info.AddValue(prefix + 10.ToString(), PicketFenceLineIndex);
      info.AddValue(prefix + 11.ToString(), ProfilePathRangeWidthRelative);
      info.AddValue(prefix + 12.ToString(), LeafIndex);
      info.AddValue(prefix + 13.ToString(), LeafWidthThreshold);
      info.AddValue(prefix + 14.ToString(), LengthAveragingLeafProfilesToOpening);
      info.AddValue(prefix + 15.ToString(), (int)ProfileNormalizationMode);
    }

    public virtual void SetObjectData(string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context) {
      prefix += "_";

      // The version is read but never checked, so all versions are read with the same key layout.
      int ClassVersion = info.GetInt32(prefix + 0.ToString()); {
        // A missing or wrongly typed entry comes back as null, and the setter then replaces it
        // with an empty array.
        PicketFenceLineIndex = info.GetValue(prefix + 10.ToString(), typeof(int[])) as int[];
        ProfilePathRangeWidthRelative = info.GetSingle(prefix + 11.ToString());
        LeafIndex = info.GetValue(prefix + 12.ToString(), typeof(int[])) as int[];
        LeafWidthThreshold = info.GetSingle(prefix + 13.ToString());
        LengthAveragingLeafProfilesToOpening = info.GetInt32(prefix + 14.ToString());
        // Undefined stored integers fall back to NormalizeGlobal in the setter.
        ProfileNormalizationMode = (ProfileNormalizationModes)info.GetInt32(prefix + 15.ToString());
      }
    }

    public virtual object Clone() { return new PicketFenceLeafAnalysisDataParameter(this); }

    /// <summary>Index of Pikcet Fence Beamline relative PicketFenceData.Lines and beamlines localized per calibration line</summary>
    public int[] PicketFenceLineIndex {
      get { return PicketFenceLineIndex_; }
      set {
        // Null is stored as an empty array, so callers never see null from the getter.
        if(value == null) value = new int[0];
        if(PicketFenceLineIndex_.SameAs(value)) return;
        PicketFenceLineIndex_ = value; DataChanged = true;
      }
    }

    /// <summary>relative to PicketFenceData.LeafCenter_m or PicketFenceData.LeafCenter_pix, i.e.
    /// corresponding to MlcData.LeafCenter_m</summary>
    public int[] LeafIndex {
      get { return LeafIndex_; }
      set {
        if(value == null) value = new int[0];
        if(LeafIndex_.SameAs(value)) return;
        LeafIndex_ = value; DataChanged = true;
      }
    }

    /// <summary>lateral extent of the drawn profiles independent of actual Bitmap / profile resolution
    /// and profiles defined line on the BitmapLineStatisticspath normal direction though the
    /// intersection of Bitmap's centerline with the PicketFenceLine in mm. Indepentendy form LateralExtendProfileMethod option</summary>
    public float ProfilePathRangeWidthRelative {
      get { return ProfilePathRangeWidthRelative_; }
      set {
        // The sign is dropped, so -15 is stored as 15. The analysis later limits the value to the
        // range 0 to 1.
        value = Math.Abs(value);
        if(ProfilePathRangeWidthRelative_ == value) return;
        ProfilePathRangeWidthRelative_ = value; DataChanged = true;
      }
    }

    /// <summary>How to normalize the profile data for openin detection</summary>
    public ProfileNormalizationModes ProfileNormalizationMode {
      get { return ProfileNormalizationMode_; }
      set {
        // Out-of-range enum values, for example from a cast integer, are reset to NormalizeGlobal rather
        // than rejected.
        if(!Enum.IsDefined(typeof(ProfileNormalizationModes), value)) value = ProfileNormalizationModes.NormalizeGlobal;
        if(ProfileNormalizationMode_ == value) return;
        ProfileNormalizationMode_ = value; DataChanged = true;
      }
    }

    /// <summary>Width threshold to determine the leav opening in relative units.
    /// The leaf opening is better defined than most profile's local min/ max values,
    /// hence more precise, wheras smaller / larger values may result schmaller / lager
    /// openings depending on profile noise. Thus a larger valuhe of LeafWidthThreshold
    /// (>=0.5) imply smaller leaf openings and conversly, subject to profile noise (smoothing).
    /// A threshold of (=0.5) represents the widtch at zero crossing of Normalized profile height
    /// (i.e. LeafProfiles, normalized just as the specified coussto via ProfileNormalizationMode).
    /// Dependend of ProfileNormalizationMode, choose of LeafWidthThreshold may influence
    /// profile noise / hight histerisis.
    /// </summary>
    public float LeafWidthThreshold {
      get { return LeafWidthThreshold_; }
      set {
        // The value is limited to the range 0 to 1 after taking its absolute value, so -0.3
        // becomes 0.3 and 1.7 becomes 1.
        value = Math.Abs(value).Max(0).Min(1);
        if(LeafWidthThreshold_ == value) return;
        LeafWidthThreshold_ = value; DataChanged = true;
      }
    }

    /// <summary>LengthAveragingLeafProfilesToOpening Fit to Profile Offset</summary>
    public int LengthAveragingLeafProfilesToOpening {
      get { return LengthAveragingLeafProfilesToOpening_; }
      set {
        // The value is limited to the range 0 to 10, so -3 becomes 3 and 25 becomes 10.
        value = Math.Abs(value).Max(0).Min(10);
        if(LengthAveragingLeafProfilesToOpening_ == value) return;
        LengthAveragingLeafProfilesToOpening_ = value; DataChanged = true;
      }
    }
  }
}
