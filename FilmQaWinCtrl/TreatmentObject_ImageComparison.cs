 /*
  * Holds a reference bitmap, a client bitmap, the client after registration and a comparison map,
  * and keeps them consistent for image registration and comparison. Setting the reference or
  * client discards the registered client and comparison map by assigning null. Their setters turn
  * null into blank bitmaps sized from the reference. Each setter then rebuilds BitmapManagedArray
  * and raises its own event plus ContentChanged. Rebuilding the array also compares reference and
  * registered-client units per RGB channel and posts a status message for each mismatch.
  * SetObjectData restores all five values in place and rebuilds the array once.
  */
 using Basics;
using BasicsWinCtrl;
using Resources;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using static BasicsWinCtrl.ClassExtensions;

namespace FilmQaWinCtrl
{
  [LicenseProviderAttribute(typeof(BaseLicenseProvider))]
  [Description("Image registration and comparison.")]
  [DisplayName("Image comparison")]
  public class TreatmentObject_ImageComparison : TreatmentObject, ITreatmentObject_ImageComparison
  {
    /// <summary>
    /// Written under key 0 by GetObjectData; SetObjectData reads the mapping under key 14 only when
    /// the stored version is at least 1.
    /// </summary>
    private const int ClassVersion = 1;

    public static Icon Icon
    {
      get
      {
        return Icons.PreDef.DocDoubleDelta;
      }
    }

    public TreatmentObject_ImageComparison()
    {
      // The license key returned for this type must equal the type's GUID string, otherwise
      // construction fails; the copy constructor does not repeat this check.
      if (LicenseManager.Validate(typeof(TreatmentObject_ImageComparison), this).LicenseKey.CompareTo(typeof(TreatmentObject_ImageComparison).GUID.ToString()) != 0)
      {
        throw new Exception("License for '" + GetType().FullName + "' was not granted.");
      }

      Initialize();
    }

    public TreatmentObject_ImageComparison(TreatmentObject_ImageComparison From)
      : base(From)
    {
      Initialize();

      // Reference and Client are assigned before ClientRegistered because their setters reset the
      // registered client; assigning it last keeps the copied one.
      Reference = From.Reference.CloneSmart();
      Client = From.Client.CloneSmart();
      ClientRegistered = From.ClientRegistered.CloneSmart();
    }

    private void Initialize()
    {
      // Starts with an empty dependence list.
      Dependence = new ArrayReadOnlyScalar<TreatmentDependence>(Array.Empty<TreatmentDependence>());
      // Client_ is set as a field before the Reference property, so the Reference setter, which
      // resets the registered client and map and rebuilds the array, already finds a client
      // bitmap.
      Client_ = BitmapManaged.New(txt_Client_Name);
      Reference = BitmapManaged.New(txt_Reference_Name);
    }

    public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      // With prefix "A" the version goes under "A_0", the base class data under prefix "A_1", and
      // the bitmaps and mapping under "A_10" to "A_14".
      prefix += "_";
      info.AddValue(prefix + 0.ToString(), ClassVersion);
      base.GetObjectData(prefix + 1.ToString(), info, context);

      info.AddValue(prefix + 10.ToString(), Reference_);
      info.AddValue(prefix + 11.ToString(), Client_);
      info.AddValue(prefix + 12.ToString(), ClientRegistered_);
      info.AddValue(prefix + 13.ToString(), ComparisonMap_);
      info.AddValue(prefix + 14.ToString(), BitmapComparerMapping_);
    }

    public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      int clVer = info.GetInt32(prefix + 0.ToString());
      base.SetObjectData(prefix + 1.ToString(), info, context);

      // Reference and client are filled in place through AssignFrom rather than their setters, so
      // no events fire and the registered client and map are not reset.
      Reference_.AssignFrom(info.GetValue(prefix + 10.ToString(), typeof(BitmapManaged)) as BitmapManaged);
      Client_.AssignFrom(info.GetValue(prefix + 11.ToString(), typeof(BitmapManaged)) as BitmapManaged);
      // The registered client and map are held read-only; the flag is lifted only for the copy and
      // set again afterward.
      ClientRegistered_.ReadOnly = false;
      ClientRegistered_.AssignFrom(info.GetValue(prefix + 12.ToString(), typeof(BitmapManaged)) as BitmapManaged);
      ClientRegistered_.ReadOnly = true;
      ComparisonMap_.ReadOnly = false;
      ComparisonMap_.AssignFrom(info.GetValue(prefix + 13.ToString(), typeof(BitmapManaged)) as BitmapManaged);
      ComparisonMap_.ReadOnly = true;
      // Data written with version 0 carries no mapping, so the current mapping is left unchanged.
      if (clVer >= 1)
        BitmapComparerMapping_ = info.GetValue(prefix + 14.ToString(), typeof(IBitmapComparerMapping)) as IBitmapComparerMapping;

      // A single rebuild after all fields are restored, which also runs the unit check.
      UpdateBitmapManagedArray();
    }

    #region ITreatmentObject_ImageComparison Members

    public override bool IsValid
    {
      get
      {
        // Only reference and client are required; the registration and comparison results may
        // still be blank.
        return Reference_.IsNotNullOrEmpty() && Client_.IsNotNullOrEmpty();
      }
    }

    public override string Description
    {
      get
      {
        return base.Description;
      }
    }

    public override event EventHandler ContentChanged;

    private BitmapManaged Reference_;
    private const string txt_Reference_Name = "Reference";

    public BitmapManaged Reference
    {
      get { return Reference_; }
      set
      {
        if (value == null)
          value = BitmapManaged.New(txt_Reference_Name);

        // Reference_ is stored before the resets so the replacement registered client and map take
        // the new reference's size and resolution.
        Reference_ = value;
        ClientRegistered = null;
        ComparisonMap = null;
        UpdateBitmapManagedArray();

        ReferenceChanged?.Invoke(this, EventArgs.Empty);
        ContentChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public bool ReferenceIsEmpty
    {
      get { return Reference_.IsNullOrEmpty(); }
    }

    public event EventHandler ReferenceChanged;

    private BitmapManaged Client_;
    private const string txt_Client_Name = "Client";

    public BitmapManaged Client
    {
      get { return Client_; }
      set
      {
        if (value == null)
          value = BitmapManaged.New(txt_Client_Name);

        Client_ = value;
        ClientRegistered = null;
        ComparisonMap = null;
        UpdateBitmapManagedArray();

        ClientChanged?.Invoke(this, EventArgs.Empty);
        ContentChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public event EventHandler ClientChanged;

    public bool ClientIsEmpty
    {
      get { return Client_.IsNullOrEmpty(); }
    }

    private static readonly string txt_ClientRegistered_Name = "Client registered";
    private BitmapManaged ClientRegistered_;

    public BitmapManaged ClientRegistered
    {
      get { return ClientRegistered_; }
      set
      {
        // Null yields a blank bitmap sized like the reference, or a default one when the reference
        // is empty; a supplied bitmap gets the default name only if its own is blank.
        if (value == null)
        {
          if (Reference.IsNotNullOrEmpty())
            value = BitmapManaged.New(Reference.Size, Reference.Resolution);
          else
            value = BitmapManaged.New();
          value.Name = txt_ClientRegistered_Name;
        }
        else if (value.Name.IsNullOrTrimmedEmpty())
          value.Name = txt_ClientRegistered_Name;

        // When the new bitmap has no frames and either matches the size of the current non-empty
        // registered client or has an empty size, it receives clones of that bitmap's frames.
        if (ClientRegistered_.IsNotNullOrEmpty()
            && (ClientRegistered_.Size == value.Size || value.Size.IsEmpty)
            && (value.Frames == null || value.Frames.Length == 0))
          value.Frames = (~ClientRegistered_.Frames).Convert(brsx => brsx.CloneSmart());

        ClientRegistered_ = value;
        // The stored bitmap is locked read-only; SetObjectData unlocks it only briefly to copy
        // data in.
        ClientRegistered_.ReadOnly = true;
        UpdateBitmapManagedArray();

        ClientRegisteredChanged?.Invoke(this, EventArgs.Empty);
        ContentChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public event EventHandler ClientRegisteredChanged;

    private BitmapManaged ComparisonMap_;

    public BitmapManaged ComparisonMap
    {
      get { return ComparisonMap_; }
      set
      {
        if (value == null)
        {
          if (Reference.IsNotNullOrEmpty())
            value = BitmapManaged.New(Reference.Size, Reference.Resolution);
          else
            value = BitmapManaged.New();
          value.Name = txt_ComparisonMap_Name;
        }
        else if (value.Name.IsNullOrTrimmedEmpty())
          value.Name = txt_ComparisonMap_Name;

        // Frames are taken from the registered client, under the same conditions as in the
        // ClientRegistered setter.
        if (ClientRegistered_.IsNotNullOrEmpty()
            && (ClientRegistered_.Size == value.Size || value.Size.IsEmpty)
            && (value.Frames == null || value.Frames.Length == 0))
          value.Frames = (~ClientRegistered_.Frames).Convert(brsx => brsx.CloneSmart());

        ComparisonMap_ = value;
        ComparisonMap_.ReadOnly = true;
        UpdateBitmapManagedArray();

        ComparisonMapChanged?.Invoke(this, EventArgs.Empty);
        ContentChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public event EventHandler ComparisonMapChanged;

    private const string txt_ComparisonMap_Name =
      "Comparison map";

    private IBitmapComparerMapping BitmapComparerMapping_;

    public IBitmapComparerMapping BitmapComparerMapping
    {
      get { return BitmapComparerMapping_; }
      set
      {
        // Assigning the same mapping again returns early, so no events fire.
        if (value.SameAs(BitmapComparerMapping_))
          return;

        BitmapComparerMapping_ = value;

        BitmapComparerMappingChanged?.Invoke(this, EventArgs.Empty);
        ContentChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public event EventHandler BitmapComparerMappingChanged;

    #endregion

    /// <summary>
    /// Runs only when both reference and client are non-empty. Units come from the reference and
    /// the registered client. A missing or invalid ImageInfo gives an empty unit array, and a null
    /// unit is reported as N/A. One status message is posted per RGB channel whose units compare
    /// unequal.
    /// </summary>
    private void MessageUnitMismatch()
    {
      {
        var ref_BitmapManaged = Reference;
        var cl_BitmapManaged = Client;

        if (ref_BitmapManaged.IsNotNullOrEmpty()
           && cl_BitmapManaged.IsNotNullOrEmpty())
        {
          {
            var ref_UnitId = ref_BitmapManaged.IsNotNullOrEmpty() && ref_BitmapManaged.ImageContext.ImageInfo.IsNotNullAndValid()
                                       ? ref_BitmapManaged.ImageContext.ImageInfo.UnitId
                                       : new ArrayOfAnyType<ColorChannel, IUnitId>();
            var cl_UnitId = ClientRegistered.IsNotNullOrEmpty() && ClientRegistered.ImageContext.ImageInfo.IsNotNullAndValid()
                                       ? ClientRegistered.ImageContext.ImageInfo.UnitId
                                       : new ArrayOfAnyType<ColorChannel, IUnitId>();

            ColorChannel[] channels = ColorsRGB.All.ToColorChannels();

            for (int i = 0; i < channels.Length; i++)
            {
              if (ref_UnitId[channels[i]].CompareTo(cl_UnitId[channels[i]]) != 0)
                ProgressStatusRequest(Name + "(" + GetType().Name + "): " + channels[i].DisplayName().CapitalizeFirst() + " channel unit mismatch, " + ref_BitmapManaged.Name + " unit = " + (ref_UnitId[channels[i]] != null ? ref_UnitId[channels[i]].Name : "N/A") + ", " + cl_BitmapManaged.Name + " unit = " + (cl_UnitId[channels[i]] != null ? cl_UnitId[channels[i]].Name : "N/A") + ".");
            }
          } // end new scope
        }
      }
    }

    protected virtual void UpdateBitmapManagedArray()
    {
      // The unit check runs on every rebuild, so each setter and SetObjectData repeat it.
      MessageUnitMismatch();

      // Array order is fixed: reference, client, registered client, comparison map.
      BitmapManagedArray = new BitmapManaged[]{ Reference_
                                              , Client_
                                              , ClientRegistered_
                                              , ComparisonMap_
                                              };
    }

    #region ICloneable Members

    public override object Clone()
    {
      return new TreatmentObject_ImageComparison(this);
    }

    #endregion
  }
}
