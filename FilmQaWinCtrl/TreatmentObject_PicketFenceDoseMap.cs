/*
 * Keeps picket fence analysis results on top of a multi-film dose treatment object, storing one
 * PicketFenceData per bitmap and matching each to its image by the image's GUID. The
 * selection-mode properties treat the bitmap array as Film_Length film images followed by the same
 * number of dose images, and map the base selection index into that layout. Stored results are
 * pruned of entries whose image has gone whenever data is set or the film changes. Serialization
 * writes the results and the selection mode beside the base data, and the context menu adds image
 * normalization, mode choice and a reset of the results.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;

using Basics;
using BasicsWinCtrl;

using Resources;

namespace FilmQaWinCtrl
{
  [ LicenseProvider( typeof( BaseLicenseProvider ) ) ]
  [ Description( "Picket fence MLC analysis with respect to gantry angle, couch and collimator rotation axes." ) ]
  [ DisplayName( "MLC picket fence physics QA (dose map)" ) ]
  [ TreatmentToolPreference( typeof( TreatmentToolWinCtrl_PicketFence ) ) ]
  public class TreatmentObject_PicketFenceDoseMap : TreatmentObject_DoseFromMultipleFilm01, ITreatmentObject_PicketFence
  {

    /// <summary>
    /// Written under key "_10" so that SetObjectData can read a version number.
    /// </summary>
    const int ClassVersion = 0;

    public static Icon Icon { get { return Icons.PreDef.PicketFenceGrayDoseMap; } }


    public TreatmentObject_PicketFenceDoseMap()
      : base()
    {
      if( System.ComponentModel.LicenseManager.Validate( typeof( TreatmentObject_PicketFenceDoseMap ), this ).LicenseKey.CompareTo( typeof( TreatmentObject_PicketFenceDoseMap ).GUID.ToString() ) != 0 )
        throw new System.Exception( "License for '" + base.GetType().FullName + "' was not granted." );
      if( WorkerLicense.Valid<PhysicsQA_LicenseBlock>() )
        throw new System.Exception( "License for '" + base.GetType().FullName + "' was not granted." );
      Initialize();
    }

    /// <summary>
    ///   
    /// </summary>
    /// <param name="From"></param>
    public TreatmentObject_PicketFenceDoseMap( TreatmentObject_PicketFenceDoseMap From )
      : base( From ) { Initialize(); }

    /// <summary>
    /// Both constructors call this, so copies made by Clone also prune their results when the film
    /// changes.
    /// </summary>
    private void Initialize() { FilmChanged += new EventHandler( this_FilmChanged ); }


    #region Serialization stuff IRecurSerializable

    /// <summary>
    /// Keys nest under the caller's prefix plus "_": with prefix "T" the base class gets "T_1", and
    /// this class writes "T_10", "T_11" and "T_12".
    /// </summary>
    public override void GetObjectData( String prefix, ISerializationInfo info, IStreamingContext context )
    {
      prefix += "_";
      base.GetObjectData( prefix + 1.ToString(), info, context ); // 1

      info.AddValue( prefix + 10.ToString(), ClassVersion );
      info.AddValue( prefix + 11.ToString(), PicketFenceData_ );
      info.AddValue( prefix + 12.ToString(), (Int32)PickedFenceBitmapManagedMode_ );
    }

    public override void SetObjectData( String prefix, ISerializationInfo info, IStreamingContext context )
    {
      prefix += "_";
      base.SetObjectData( prefix + 1.ToString(), info, context ); // 1

      var ClassVersion = info.GetInt32( prefix + 10.ToString() );
      PicketFenceData_ = info.GetValue( prefix + 11.ToString(), typeof( PicketFenceData[] ) ) as PicketFenceData[];
      // Assigning through the property rather than the field means an undefined stored integer
      // falls back to Dose and the mode-changed event can fire.
      PickedFenceBitmapManagedMode = (PickedFenceBitmapManagedModes)info.GetInt32( prefix + 12.ToString() );

    } // SetObjectData()

    #endregion


    /// <summary>
    ///   Picket fence analysis info.
    /// </summary>
    public PicketFenceData[] PicketFenceData { get {
      // The result is parallel to BitmapManagedArray: slot i holds the data whose GUID equals
      // bitmap i's image id, and slots for null or empty bitmaps stay null.
      var BitmapManagedArray = ~this.BitmapManagedArray;
      var pfda = new PicketFenceData[ BitmapManagedArray.Length ];
      for( int i = 0; i < pfda.Length; i++ )
        if( BitmapManagedArray[ i ].IsNotNullOrEmpty() ) pfda[ i ] = PicketFenceData_.First( pfdx => pfdx.BitmapManagedGuid == BitmapManagedArray[ i ].ImageContext.ImageInfo.Id );

      return pfda;
    } }

    /// <summary>
    /// Replaces the entry with the same bitmap GUID or appends a new one, then prunes and raises
    /// PicketFenceDataChanged; a null argument is ignored without an event.
    /// </summary>
    public void PicketFenceDataSet( PicketFenceData PicketFenceData )
    {
      if( PicketFenceData == null )
        return;

      var bm_Id = PicketFenceData.BitmapManagedGuid;
      var bm = BitmapManagedArray.First( bmx => bmx.IsNotNullOrEmpty() && bmx.ImageContext.ImageInfo.Id == bm_Id );
      // Data for an image that is not in the array is reported through ExceptionRequest and not
      // stored.
      if( bm == null ) { ExceptionRequest( $"{ this.GetType()?.ToString() }.PicketFenceDataSet: bitmap  '{ PicketFenceData.BitmapManagedName }' not found ({ PicketFenceData.BitmapManagedGuid })," +
                                           " unable to assign picket fence data." ); return; }
      var IndexOf = PicketFenceData_.IndexOfFirst( pfdx => pfdx.BitmapManagedGuid == bm_Id );
      if( IndexOf >= 0 ) PicketFenceData_[ IndexOf ] = PicketFenceData;
      else PicketFenceData_ = PicketFenceData_.Append( PicketFenceData );

      // Pruning runs after every change, so the stored array only keeps entries whose image is
      // still present.
      CompressPicketFenceData();
      if( PicketFenceDataChanged != null ) PicketFenceDataChanged( this, EventArgs.Empty );

    } // PicketFenceDataSet()

    public event EventHandler PicketFenceDataChanged;

    /// <summary>
    ///   Picked picket fence bitmaps images.
    /// </summary>
    public ArrayReadOnlyScalar<BitmapManaged> PickedFenceBitmapManagedArray { get {
      // Takes rng.Length() bitmaps starting at rng.Min; in Dose mode with five films that is the
      // five entries 5 through 9.
      var rng = PickedFenceBitmapManagedSelectedIndexRange;
      return (ArrayReadOnlyScalar<BitmapManaged>)( ~BitmapManagedArray ).Section( rng.Min, rng.Length() );
    } }

    public BitmapManaged PickedFenceBitmapManagedSelected {
      get { var ndx = PickedFenceBitmapManagedSelectedIndex; return ndx >= 0 ? BitmapManagedArray[ ndx ] : null; } }

    /// <summary>
    /// Example with Film_Length 5: base index 7 gives 2 in Film mode and 5 + 7 % 5 = 7 in Dose
    /// mode, and base index 2 in Dose mode also maps to 7. A negative base index stays negative in
    /// Dose mode, and in Film mode -1 % 5 is still -1 in C#.
    /// </summary>
    public Int32 PickedFenceBitmapManagedSelectedIndex { get {
      var Film_Length = this.Film_Length;
      switch( PickedFenceBitmapManagedMode ) {
        case PickedFenceBitmapManagedModes.Film: return BitmapManagedSelectedIndex % Film_Length;
        case PickedFenceBitmapManagedModes.Dose: return BitmapManagedSelectedIndex < 0 ? BitmapManagedSelectedIndex : Film_Length + BitmapManagedSelectedIndex % Film_Length;
        default: return BitmapManagedSelectedIndex; } }
      set {
      var Film_Length = this.Film_Length;
      switch( PickedFenceBitmapManagedMode ) {
        case PickedFenceBitmapManagedModes.Film: BitmapManagedSelectedIndex = value % Film_Length; break;
        // Folds any value into the dose half: with five films, 2 and 7 both select base index 7.
        case PickedFenceBitmapManagedModes.Dose: BitmapManagedSelectedIndex = Film_Length + value % Film_Length; break;
        default: BitmapManagedSelectedIndex = value; break; } }
    } // PickedFenceBitmapManagedSelectedIndex

    /// <summary>
    /// Forwards to the base event, so handlers run on every base selection change, whatever the
    /// mode.
    /// </summary>
    public event EventHandler PickedFenceBitmapManagedSelectedIndexChanged { add { BitmapManagedSelectedIndexChanged += value; } remove { BitmapManagedSelectedIndexChanged -= value; } }

    /// <summary>
    /// Bounds are inclusive; with five films, Film gives 0 to 4, Dose gives 5 to 9, and All spans
    /// the whole array.
    /// </summary>
    public RangeScalar<Int32> PickedFenceBitmapManagedSelectedIndexRange { get {
      var Film_Length = this.Film_Length;
      switch( PickedFenceBitmapManagedMode ) {
        case PickedFenceBitmapManagedModes.Film: return new RangeScalar<Int32>( 0, Film_Length - 1 );
        case PickedFenceBitmapManagedModes.Dose: return new RangeScalar<Int32>( Film_Length, 2 * Film_Length - 1 );
        default:                                 return new RangeScalar<Int32>( 0, BitmapManagedArray.LengthSafe() - 1 ); } } }

    /// <summary>
    /// Drops all results and always raises PicketFenceDataChanged, even if the array was already
    /// empty.
    /// </summary>
    public void PicketFenceDataClear()
    {
      PicketFenceData_ = new PicketFenceData[ 0 ];
      if( PicketFenceDataChanged != null ) PicketFenceDataChanged( this, EventArgs.Empty );

    } // PicketFenceDataClear()

    /// <summary>
    /// Keeps, in their order, only entries whose GUID matches a non-empty bitmap; it raises no
    /// event itself.
    /// </summary>
    private void CompressPicketFenceData()
    {
      var bm_a = ~this.BitmapManagedArray;
      var PicketFenceData_l = new List<PicketFenceData>();
      for( int i = 0; i < PicketFenceData_.Length; i++ )
        if( bm_a.First( bmx => bmx.IsNotNullOrEmpty() && bmx.ImageContext.ImageInfo.Id == PicketFenceData_[ i ].BitmapManagedGuid ) != null )
          PicketFenceData_l.Add( PicketFenceData_[ i ] );

      PicketFenceData_ = PicketFenceData_l.ToArray(); return;

    } // CompressPicketFenceData()

    /// <summary>
    /// Dose has the value 0 and is also the field's initial value and the setter's fallback.
    /// </summary>
    public enum PickedFenceBitmapManagedModes { Dose, Film, All }

    /// <summary>
    /// Undefined values are coerced to Dose, and assigning the current mode returns without raising
    /// the change event.
    /// </summary>
    public PickedFenceBitmapManagedModes PickedFenceBitmapManagedMode { get { return PickedFenceBitmapManagedMode_; } set { if( !Enum.IsDefined( typeof( PickedFenceBitmapManagedModes ), value ) ) { value = PickedFenceBitmapManagedModes.Dose; }
                                                                                                                             if( PickedFenceBitmapManagedMode_ == value ) return; PickedFenceBitmapManagedMode_ = value; if( PickedFenceBitmapManagedModeChanged != null ) PickedFenceBitmapManagedModeChanged( this, EventArgs.Empty ); } }

    PickedFenceBitmapManagedModes PickedFenceBitmapManagedMode_ = PickedFenceBitmapManagedModes.Dose;

    public event EventHandler PickedFenceBitmapManagedModeChanged;

    private PicketFenceData[] PicketFenceData_ = new PicketFenceData[ 0 ];

    public override ToolStripItem[] ContextMenuStripItems( ToolStripItem sender )
    {
      var l = new ArrayList( base.ContextMenuStripItems( sender ) );
      l.Add( new ToolStripSeparator() );

      // The normalize item is offered unless Film holds exactly one null or empty image.
      if( Film.Filter( bmx => bmx.IsNullOrEmpty() ).LengthSafe() != 1 ) {
        l.Add( new ToolStripSeparator() );
        l.Add( BaseControl.ToolStripMenuItemNew( (Resources.Icons.PreDef.BmpFilm.ToBitmap( ToolStripMenuItemIconSize ) as Image)
          .Overlay( (Resources.Icons.PreDef.PlusBlue.ToBitmap( ToolStripMenuItemIconSize ) as Image), 0.5f, System.Drawing.ContentAlignment.BottomLeft ),
          "Normalize image data", ( ss, ee ) => {
            // Removes every null or empty image and appends one new empty bitmap, so the empty
            // image ends up last; the old and new lengths are then reported.
            var old_Length = Film.Length;
            var bm = BitmapManaged.New();
            Film = Film.Filter( bmx => bmx.IsNotNullOrEmpty() ).Append( bm );
            var new_Length = Film.Length;
            ProgressStatusRequest( $"Image array adjusted to have empty image at the end, new length = { new_Length }, old length = { old_Length }." );
          }, false, true,
            "Realigns all images and assures an empty image at the end."
          ) );
      }

      // Builds one submenu item per enum value, checked for the current mode; clicking an item
      // assigns that mode.
      l.Add( BaseControl.ToolStripMenuItemNew( PickedFenceBitmapManagedMode.ToIconBitmap( ToolStripMenuItemIconSize ),
        "Image selection mode", ( Enum.GetValues( typeof( PickedFenceBitmapManagedModes ) ) as PickedFenceBitmapManagedModes[] ).Convert<PickedFenceBitmapManagedModes, ToolStripMenuItem>(
          mx => BaseControl.ToolStripMenuItemNew( mx.ToIconBitmap( ToolStripMenuItemIconSize ), mx.DisplayName(), ( ss, ee ) => PickedFenceBitmapManagedMode = mx,
            PickedFenceBitmapManagedMode == mx, true,
            "Select what images can be used for picket fence analysis."
          ) ) ) );

      l.Add( new ToolStripSeparator() );

      // The count is taken when the menu is built: the reset item is enabled only if it is above
      // zero, and the confirmation text uses it.
      int PicketFenceDataLength = PicketFenceData.LengthSafe();
      l.Add( BaseControl.ToolStripMenuItemNew( ( ( Resources.Icons.PreDef.PicketFenceGray.ToBitmap( ToolStripMenuItemIconSize )
        .MakeTransparent( 0.5f ) ) as Image ).Overlay( Resources.Icons.PreDef.DeleteRed.ToBitmap( ToolStripMenuItemIconSize ) as Image ),
        "Reset analysis data", ( ss, ee ) => {
          if( MessageBox.Show( $"Reset analysis data from memory ({ PicketFenceDataLength.ToLongString() } set{ PicketFenceDataLength.IsPlural( "s" ) }) ?", "Reset analysis data", MessageBoxButtons.OKCancel ) == DialogResult.OK ) {
            PicketFenceDataClear();
          }
        }, false, PicketFenceDataLength > 0
      ) );

      return l.ToArray( typeof( ToolStripItem ) ) as ToolStripItem[]; 
    } // ContextMenuStripItems()


    public override Object Clone() { return new TreatmentObject_PicketFenceDoseMap( this ); }

    /// <summary>
    /// Runs on every film change so that results for images no longer in the array are discarded.
    /// </summary>
    private void this_FilmChanged( Object sender, EventArgs e ) { CompressPicketFenceData(); }


  } // TreatmentObject_PicketFenceDoseMap

} // FilmQaWinCtrl
