/*
 * Supplies display text and menu icons for the profile normalization modes, and two families of
 * lazily computed protocols that derive penumbra boundaries and a symmetry figure from a
 * FlatnessSymmetryProfile. Each protocol base class keeps a static registry of concrete types,
 * seeded with a fixed list and extended by every constructor call. Setting Profile clears the
 * cached results. Reading a result whose cache is null or NaN runs the subclass's Assign under a
 * re-entry guard, and Assign stores its outputs through protected setters. Penumbra protocols
 * interpolate where the normalized profile crosses two dose levels on each side, while symmetry
 * protocols compare sample pairs that move inward from the edges of a window spanning 80% of the
 * half-value width.
 */
using Basics;
using BasicsWinCtrl;
using Numerics;

namespace FilmQaWinCtrl
{

  // ****************************************************************************************************************** //
  // *************************************** FlatnessSymmetryProfileNormalizationModes ********************************* //
  // ****************************************************************************************************************** //



  public static class FlatnessSymmetryProfileNormalizationModesExtensions
  {
    /// <summary>
    /// Returns the long description for a mode; any enum value without its own case falls back to
    /// its enum name, as in all four text helpers below.
    /// </summary>
    public static string DisplayName(this FlatnessSymmetryProfileNormalizationModes Mode)
    {
      switch (Mode)
      {
        case FlatnessSymmetryProfileNormalizationModes.None: return "color channel values";
        case FlatnessSymmetryProfileNormalizationModes.NoneRangeValue: return "image range values";
        case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinMax: return "normalize global min and max to 0 and 1";
        case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinAndCenter: return "normalize global min and profile center to 0 and 1";
        case FlatnessSymmetryProfileNormalizationModes.EqualizeBaseLine: return "equalize profile base line and normalize min and profile center to 0 and 1.";
        default: return Mode.ToString();
      }
    }

    public static string DisplayProfileName(this FlatnessSymmetryProfileNormalizationModes Mode) // DisplayProfileName coincides with trellis function name ($legend-text)
    {
      switch (Mode)
      {
        case FlatnessSymmetryProfileNormalizationModes.None: return "color profile";
        case FlatnessSymmetryProfileNormalizationModes.NoneRangeValue: return "image profile";
        case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinMax: return "normalized profile";
        case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinAndCenter: return "center normalized profile";
        case FlatnessSymmetryProfileNormalizationModes.EqualizeBaseLine: return "equalized profile";
        default: return Mode.ToString();
      }
    }

    /// <summary>
    /// Returns a short label for a mode; only NoneRangeValue uses the caller's ImageUnitShortName,
    /// so unnormalized range values carry the image unit while the other modes get fixed
    /// abbreviations.
    /// </summary>
    public static string DisplayProfileShortName(this FlatnessSymmetryProfileNormalizationModes Mode, string ImageUnitShortName)
    {
      switch (Mode)
      {
        case FlatnessSymmetryProfileNormalizationModes.None: return "col";
        case FlatnessSymmetryProfileNormalizationModes.NoneRangeValue: return ImageUnitShortName;
        case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinMax: return "norm";
        case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinAndCenter: return "cnorm";
        case FlatnessSymmetryProfileNormalizationModes.EqualizeBaseLine: return "equ";
        default: return Mode.ToString();
      }
    }

    /// <summary>
    /// Returns the tooltip sentence for a mode; unlisted values again fall back to the enum name.
    /// </summary>
    public static string ToolTipText(this FlatnessSymmetryProfileNormalizationModes Mode)
    {
      switch (Mode)
      {
        case FlatnessSymmetryProfileNormalizationModes.None: return "Leaves profile data unchanged and uses color channel values.";
        case FlatnessSymmetryProfileNormalizationModes.NoneRangeValue: return "Leaves profile data unchanged and uses image range values.";
        case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinMax: return "Normalizes global minimum and maximum values, so that all profiles values are strictly between 0 and 1.";
        case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinAndCenter: return "Normalizes global minimum and profile center values, so that profiles minimum becomes 0 and preofile center becomes 1.";
        case FlatnessSymmetryProfileNormalizationModes.EqualizeBaseLine: return "Equalize profile base line so that profile value at left and right become the same and normalize minimum and center value to 0 and 1.";
        default: return Mode.ToString();
      }
    }

    /// <summary>
    /// Builds the menu icon for a mode. The two unnormalized modes draw a second icon over the dose
    /// profile icon, at bottom center or bottom left, and unlisted values get the empty icon. Every
    /// branch renders at BaseControl.ToolStripMenuItemIconSize.
    /// </summary>
    public static System.Drawing.Image ToImage(this FlatnessSymmetryProfileNormalizationModes Mode, BasicsWinCtrl.IconSize Size)
    {
      switch (Mode)
      {
        case FlatnessSymmetryProfileNormalizationModes.None: 
          return Resources.Icons.PreDef.DoseProfile.ToBitmap(BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize).
            Overlay(Resources.Icons.PreDef.ColorDotsRGB.ToBitmap(BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize), 0.5f, System.Drawing.ContentAlignment.BottomCenter);
        case FlatnessSymmetryProfileNormalizationModes.NoneRangeValue:
          return Resources.Icons.PreDef.DoseProfile.ToBitmap(BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize).                                     
            Overlay(Resources.Icons.PreDef.RangeSignNeutral.ToBitmap(BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize), 0.5f, System.Drawing.ContentAlignment.BottomLeft);
        case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinMax:
          return Resources.Icons.PreDef.DoseProfile.ToBitmap(BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize);
        case FlatnessSymmetryProfileNormalizationModes.NormalizeGlobalMinAndCenter:
          return Resources.Icons.PreDef.DoseProfileNormCenter.ToBitmap(BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize);
        case FlatnessSymmetryProfileNormalizationModes.EqualizeBaseLine:
          return Resources.Icons.PreDef.DoseProfileSlantedNormCenter.ToBitmap(BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize);
        default:
          return Resources.Icons.PreDef.Empty.ToBitmap(BasicsWinCtrl.BaseControl.ToolStripMenuItemIconSize);
      }
    }
  }


  // ****************************************************************************************************************** //
  // *************************************** PenumbraProtocol ********************************************************** //
  // ****************************************************************************************************************** //

  [System.ComponentModel.DisplayName("Penumbra protocol")]
  [BasicsWinCtrl.DisplayIcon("DoseProfilePenumbra")]
  public abstract class FlatnessSymmetryProfilePenumbraProtocolBase : IFlatnessSymmetryProfilePenumbraProtocol
  {
    //static members
    public static Basics.HistoryBuffer<System.Type> KnownTypes { get { return KnownTypes_; } }
    /// <summary>
    /// Registry of penumbra protocol types, seeded with the five built-in subclasses; IsSameObject
    /// compares Type references, so a type is matched only by identity.
    /// </summary>
    static Basics.HistoryBuffer<System.Type> KnownTypes_ = new Basics.HistoryBuffer<System.Type>() { LengthMax = 64, IsSameObject = (t1x, t2x) => t1x == t2x, 
       Objects = new System.Type[]
       {
        typeof (FlatnessSymmetryProfilePenumbraProtocol_AAPM47),
        typeof (FlatnessSymmetryProfilePenumbraProtocol_Wide),
        typeof (FlatnessSymmetryProfilePenumbraProtocol_Regular),
        typeof (FlatnessSymmetryProfilePenumbraProtocol_Small),
        typeof (FlatnessSymmetryProfilePenumbraProtocol_50_90),
       }     };

    /// <summary>
    /// Each new instance adds its runtime type to the shared static registry unless Contains
    /// already finds it, so a subclass outside the seed list becomes known once it is constructed.
    /// </summary>
    public FlatnessSymmetryProfilePenumbraProtocolBase() { if (!KnownTypes.Contains(GetType())) KnownTypes.Add(GetType()); }
    /// <summary>
    /// Set while Assign runs. Assign reads result properties it has just set, and a getter that
    /// still sees null or NaN would otherwise call AssignSingle again and recurse without end.
    /// </summary>
    bool AssignActive = false;

    //protected
    FlatnessSymmetryProfile Profile_;
    /// <summary>
    /// Cached results; null or NaN means not yet computed and makes the matching getter run Assign.
    /// </summary>
    Basics.IRangeScalar RangeLeftX_, RangeLeftY_, RangeRightX_, RangeRightY_;
    /// <summary>
    /// Implementations here set all four ranges in one call, and return without changes when
    /// Profile is null, so the getters then return null.
    /// </summary>
    protected abstract void Assign();

    //interface
    public FlatnessSymmetryProfile Profile
    {
      get { return Profile_; }
      set
      {
        Profile_ = value; // RangeLeftX and RangeRighX will be computed when needed
        // Clearing through the setters rather than the getters discards results of the previous
        // profile without starting a computation; the next read recomputes for the new profile.
        RangeLeftX = null; RangeLeftY = null; RangeRightX = null; RangeRightY = null;
      }
    }
    public Basics.IRangeScalar RangeLeftX
    {
      // A null or NaN cache triggers Assign, then the field is returned as it stands, still null
      // if Profile is null. Each read retries for as long as the value stays null or NaN.
      get { if (RangeLeftX_.IsNull() || RangeLeftX_.IsNaN()) AssignSingle(); return RangeLeftX_; }
      protected set { RangeLeftX_ = value; }
    }
    public Basics.IRangeScalar RangeRightX
    {
      // Same lazy pattern: one Assign call fills all four ranges, so reading any one of them also
      // fills the other three.
      get { if (RangeRightX_.IsNull() || RangeRightX_.IsNaN()) AssignSingle(); return RangeRightX_; }
      protected set { RangeRightX_ = value; }
    }
    public Basics.IRangeScalar RangeLeftY
    {
      get { if (RangeLeftY_.IsNull() || RangeLeftY_.IsNaN()) AssignSingle(); return RangeLeftY_; }
      protected set { RangeLeftY_ = value; }
    }
    public Basics.IRangeScalar RangeRightY
    {
      get { if (RangeRightY_.IsNull() || RangeRightY_.IsNaN()) AssignSingle(); return RangeRightY_; }
      protected set { RangeRightY_ = value; }
    }

    //private
    void AssignSingle()
    {
      // During an active Assign this early return lets a getter called from inside Assign hand
      // back the current field instead of recursing.
      if (AssignActive) return;
      // The finally clears the flag even if Assign throws, so a later read can try the computation
      // again.
      try { AssignActive = true; Assign(); }
      finally { AssignActive = false; }
    }
  }

  /// <summary>
  /// Penumbra protocol defined by a pair of relative dose levels, which each subclass fixes through
  /// this constructor.
  /// </summary>
  public abstract class FlatnessSymmetryProfilePenumbraProtocol_RelativeRangeY : FlatnessSymmetryProfilePenumbraProtocolBase
  {
    public FlatnessSymmetryProfilePenumbraProtocol_RelativeRangeY(Basics.IRangeScalar RelativeRangeY) 
    { this.RelativeRangeY = RelativeRangeY; }

    Basics.IRangeScalar RelativeRangeY;
    protected override void Assign()
    {
      var Profile = this.Profile;
      if (Profile != null)
      {
        // Dose span from the profile's minimum value to its normalized central-axis value; the
        // relative levels are converted against this span, not against the profile maximum.
        var RangeDoseY = new Basics.RangeScalar(Profile.RangeY.Min, Profile.y_NormCAX);
        // Both sides use the same absolute dose levels; the right side receives a clone of the
        // left range.
        RangeLeftY = new Basics.RangeScalar(RangeDoseY.FromRelativeValue(RelativeRangeY.Min), RangeDoseY.FromRelativeValue(RelativeRangeY.Max));
        RangeRightY = RangeLeftY.CloneSmart();
        // search RangeLeftY.Min Max from x[0] in steps of pitch_y to maximum index of centre of profile
        // this computation only returns exact points, but no interpolated values 
        int i_minleft = Profile.y_Norm.IndexOfFirst(dx => dx >= RangeLeftY.Min).Max(1);
        // The upper level is searched from i_minleft onward, so its crossing is found at or beyond
        // the lower one. Both indices are raised to at least 1 so that index i-1, used in the
        // interpolation, exists.
        int i_maxleft = Profile.y_Norm.IndexOfFirst(i_minleft, dx => dx >= RangeLeftY.Max).Max(1);
        // interpolate between left and right points for x to dose left and dose right
        double fi_minleft = (RangeLeftY.Min - Profile.y_Norm[i_minleft]) / (Profile.y_Norm[i_minleft - 1] - Profile.y_Norm[i_minleft]);
        // fi is the fraction of the way from sample i back to sample i-1 at which the level is
        // met. Example: y[i-1]=0.1, y[i]=0.3 and level 0.2 give fi=(0.2-0.3)/(0.1-0.3)=0.5, and
        // with x[i-1]=10, x[i]=11 the crossing is 11+0.5*(10-11)=10.5. Equal values at i-1 and i
        // make the denominator zero, and the result is infinite or NaN.
        double fi_maxleft = (RangeLeftY.Max - Profile.y_Norm[i_maxleft]) / (Profile.y_Norm[i_maxleft - 1] - Profile.y_Norm[i_maxleft]);
        // The left range runs from the lower-dose crossing to the higher-dose crossing.
        RangeLeftX = new Basics.RangeScalar(Profile.x[i_minleft] + fi_minleft * (Profile.x[i_minleft - 1] - Profile.x[i_minleft]),
                                            Profile.x[i_maxleft] + fi_maxleft * (Profile.x[i_maxleft - 1] - Profile.x[i_maxleft]));
        // search RightLeft.Min,Max from x[N-1] in steps of -pitch_y up to center of the profile
        // make sure at least x[0] or x[N-1] is included in the range
        int i_minright = Profile.y_Norm.IndexOfLast(dx => dx >= RangeRightY.Min).Min(Profile.y_Norm.Length - 2);
        // Mirror of the left side: the indices are capped at Length-2 so that index i+1 exists,
        // and the upper level is searched starting at i_minright.
        int i_maxright = Profile.y_Norm.IndexOfLast(i_minright, dx => dx >= RangeRightY.Max).Min(Profile.y_Norm.Length - 2);
        // interploate between left and right points for x to dose left and dose right
        double fi_maxright = (RangeRightY.Max - Profile.y_Norm[i_maxright]) / (Profile.y_Norm[i_maxright + 1] - Profile.y_Norm[i_maxright]);
        // Here fi is the fraction from sample i forward to sample i+1. Example: y[i]=0.9,
        // y[i+1]=0.7 and level 0.8 give fi=(0.8-0.9)/(0.7-0.9)=0.5, halfway between the two x
        // values.
        double fi_minright = (RangeRightY.Min - Profile.y_Norm[i_minright]) / (Profile.y_Norm[i_minright + 1] - Profile.y_Norm[i_minright]);
        // The higher-dose crossing is passed first, so when x increases along the profile the
        // right range also runs from smaller to larger x.
        RangeRightX = new Basics.RangeScalar(Profile.x[i_maxright] + fi_maxright * (Profile.x[i_maxright + 1] - Profile.x[i_maxright]), 
                                             Profile.x[i_minright] + fi_minright * (Profile.x[i_minright + 1] - Profile.x[i_minright]));
      }
    }
  }


  [System.ComponentModel.DisplayName("AAPM No. 47 - 20% - 80% dose")]
  [BasicsWinCtrl.DisplayIcon("AAPM")]
  [System.ComponentModel.Description("AAPM Report No. 47, AAPM Code of Practice for Radiotherapy Accelerators, 1994. Profile passing 20% - 80% of dose range.\nPenumbra = x 20% - x 80%")]
  public class FlatnessSymmetryProfilePenumbraProtocol_AAPM47 : FlatnessSymmetryProfilePenumbraProtocol_RelativeRangeY
  {
    /// <summary>
    /// Levels 0.2 and 0.8 of the dose span, the same values the Regular protocol uses.
    /// </summary>
    public FlatnessSymmetryProfilePenumbraProtocol_AAPM47() : base(new Basics.RangeScalar(0.2, 0.8)) { }
  }

  [System.ComponentModel.DisplayName("Penumbra wide - 10% - 90% dose")]
  [BasicsWinCtrl.DisplayIcon("DoseProfilePenumbraWide")]
  [System.ComponentModel.Description("Profile passing 10% - 90% of dose range. \nPenumbra = x 10% - x 90%")]
  public class FlatnessSymmetryProfilePenumbraProtocol_Wide : FlatnessSymmetryProfilePenumbraProtocol_RelativeRangeY
  {
    /// <summary>
    /// Levels 0.1 and 0.9 give a wider band than the 0.2–0.8 protocols.
    /// </summary>
    public FlatnessSymmetryProfilePenumbraProtocol_Wide() : base(new Basics.RangeScalar(0.1, 0.9)) { }
  }

  [System.ComponentModel.DisplayName("Penumbra - 20% - 80% dose")]
  [BasicsWinCtrl.DisplayIcon("DoseProfilePenumbra")]
  [System.ComponentModel.Description("Profile passing 20% - 80% of dose range. \nPenumbra = x 20% - x 80%")]
  public class FlatnessSymmetryProfilePenumbraProtocol_Regular : FlatnessSymmetryProfilePenumbraProtocol_RelativeRangeY
  {
    /// <summary>
    /// Same levels as AAPM47; it is a separate type that carries its own display name and icon.
    /// </summary>
    public FlatnessSymmetryProfilePenumbraProtocol_Regular() : base(new Basics.RangeScalar(0.2, 0.8)) { }
  }

  [System.ComponentModel.DisplayName("Penumbra small - 25% - 75% dose")]
  [BasicsWinCtrl.DisplayIcon("DoseProfilePenumbraSmall")]
  [System.ComponentModel.Description("Profile passing 25% - 75% of dose range. \nPenumbra = x 25% - x 75%")]
  public class FlatnessSymmetryProfilePenumbraProtocol_Small : FlatnessSymmetryProfilePenumbraProtocol_RelativeRangeY
  {
    /// <summary>
    /// Levels 0.25 and 0.75 give the narrowest band of these protocols.
    /// </summary>
    public FlatnessSymmetryProfilePenumbraProtocol_Small() : base(new Basics.RangeScalar(0.25, 0.75)) { }
  }

  [System.ComponentModel.DisplayName("Penumbra - 50% - 90% dose")]
  [BasicsWinCtrl.DisplayIcon("DoseProfilePenumbraLengthRatio")]
  [System.ComponentModel.Description("Profile passing 50% - 90% of dose range. \nPenumbra = x 50% - x 90%")]
  public class FlatnessSymmetryProfilePenumbraProtocol_50_90 : FlatnessSymmetryProfilePenumbraProtocol_RelativeRangeY
  {
    /// <summary>
    /// Lower level 0.5 puts the inner crossing at half of the dose span, so this band sits on the
    /// upper part of the edge.
    /// </summary>
    public FlatnessSymmetryProfilePenumbraProtocol_50_90() : base(new Basics.RangeScalar(0.5, 0.9)) { }
  }



  // ****************************************************************************************************************** //
  // *************************************** SymmetryProtocol ********************************************************** //
  // ****************************************************************************************************************** //
  [System.ComponentModel.DisplayName("Symmetry protocol")]
  [BasicsWinCtrl.DisplayIcon("DoseProfileSymmetry")]
  public abstract class FlatnessSymmetryProfileSymmetryProtocolBase : IFlatnessSymmetryProfileSymmetryProtocol
  {
    //static members
    public static Basics.HistoryBuffer<System.Type> KnownTypes { get { return KnownTypes_; } }
    /// <summary>
    /// Registry of symmetry protocol types, seeded with ten subclasses and matched by Type
    /// identity, as for the penumbra registry.
    /// </summary>
    static Basics.HistoryBuffer<System.Type> KnownTypes_ = new Basics.HistoryBuffer<System.Type>() { LengthMax = 64, IsSameObject = (t1x, t2x) => t1x == t2x, 
       Objects = new System.Type[]
       {
        typeof (FlatnessSymmetryProfileSymmetryProtocol_AAPM47),
        typeof (FlatnessSymmetryProfileSymmetryProtocol_DIN),
        typeof (FlatnessSymmetryProfileSymmetryProtocol_Elekta),
        typeof (FlatnessSymmetryProfileSymmetryProtocol_GE),
        typeof (FlatnessSymmetryProfileSymmetryProtocol_IEC),
        typeof (FlatnessSymmetryProfileSymmetryProtocol_SFPH),
        typeof (FlatnessSymmetryProfileSymmetryProtocol_Siemens),
        typeof (FlatnessSymmetryProfileSymmetryProtocol_Varian),
        typeof (FlatnessSymmetryProfileSymmetryProtocol_FirstMoment),
        typeof (FlatnessSymmetryProfileSymmetryProtocol_MaxRel),
       }     };

    /// <summary>
    /// Registers the runtime type of each new instance if the registry does not yet contain it.
    /// </summary>
    public FlatnessSymmetryProfileSymmetryProtocolBase() { if (!KnownTypes.Contains(GetType())) KnownTypes.Add(GetType()); }

    //protected
    FlatnessSymmetryProfile Profile_;
    Basics.IRangeScalar RangeX_;
    /// <summary>
    /// NaN marks Symmetry as not yet computed, so a computation that itself yields NaN is repeated
    /// on every read.
    /// </summary>
    double Symmetry_ = double.NaN;
    /// <summary>
    /// Re-entry guard with the same role as in the penumbra base: Assign reads RangeX right after
    /// setting it.
    /// </summary>
    bool AssignActive = false;
    /// <summary>
    /// Implementations set RangeX and Symmetry from Profile, and leave both untouched when Profile
    /// is null.
    /// </summary>
    protected abstract void Assign();

    //interface
    public FlatnessSymmetryProfile Profile
    {
      get { return Profile_; }
      set
      {
        Profile_ = value; // Symmetry and symmetry range will be computed when needed
        // RangeX is cleared through its setter and Symmetry_ directly, so neither reset starts a
        // computation.
        RangeX = null; Symmetry_ = double.NaN;
      }
    }
    public Basics.IRangeScalar RangeX
    {
      // A null or NaN range triggers Assign; Symmetry is computed in the same call.
      get { if (RangeX_.IsNull() || RangeX_.IsNaN()) AssignSingle(); return RangeX_; }
      protected set { RangeX_ = value; }
    }
    public double Symmetry
    {
      // Reading Symmetry also fills RangeX, because Assign sets both.
      get { if (double.IsNaN(Symmetry_)) AssignSingle(); return Symmetry_; }
      protected set { Symmetry_ = value; }
    }

    //private
    void AssignSingle()
    {
      // Returns at once while Assign is already running, so getters used inside Assign see the
      // current fields.
      if (AssignActive) return;
      // The finally resets the guard even if Assign throws, so a later read can retry.
      try { AssignActive = true; Assign(); }
      finally { AssignActive = false; }
    }
  }

  [System.ComponentModel.DisplayName("AAPM No. 47 - (D left - D right) / (D left + D right)")]
  [BasicsWinCtrl.DisplayIcon("AAPM")]
  [System.ComponentModel.Description("AAPM Report No. 47, AAPM Code of Practice for Radiotherapy Accelerators, 1994. \nSymmetry = (D left - D right) / (D left + D right) at 80% points of full width at half maximum (FWHM).")]
  public class FlatnessSymmetryProfileSymmetryProtocol_AAPM47 : FlatnessSymmetryProfileSymmetryProtocolBase
  {
    protected override void Assign()
    { 
      var Profile = this.Profile;
      if (Profile != null)
      {     
        double RelativeProfileRange = 0.8;
        // The window spans 80% of the half-value width, centered on the half-value range. Example:
        // RangeX_HalfValue=[-50,50] has width 100, so ProfileRange is 80 and RangeX is [-40,40].
        // The symmetry protocols below build the same window.
        double ProfileRange = RelativeProfileRange * Profile.RangeX_HalfValue.Width;
        RangeX = new Basics.RangeScalar(Profile.RangeX_HalfValue.Center() - 0.5 * ProfileRange, Profile.RangeX_HalfValue.Center() + 0.5 * ProfileRange);
        // i_min is the first sample at or inside the left edge of the window.
        int i_min = Profile.x.IndexOfFirst(dx => dx >= RangeX.Min);
        // i_max is the last sample at or inside the right edge, so both samples lie within the
        // window.
        int i_max = Profile.x.IndexOfLast(dx => dx <= RangeX.Max);
        // Only the two edge samples are compared. With y[i_max]=1.02 and y[i_min]=0.98 the value
        // is 0.04/2.00=0.02, positive when the sample at i_max is higher.
        var y = Profile.y_Norm;
        // compute symmetry value
        Symmetry = (y[i_max] - y[i_min]) / (y[i_max] + y[i_min]);
      }      
    }    
  }

  [System.ComponentModel.DisplayName("First moment - (Area left - Area right) / (Area left + Area right)")]
  [BasicsWinCtrl.DisplayIcon("DoseProfileSymmetryMoment")]
  [System.ComponentModel.Description("First moments across left and right part of 80% full width at half maximum (FWHM) line. \nSymmetry = (Area left - Area right) / (Area left + Area right).")]
  public class FlatnessSymmetryProfileSymmetryProtocol_FirstMoment : FlatnessSymmetryProfileSymmetryProtocolBase
  {
    protected override void Assign()
    {
      // Counts the evaluated pairs; it is at least 1 after the loop, because the loop body runs
      // before its exit test, so the division never divides by zero.
      int Count = 0;
      
      var Profile = this.Profile;
      if (Profile != null)
      {
        double RelativeProfileRange = 0.8;
        double ProfileRange = RelativeProfileRange * Profile.RangeX_HalfValue.Width;
        RangeX = new Basics.RangeScalar(Profile.RangeX_HalfValue.Center() - 0.5 * ProfileRange, Profile.RangeX_HalfValue.Center() + 0.5 * ProfileRange);
        int i_min = Profile.x.IndexOfFirst(dx => dx >= RangeX.Min);
        int i_max = Profile.x.IndexOfLast(dx => dx <= RangeX.Max);
        var y = Profile.y_Norm;
        Symmetry = 0.0;
        while (true)
        {
          // Each pass adds the signed relative difference of the current outer pair, then moves
          // both indices one step inward.
          Symmetry = Symmetry + ((y[i_max] - y[i_min]) / (y[i_max] + y[i_min]));
          Count++;
          i_min++;
          i_max--;
          // The exit test comes after the step. With i_min=10 and i_max=20 the pairs (10,20)
          // through (14,16) are evaluated, five in all, and the loop stops at (15,15); with
          // i_max=21 the last pair is (14,17). Pairs are matched by index, so they mirror each
          // other in x only when samples are evenly spaced.
          if (i_max - i_min < 2) break;
        }
        // The result is the mean of the signed pair differences, so differences of opposite sign
        // cancel.
        Symmetry = Symmetry / Count;
      }
    }
  }

  [System.ComponentModel.DisplayName("Maximum relative difference - max((D left - D right) / (D left + D right))")]
  [BasicsWinCtrl.DisplayIcon("Max")]
  [System.ComponentModel.Description("Maximumum relative difference between points at equal distance from the CAX. \nSymmetry = max((D left - D right) / (D left + D right)).")]
  public class FlatnessSymmetryProfileSymmetryProtocol_MaxRel :  FlatnessSymmetryProfileSymmetryProtocolBase
  {
    protected override void Assign()
    {
      var Profile = this.Profile;
      if (Profile != null)
      {
        double RelativeProfileRange = 0.8;
        double ProfileRange = RelativeProfileRange * Profile.RangeX_HalfValue.Width;
        RangeX = new Basics.RangeScalar(Profile.RangeX_HalfValue.Center() - 0.5 * ProfileRange, Profile.RangeX_HalfValue.Center() + 0.5 * ProfileRange);
        int i_min = Profile.x.IndexOfFirst(dx => dx >= RangeX.Min);
        int i_max = Profile.x.IndexOfLast(dx => dx <= RangeX.Max);
        var y = Profile.y_Norm;
        // Seeded with the outer pair, which the first loop pass evaluates again. The absolute
        // value makes each term independent of which side is higher.
        Symmetry = System.Math.Abs(y[i_max] - y[i_min]) / (y[i_max] + y[i_min]);
        while (true)
        {
          Symmetry = System.Math.Max(Symmetry, System.Math.Abs(y[i_max] - y[i_min]) / (y[i_max] + y[i_min]));
          i_min++;
          i_max--;
          // Same exit rule as the first-moment loop: pairs are evaluated until the indices are
          // less than two apart.
          if (i_max - i_min < 2) break;
        }
        // The result is the largest relative left-right difference of all evaluated pairs.
      }
    }
  }

  /// <summary>
  /// Inherits the first-moment Assign unchanged, so its value is the mean of signed pair
  /// differences; only its attributes differ.
  /// </summary>
  [System.ComponentModel.DisplayName("Siemens - max((D left - D right) / (D left + D right))")]
  [BasicsWinCtrl.DisplayIcon("Siemens")]
  public class FlatnessSymmetryProfileSymmetryProtocol_Siemens : FlatnessSymmetryProfileSymmetryProtocol_FirstMoment {}

  [System.ComponentModel.DisplayName("Varian - max(D left - D right) / D cax")]
  [BasicsWinCtrl.DisplayIcon("Varian")]
  [System.ComponentModel.Description("Maximumum absolute difference between points at equal distance from the CAX is divided by the CAX Dose (D cax). \nSymmetry = max(D left - D right) / D cax.")]
  public class FlatnessSymmetryProfileSymmetryProtocol_Varian : FlatnessSymmetryProfileSymmetryProtocolBase
  {
    protected override void Assign()
    {
      var Profile = this.Profile;
      if (Profile != null)
      {
        double RelativeProfileRange = 0.8;
        double ProfileRange = RelativeProfileRange * Profile.RangeX_HalfValue.Width;
        RangeX = new Basics.RangeScalar(Profile.RangeX_HalfValue.Center() - 0.5 * ProfileRange, Profile.RangeX_HalfValue.Center() + 0.5 * ProfileRange);
        int i_min = Profile.x.IndexOfFirst(dx => dx >= RangeX.Min);
        int i_max = Profile.x.IndexOfLast(dx => dx <= RangeX.Max);
        var y = Profile.y_Norm;
        // Works on absolute differences of paired y_Norm samples in profile units, before any
        // division.
        Symmetry = System.Math.Abs(y[i_max] - y[i_min]);
        while (true)
        {
          // Keeps the largest absolute difference over all pairs, walking inward with the same
          // exit rule as the other protocols.
          Symmetry = System.Math.Max(Symmetry, System.Math.Abs(y[i_max] - y[i_min]));
          i_min++;
          i_max--;
          if (i_max - i_min < 2) break;
        }
        // Divides by Profile.Y_CAX. Example: a largest difference of 0.03 with Y_CAX=1.5 gives
        // 0.02. A zero Y_CAX gives infinity, or NaN when the difference is also zero.
        Symmetry = Symmetry / Profile.Y_CAX;
      }
    }
  }

  [System.ComponentModel.DisplayName("Elekta - max(D left / D right, D right / D left)")]
  [BasicsWinCtrl.DisplayIcon("ElektaCMS")]
  [System.ComponentModel.Description("Maximumum ratio between points at equal distance from CAX. \nSymmetry = max(D left / D right, D right / D left).")]
  public class FlatnessSymmetryProfileSymmetryProtocol_Elekta : FlatnessSymmetryProfileSymmetryProtocolBase
  {
    protected override void Assign()
    {
      var Profile = this.Profile;
      if (Profile != null)
      { 
        double RelativeProfileRange = 0.8;
        double ProfileRange = RelativeProfileRange * Profile.RangeX_HalfValue.Width;
        RangeX = new Basics.RangeScalar(Profile.RangeX_HalfValue.Center() - 0.5 * ProfileRange, Profile.RangeX_HalfValue.Center() + 0.5 * ProfileRange);
        int i_min = Profile.x.IndexOfFirst(dx => dx >= RangeX.Min);
        int i_max = Profile.x.IndexOfLast(dx => dx <= RangeX.Max);
        var y = Profile.y_Norm;
        // HD is the ratio of the sample at i_max to the sample at i_min. Taking the larger of HD
        // and 1/HD makes every term at least 1, and exactly 1 for equal values. Example: 1.02/0.98
        // gives HD≈1.0408 and 1/HD≈0.9608, so the term is 1.0408.
        double HD = y[i_max] / y[i_min];
        Symmetry = System.Math.Max(HD, 1.0/HD);        
        while (true)
        {          
          HD = y[i_max] / y[i_min];
          // The result is the largest ratio over all pairs. A zero sample on either side makes one
          // of the ratios infinite, and two zero samples give NaN.
          Symmetry = System.Math.Max(Symmetry, System.Math.Max(HD, 1.0 / HD));
          i_min++;
          i_max--;
          // Same exit rule as the other pair loops; at least the outer pair is always evaluated.
          if (i_max - i_min < 2) break;
        }
      }
    }
  }

  /// <summary>
  /// Uses the Elekta ratio computation unchanged; only the display attributes differ.
  /// </summary>
  [System.ComponentModel.DisplayName("GE - max(D left / D right, D right / D left)")]
  [BasicsWinCtrl.DisplayIcon("GE")]
  [System.ComponentModel.Description("General Electric, Maximumum ratio between points at equal distance from CAX. \nSymmetry = max(D left / D right, D right / D left).")]
  public class FlatnessSymmetryProfileSymmetryProtocol_GE : FlatnessSymmetryProfileSymmetryProtocol_Elekta { }

  /// <summary>
  /// Uses the Elekta ratio computation unchanged; only the display attributes differ.
  /// </summary>
  [System.ComponentModel.DisplayName("IEC - max(D left / D right, D right / D left)")]
  [BasicsWinCtrl.DisplayIcon("IEC")]
  [System.ComponentModel.Description("International Electrotechnical Commission, Maximumum ratio between points at equal distance from CAX. \nSymmetry = max(D left / D right, D right / D left).")]
  public class FlatnessSymmetryProfileSymmetryProtocol_IEC : FlatnessSymmetryProfileSymmetryProtocol_Elekta { }

  /// <summary>
  /// Uses the Elekta ratio computation unchanged; only the display attributes differ.
  /// </summary>
  [System.ComponentModel.DisplayName("DIN - max(D left / D right, D right / D left)")]
  [BasicsWinCtrl.DisplayIcon("DIN")]
  [System.ComponentModel.Description("Deutsche Industrie Norm, Maximumum ratio between points at equal distance from CAX. \nSymmetry = max(D left / D right, D right / D left).")]
  public class FlatnessSymmetryProfileSymmetryProtocol_DIN : FlatnessSymmetryProfileSymmetryProtocol_Elekta { }

  /// <summary>
  /// Inherits the Elekta Assign, so its value is the largest pair ratio, computed exactly as for
  /// Elekta.
  /// </summary>
  [System.ComponentModel.DisplayName("SFPH  - max((D left - D right) / (D left + D right))")]
  [BasicsWinCtrl.DisplayIcon("SFPH")]
  [System.ComponentModel.Description("Société Française des Physiciens d'Hôpital, Maximumum ratio between points at equal distance from CAX. \nSymmetry = max(D left / D right, D right / D left).")]
  public class FlatnessSymmetryProfileSymmetryProtocol_SFPH : FlatnessSymmetryProfileSymmetryProtocol_Elekta { }
}
