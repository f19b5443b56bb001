using Basics;
using BasicsWinCtrl;
using System.Drawing;
using System.Windows.Forms;
namespace FilmQaWinCtrl
{
    /// <summary>
    /// registrations to find flatness & symmetry profiles
    /// </summary>
    public partial class BitmapFlatnessSymmetryRegistrationWinCtrl :
        BaseControl,
        IFlatnessSymmetryDataRef, // flatness symmetry file reference
        IRecurSerializable, // recursive file i/o
        IPausable,
        IAxisUnitMode,
        IGraphicsContentControl,   // open and close navigation into a graphics content control (GraphicsContentControlForm, GraphicsContentControlCtrl)
        IGraphicsContent           // access to graphics contents within a graphics content control (GraphicsContentControlForm, GraphicsContentControlCtrl)
    {
        /// <summary>
        /// current implementation
        /// </summary>
        private const int ClassVersion = 1; ///< implementation replaces earlier lesser implementation version
        private const string txt_RegistrantLabel = "flatness symmetry"; ///< sets registrant controls label

        /// <summary>
        /// Lower bound for the client rectangle width, in pixels.
        /// </summary>
        private const int ClientRectangle_WidthMin = 40; ///< minimum control client rectangle width

        #region BitmapManagedAnalysisPath Variables

        /// <summary>
        /// Default lower and upper bound of the analysis path height, 2 to 4.
        /// </summary>
        private static Basics.RangeScalar<float> BitmapManagedAnalysisPathRangeHeightDefault = new Basics.RangeScalar<float> (2, 4);
        /// <summary>
        /// Default frame is centred on the origin: it starts at -20,-20 and is 40 wide and high, so
        /// it reaches 20,20.
        /// </summary>
        private static RectangleF BitmapManagedAnalysisPathFrameDefault = new RectangleF (-20, -20, 40, 40);
        private const int BitmapManagedAnalysisPath_LengthMax = 5;

        #endregion

        #region select marker properties

        private const float AngleDeg0 = -90; //camera angle
        /// <summary>
        /// The period spans exactly 360 degrees starting at AngleDeg0, so with -90 it covers -90 to
        /// 270 rather than 0 to 360; changing AngleDeg0 shifts the whole range with it.
        /// </summary>
        private static Basics.IRangeScalar RangeAngleDegPeriod = new Basics.RangeScalar<double> (AngleDeg0, 360f + AngleDeg0); //full circle

        #endregion

        #region bitmap representation property

        private static float MarkerWidthDefault = 1; ///< line width used drawing bitmap selection frame
        /// <summary>
        /// Two entries are kept in this order, the first for un-normalized profiles and the second
        /// for normalized ones, so index 0 and 1 carry meaning even though the two entries hold the
        /// same values.
        /// </summary>
        private static ColorChannel[] ColorChannelsPreDef = new ColorChannel[] {
            ColorChannel.R, //define red color channel
            ColorChannel.R }; ///< color channels to represent bitmap data, first for un-normalized profiles and second for normalized ones

        /// <summary>
        /// Colors are handed out per item by index, so with six entries a seventh item needs
        /// wrapping or another color.
        /// </summary>
        public static Basics.ArrayReadOnlyScalar<Color> Beam_ColorPreDef =
            new Basics.ArrayReadOnlyScalar<Color> (
                new Color[] { Color.Yellow, Color.GreenYellow, Color.Green, Color.MediumBlue, Color.Red, Color.Purple }); ///< pre defined colors to distinguish each item

        #endregion

        #region symmetry optimization preDefs

        private const int OptimizeSymmetryIterationMaxDefault = 10;
        /// <summary>
        /// Offered as choices for the optimization iteration count;
        /// OptimizeSymmetryIterationMaxDefault, 10, is one of these values.
        /// </summary>
        private static int[] OptimizeSymmetryIterationPreDef = new int[] { 5, 10, 20, 100, 500, 1000 }; ///< pre defined symmetry registration optimization iterations

        #endregion

        #region directional preDefs

        /// <summary>
        /// 9999 is cast into the enum as an extra value meaning no rotation or flip, so any code
        /// switching on RotateFlipModifications has to handle it apart from the named members.
        /// </summary>
        private const RotateFlipModifications RotateFlipModifications_None = (RotateFlipModifications)9999; // no change in scan direction
        /// <summary>
        /// Entries are matched by position elsewhere, so reordering or removing one changes which
        /// scan direction an index selects; X_90R and Y_180R each appear twice, so a value found
        /// here does not identify a single index.
        /// </summary>
        private static RotateFlipModifications[] BitmapManagedDoubleScan_RotateFlipType_PreDef =
            new RotateFlipModifications[] {
            RotateFlipModifications_None,
            RotateFlipModifications.X_270R,
            RotateFlipModifications.X_90R,
            RotateFlipModifications.Y_180R,
            RotateFlipModifications.X_180R,
            RotateFlipModifications.Y_270R,
            RotateFlipModifications.X_90R,
            RotateFlipModifications.Y_180R };

        #endregion

        #region controls

        BitmapManagedRegistrationToCenterWinCtrl
            bmrc_Registrant; // the 0 degree bitmap registration to center control

        BitmapManagedRegistrationToCenterWinCtrl
            bmrc_Registrant_90deg; // the 90 degree bitmap registration to center control

        SplitContainerWinCtrl sc_Registrants; // splits one panel in two

        PointSliderWinCtrl ps_PathEnvelope; // specifies point width and extent

        DimensionSliderWinCtrl ds_PathRange; // specifies path range dimension

        UnitNumberWinCtrl
            un_FlatnessMin, // flatness parameters
            un_FlatnessMax,
            un_FlatnessAve,

            un_SymmetryMin,
            un_SymmetryAve, // symmetry parameters
            un_SymmetryMax;

        ComboBoxImageWinCtrl
            cbi_FlatnessType, // flatness and symmetry controls
            cbi_SymmetryType,
            cbi_PenumbraType;

        BaseControlLabelled
           bcl_FlatnessType, // flatness and symmetry labels
           bcl_SymmetryType,
           bcl_PenumbraType;

        ButtonWinCtrl
            bt_BitmapManagedAnalysisPath, // button to select path creation modes
            bt_Update, // button to trigger profile recalculation
            bt_OptimizeSymmetry, // button to trigger symmetry optimization
            bt_Synchronize; //synchronises the two registrants

        ControlArrayWinCtrl
            ca_ButtonsRegistrant,
            ca_ButtonsRegistrant_90deg; // centering mode control arrays

        #endregion

        /// <summary>
        /// Holds one bitmap per registrant in its unprocessed position, so profiles can be
        /// recomputed without loading the scans again.
        /// </summary>
        private BitmapManaged[] // array gets created for each registrant in original unprocessed locations
            BitmapManagedFlatnessSymmetry_;
        /// <summary>
        /// A new selector is made for each processing step instead of reusing one, so the loaded
        /// image does not have to be loaded again.
        /// </summary>
        private BitmapRegionSelector // objects to process the loaded image, to avoid re-loading a new object has to be created for each processing step
            bmrc_Registrant_BitmapManagedReferenceSelectionFrame_,  // the 0 degree reference selection as a class, usually upon first loading and after each centering step, containing the BitmapManagedReferenceSelectionFrame property
            bmrc_Registrant_90deg_BitmapManagedReferenceSelectionFrame_; // the 90 degree reference selection as a class, usually upon first loading and after each centering step, containing the BitmapManagedReferenceSelectionFrame property

        private FlatnessSymmetryData
            FlatnessSymmetryData_; ///< contains computed flatness, symmetry, off-center shift and penumbra sizes
        private Point
            ToolTipMousePosition, ToolTipMousePosition_90deg; ///< tool tip mouse positions

        public FlatnessSymmetryProfileNormalizationModes
            ProfileNormalizationModeDefault { get; set; } ///< indicates profile normalization mode used upon start
    }
}
