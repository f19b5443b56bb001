 /*
  * Wraps one scanned image as a treatment object with no further specification. The scan is
  * exposed as a one-element BitmapManagedArray that UpdateBitmapManagedArray rebuilds through the
  * base property. Assigning BitmapManagedArray from outside is rejected except while SetObjectData
  * runs. SetObjectData restores the scan field directly and is guarded against re-entry.
  */
 using Basics;
using BasicsWinCtrl;
using Resources;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace FilmQaWinCtrl
{
  [LicenseProviderAttribute(typeof(BaseLicenseProvider))]
  [Description("Image without specification.")]
  [DisplayName("Image only (single scan)")]
  public class TreatmentObject_ImageOnly : TreatmentObject, ITreatmentObject
  {
    public static Icon Icon
    {
      get
      {
        return Icons.PreDef.DocNew;
      }
    }

    public TreatmentObject_ImageOnly()
    {
      // As in the image comparison object, the license key must equal the type's GUID string or
      // construction throws.
      if (LicenseManager.Validate(typeof(TreatmentObject_ImageOnly), this).LicenseKey.CompareTo(typeof(TreatmentObject_ImageOnly).GUID.ToString()) != 0)
      {
        throw new Exception("License for '" + GetType().FullName + "' was not granted.");
      }

      Initialize();
    }

    public TreatmentObject_ImageOnly(TreatmentObject_ImageOnly From)
      : base(From)
    {
      Initialize();
      // A null source scan leaves the blank scan from Initialize; a copied scan goes straight into
      // the field, so it keeps its own name and FilmScanChanged is not raised.
      if (From.FilmScan_ != null)
      {
        FilmScan_ = From.FilmScan_.Clone() as BitmapManaged;
        UpdateBitmapManagedArray();
      }
    }

    private void Initialize()
    {
      // Null makes the setter create a blank bitmap named "Image scan".
      FilmScan = null;
    }

    public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      // No class version is written; the base data goes under prefix_1 and the scan under
      // prefix_10.
      base.GetObjectData(prefix + 1.ToString(), info, context);

      info.AddValue(prefix + 10.ToString(), FilmScan_);
    }

    /// <summary>
    /// True only during SetObjectData; it blocks nested calls and lets the BitmapManagedArray
    /// setter pass values to the base class.
    /// </summary>
    private bool SetObjectDataActive = false;

    public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      if (SetObjectDataActive)
        return;

      SetObjectDataActive = true;
      try
      {
        prefix += "_";
        base.SetObjectData(prefix + 1.ToString(), info, context);

        // The field is assigned directly, so no rename or change event happens.
        FilmScan_ = info.GetValue(prefix + 10.ToString(), typeof(BitmapManaged)) as BitmapManaged;
        UpdateBitmapManagedArray();
      }
      finally
      {
        SetObjectDataActive = false;
      }
    }

    private BitmapManaged FilmScan_;
    private const string txt_Film_Name = "Image scan";

    public BitmapManaged FilmScan
    {
      get { return FilmScan_; }
      protected set
      {
        if (value == null)
          value = BitmapManaged.New(txt_Film_Name);

        FilmScan_ = value;
        // Every assigned scan is renamed, including one passed in with its own name. Only
        // FilmScanChanged is raised here, not ContentChanged.
        FilmScan_.Name = txt_Film_Name;
        UpdateBitmapManagedArray();

        if (FilmScanChanged != null)
          FilmScanChanged(this, EventArgs.Empty);
      }
    }

    public event EventHandler FilmScanChanged;

    public override ArrayReadOnlyScalar<BitmapManaged> BitmapManagedArray
    {
      set
      {
        // Outside SetObjectData the value is dropped and an exception request is issued instead.
        if (SetObjectDataActive)
          base.BitmapManagedArray = value;
        else
          ExceptionRequest(GetType().Name + ".set_BitmapManagedArray: BitmapManagedArray setter not supported.");
      }
    }

    protected virtual void UpdateBitmapManagedArray()
    {
      // Writes through base, so the guard in the override above does not apply.
      base.BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged[]{ FilmScan_ });
    }

    #region ICloneable Members

    public override object Clone()
    {
      return new TreatmentObject_ImageOnly(this);
    }

    #endregion
  }
}
