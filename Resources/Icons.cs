/*
 * Turns bare icon names into System.Drawing.Icon objects decoded from resources embedded in the
 * assembly that contains Icons. Get builds the full manifest name by wrapping the name in the
 * fixed prefix and suffix, reads that resource stream through the lazily cached assembly, and
 * falls back to the blank resource when the name does not resolve. The nested PreDef class is a
 * catalogue of named properties, each of which calls Get with a literal equal to its own name, so
 * every access decodes a new Icon that the caller must dispose. The only shared state is the
 * cached Assembly reference, which needs no setup call before first use.
 */
namespace Resources
{
    using System.Drawing;
    using System.Reflection;

    /// <summary>
    /// The program's icons, read from the assembly's embedded resources. Images and pngImages take
    /// their assembly from this class.
    /// </summary>
    public static class Icons
    {
        #region Internal vars
        /// <summary>
        /// Backing field for ResourceAssembly. It stays null until the first lookup and is then set
        /// once to the assembly that holds Icons. No other member writes it, so after the first Get
        /// it never changes.
        /// </summary>
        private static Assembly ResourceAssembly_;
        /// <summary>
        /// First part of every manifest name Get builds. The result is prefix + Name + suffix, so
        /// for Name "Lock" the key becomes "Resources.Icons.Lock.ico". Changing this string changes
        /// the key for every icon at once, the blank fallback included, and it has to match the
        /// embedded resources' manifest names exactly.
        /// </summary>
        private const string prefix = "Resources.Icons.";
        /// <summary>
        /// Tail of every manifest name. Get appends it after the bare name, which is why callers
        /// pass names without an extension: passing "Lock.ico" would ask for
        /// "Resources.Icons.Lock.ico.ico", which only a resource with that doubled extension could
        /// match, so otherwise the blank fallback is used.
        /// </summary>
        private const string suffix = ".ico";
        /// <summary>
        /// The icon art is missing: this one blank placeholder serves every name that has no
        /// "Resources.Icons.&lt;Name&gt;.ico" of its own.
        /// </summary>
        private const string BlankName = "Blank";
        #endregion Internal vars

        #region Properties
        /// <summary>
        /// Resolves the assembly once and reuses it. typeof(Icons).Assembly is the assembly
        /// compiled with this class, so the .ico files must be embedded in that same assembly for
        /// Get to find them. Concurrent first calls can both take the null branch, but each assigns
        /// the assembly of the same type, so the cached value comes out the same either way.
        /// </summary>
        private static Assembly ResourceAssembly
        {
            get
            {
                // The null test is the lazy-initialisation guard: only the first read assigns the
                // field, and later reads skip straight to the return.
                if (ResourceAssembly_ == null)
                    ResourceAssembly_ = typeof(Icons).Assembly;
                // Both manifest lookups in Get read through here, so a second call to Get, or the
                // fallback lookup within one call, costs no further assembly resolution.
                return ResourceAssembly_;
            }
        }
        #endregion Properties

        #region Public Methods
        /// <summary>
        /// Name is the bare resource name without namespace or extension. Each call decodes a fresh
        /// Icon, so the caller owns it.
        /// </summary>
        public static Icon Get(string Name)
        {
            // GetManifestResourceStream returns null rather than throwing when no resource has the
            // requested name, so the ?? operator turns an unknown name into a second lookup for
            // the blank icon. Example: Get("Lock") first asks for "Resources.Icons.Lock.ico", and
            // if that is absent it asks for "Resources.Icons.Blank.ico". A null Name concatenates
            // as an empty string, giving "Resources.Icons..ico" for the first attempt. Names are
            // matched exactly, including case and underscores.
            var stream = ResourceAssembly.GetManifestResourceStream(prefix + Name + suffix)
                ?? ResourceAssembly.GetManifestResourceStream(prefix + BlankName + suffix);
            // C# allows using on a null reference and then simply skips Dispose, so when neither
            // the named nor the blank resource is embedded the null reaches the Icon constructor
            // and any failure surfaces there. The return inside the using block still disposes the
            // stream before control leaves Get, so the caller receives only the Icon and never the
            // stream.
            using (stream)
                return new Icon(stream);
        }
        #endregion Public Methods

        #region Predefined
        /// <summary>
        /// Non-static class whose members are all static properties, used as a named catalogue:
        /// Icons.PreDef.Lock does the same as Icons.Get("Lock"). The getters call Get on every read
        /// and nothing is cached, so reading the same property twice yields two separate Icon
        /// objects. Each one must be disposed by the caller, and comparing the two by reference
        /// gives false.
        /// </summary>
        public class PreDef
        {
            /// <summary>
            /// Each literal below is spelled exactly like its property, so the property name
            /// doubles as the resource key. Renaming a property without changing its literal keeps
            /// the old key in use, and changing the literal alone switches the icon that the
            /// property returns. A misspelt literal does not throw; it quietly goes down the
            /// fallback path in Get.
            /// </summary>
            public static Icon All { get { return Icons.Get("All"); } }
            public static Icon AngleSymbol { get { return Icons.Get("AngleSymbol"); } }
            /// <summary>
            /// The underscore and the lower-case suffix are part of the key, because the lookup
            /// string is built from the literal character for character:
            /// "Resources.Icons.Angle_045p.ico".
            /// </summary>
            public static Icon Angle_045p { get { return Icons.Get("Angle_045p"); } }
            /// <summary>
            /// The arrow properties differ only in their literals. ArrowDown and ArrowDownGreen are
            /// distinct keys, so one can resolve to its own icon while the other gets the fallback.
            /// </summary>
            public static Icon ArrowDown { get { return Icons.Get("ArrowDown"); } }
            public static Icon ArrowDownGreen { get { return Icons.Get("ArrowDownGreen"); } }
            public static Icon ArrowLeftGreen { get { return Icons.Get("ArrowLeftGreen"); } }
            public static Icon ArrowRightGreen { get { return Icons.Get("ArrowRightGreen"); } }
            /// <summary>
            /// ArrowUp and MoveUp further down are separate keys, so each needs its own embedded
            /// .ico. Properties never share a resource unless their literals are equal.
            /// </summary>
            public static Icon ArrowUp { get { return Icons.Get("ArrowUp"); } }
            public static Icon ArrowUpGreen { get { return Icons.Get("ArrowUpGreen"); } }
            public static Icon Average { get { return Icons.Get("Average"); } }
            public static Icon AxisBottom { get { return Icons.Get("AxisBottom"); } }
            public static Icon BackBoxRedPlain { get { return Icons.Get("BackBoxRedPlain"); } }
            public static Icon BmpFilm { get { return Icons.Get("BmpFilm"); } }
            /// <summary>
            /// The key is upper case, "Resources.Icons.CSV.ico"; a resource named with different
            /// casing does not match this lookup.
            /// </summary>
            public static Icon CSV { get { return Icons.Get("CSV"); } }
            /// <summary>
            /// The Calibration properties from here down are plain wrappers like the rest. Their
            /// long literals are still whole names rather than paths, so Get inserts no separator
            /// between parts such as Equation and Atan: the key is
            /// "Resources.Icons.CalibrationEquationAtan.ico".
            /// </summary>
            public static Icon CalibrationAutoSelect { get { return Icons.Get("CalibrationAutoSelect"); } }
            public static Icon CalibrationEquationAtan { get { return Icons.Get("CalibrationEquationAtan"); } }
            public static Icon CalibrationEquationEBT { get { return Icons.Get("CalibrationEquationEBT"); } }
            public static Icon CalibrationEquationExpLinear { get { return Icons.Get("CalibrationEquationExpLinear"); } }
            public static Icon CalibrationEquationLinearWarning { get { return Icons.Get("CalibrationEquationLinearWarning"); } }
            public static Icon CalibrationEquationNotAssigned { get { return Icons.Get("CalibrationEquationNotAssigned"); } }
            public static Icon CalibrationEquationPowerInnerEBT { get { return Icons.Get("CalibrationEquationPowerInnerEBT"); } }
            public static Icon CalibrationEquationPowerInnerXRQA { get { return Icons.Get("CalibrationEquationPowerInnerXRQA"); } }
            public static Icon CalibrationEquationPowerInnerXRRV { get { return Icons.Get("CalibrationEquationPowerInnerXRRV"); } }
            public static Icon CalibrationEquationPowerOuter { get { return Icons.Get("CalibrationEquationPowerOuter"); } }
            public static Icon CalibrationEquationQuadratic { get { return Icons.Get("CalibrationEquationQuadratic"); } }
            /// <summary>
            /// Near-identical literals such as CalibrationEquationQuadraticInverseWarning and
            /// CalibrationEquationQuadraticWarning are separate keys. The lookup does no prefix
            /// matching, so a missing one never falls back to its neighbour, only to the blank
            /// icon.
            /// </summary>
            public static Icon CalibrationEquationQuadraticInverseWarning { get { return Icons.Get("CalibrationEquationQuadraticInverseWarning"); } }
            public static Icon CalibrationEquationQuadraticWarning { get { return Icons.Get("CalibrationEquationQuadraticWarning"); } }
            public static Icon CalibrationEquationRationalCubic { get { return Icons.Get("CalibrationEquationRationalCubic"); } }
            public static Icon CalibrationEquationRationalLinear { get { return Icons.Get("CalibrationEquationRationalLinear"); } }
            public static Icon CalibrationEquationRationalLinearMarked { get { return Icons.Get("CalibrationEquationRationalLinearMarked"); } }
            public static Icon CalibrationEquationRationalQuadratic { get { return Icons.Get("CalibrationEquationRationalQuadratic"); } }
            public static Icon CalibrationEquationReciprocalLinearMarked { get { return Icons.Get("CalibrationEquationReciprocalLinearMarked"); } }
            public static Icon CalibrationEquationScaledComposite { get { return Icons.Get("CalibrationEquationScaledComposite"); } }
            /// <summary>
            /// Get puts no limit on name length, so the longest literals are joined the same way,
            /// for example "Resources.Icons." +
            /// "CalibrationEquationScaledCompositeCrossMultiplication" + ".ico".
            /// </summary>
            public static Icon CalibrationEquationScaledCompositeCrossMultiplication { get { return Icons.Get("CalibrationEquationScaledCompositeCrossMultiplication"); } }
            public static Icon CalibrationEquationScaledCompositeCrossOffset { get { return Icons.Get("CalibrationEquationScaledCompositeCrossOffset"); } }
            public static Icon CalibrationEquationScaledCompositeFactorInnerLinearOuter { get { return Icons.Get("CalibrationEquationScaledCompositeFactorInnerLinearOuter"); } }
            public static Icon CalibrationEquationScaledCompositeFactorInnerLinearOuterXRQA { get { return Icons.Get("CalibrationEquationScaledCompositeFactorInnerLinearOuterXRQA"); } }
            /// <summary>
            /// Each Marked entry is its own key beside the unmarked one above it. Swapping the two
            /// literals would swap the icons the two properties return, with no error raised.
            /// </summary>
            public static Icon CalibrationEquationScaledCompositeFactorInnerLinearOuterXRQAMarked { get { return Icons.Get("CalibrationEquationScaledCompositeFactorInnerLinearOuterXRQAMarked"); } }
            public static Icon CalibrationEquationScaledCompositeFactorInnerLinearOuterXRRV { get { return Icons.Get("CalibrationEquationScaledCompositeFactorInnerLinearOuterXRRV"); } }
            public static Icon CalibrationEquationScaledCompositeFactorInnerLinearOuterXRRVMarked { get { return Icons.Get("CalibrationEquationScaledCompositeFactorInnerLinearOuterXRRVMarked"); } }
            public static Icon CalibrationEquationScaledCompositeGeneral { get { return Icons.Get("CalibrationEquationScaledCompositeGeneral"); } }
            public static Icon CalibrationEquationScaledCompositeInner { get { return Icons.Get("CalibrationEquationScaledCompositeInner"); } }
            public static Icon CalibrationEquationScaledCompositeInnerMarked { get { return Icons.Get("CalibrationEquationScaledCompositeInnerMarked"); } }
            public static Icon CalibrationEquationScaledCompositeInnerOffset { get { return Icons.Get("CalibrationEquationScaledCompositeInnerOffset"); } }
            public static Icon CalibrationEquationScaledCompositeInnerPower { get { return Icons.Get("CalibrationEquationScaledCompositeInnerPower"); } }
            public static Icon CalibrationEquationScaledCompositeInnerReciprocalLinear { get { return Icons.Get("CalibrationEquationScaledCompositeInnerReciprocalLinear"); } }
            public static Icon CalibrationEquationScaledCompositeOuterOffset { get { return Icons.Get("CalibrationEquationScaledCompositeOuterOffset"); } }
            public static Icon CalibrationEquationScaledCompositeOuterPower { get { return Icons.Get("CalibrationEquationScaledCompositeOuterPower"); } }
            public static Icon CalibrationEquationTable { get { return Icons.Get("CalibrationEquationTable"); } }
            public static Icon CalibrationEquationWithPoints { get { return Icons.Get("CalibrationEquationWithPoints"); } }
            public static Icon CalibrationEquationXRQA { get { return Icons.Get("CalibrationEquationXRQA"); } }
            public static Icon CalibrationEquationXRRV { get { return Icons.Get("CalibrationEquationXRRV"); } }
            public static Icon CalibrationFromHyperScan { get { return Icons.Get("CalibrationFromHyperScan"); } }
            public static Icon CalibrationGrid { get { return Icons.Get("CalibrationGrid"); } }
            public static Icon CalibrationHyperScanAndSingleChannel { get { return Icons.Get("CalibrationHyperScanAndSingleChannel"); } }
            public static Icon CalibrationHyperScanAveragedCalibrationPatches { get { return Icons.Get("CalibrationHyperScanAveragedCalibrationPatches"); } }
            public static Icon CalibrationHyperScanCorrectedCalibrationPatches { get { return Icons.Get("CalibrationHyperScanCorrectedCalibrationPatches"); } }
            public static Icon CalibrationMultiChannel { get { return Icons.Get("CalibrationMultiChannel"); } }
            public static Icon CalibrationSingleChannel { get { return Icons.Get("CalibrationSingleChannel"); } }
            public static Icon CalibrationSingleChannelSeparatePixelTotalLeastSquare { get { return Icons.Get("CalibrationSingleChannelSeparatePixelTotalLeastSquare"); } }
            public static Icon ChartSymbols { get { return Icons.Get("ChartSymbols"); } }
            /// <summary>
            /// CheckBoxCheckedWin and CheckBoxUncheckedWin are fetched independently. Code that
            /// toggles between them decodes a new Icon every time it reads either property, so
            /// keeping the two results avoids repeated decoding.
            /// </summary>
            public static Icon CheckBoxCheckedWin { get { return Icons.Get("CheckBoxCheckedWin"); } }
            public static Icon CheckBoxUncheckedWin { get { return Icons.Get("CheckBoxUncheckedWin"); } }
            public static Icon ColorBlocksRGBYW { get { return Icons.Get("ColorBlocksRGBYW"); } }
            public static Icon ColorDotR { get { return Icons.Get("ColorDotR"); } }
            public static Icon ColorDotRGB { get { return Icons.Get("ColorDotRGB"); } }
            public static Icon ColorDotsRGB { get { return Icons.Get("ColorDotsRGB"); } }
            public static Icon ColorMapCalibration { get { return Icons.Get("ColorMapCalibration"); } }
            public static Icon Colors { get { return Icons.Get("Colors"); } }
            public static Icon ComparerDeltaMap { get { return Icons.Get("ComparerDeltaMap"); } }
            public static Icon ComparisonImages { get { return Icons.Get("ComparisonImages"); } }
            public static Icon CoordinateFilm { get { return Icons.Get("CoordinateFilm"); } }
            public static Icon CoordinateScanner { get { return Icons.Get("CoordinateScanner"); } }
            public static Icon DeleteGrey { get { return Icons.Get("DeleteGrey"); } }
            public static Icon DeleteRed { get { return Icons.Get("DeleteRed"); } }
            public static Icon DiskSave { get { return Icons.Get("DiskSave"); } }
            public static Icon DocBreak { get { return Icons.Get("DocBreak"); } }
            public static Icon DocDouble { get { return Icons.Get("DocDouble"); } }
            public static Icon DocDoubleDelta { get { return Icons.Get("DocDoubleDelta"); } }
            public static Icon DocDoubleDeltaRadiation { get { return Icons.Get("DocDoubleDeltaRadiation"); } }
            public static Icon DocDoubleFilm { get { return Icons.Get("DocDoubleFilm"); } }
            public static Icon DocDoubleNewBlue { get { return Icons.Get("DocDoubleNewBlue"); } }
            public static Icon DocExport { get { return Icons.Get("DocExport"); } }
            public static Icon DocFilm { get { return Icons.Get("DocFilm"); } }
            public static Icon DocFilmLocked { get { return Icons.Get("DocFilmLocked"); } }
            public static Icon DocFilmMultiple { get { return Icons.Get("DocFilmMultiple"); } }
            public static Icon DocFilmWarning { get { return Icons.Get("DocFilmWarning"); } }
            public static Icon DocNew { get { return Icons.Get("DocNew"); } }
            public static Icon DocPlus { get { return Icons.Get("DocPlus"); } }
            public static Icon DocRadiation { get { return Icons.Get("DocRadiation"); } }
            public static Icon DocRadiationCalibration { get { return Icons.Get("DocRadiationCalibration"); } }
            public static Icon DocRadiationWarning { get { return Icons.Get("DocRadiationWarning"); } }
            public static Icon DocReport { get { return Icons.Get("DocReport"); } }
            public static Icon DocSettings { get { return Icons.Get("DocSettings"); } }
            public static Icon DocTriple { get { return Icons.Get("DocTriple"); } }
            public static Icon DorbeliaA { get { return Icons.Get("DorbeliaA"); } }
            public static Icon DorbeliaB { get { return Icons.Get("DorbeliaB"); } }
            public static Icon DoseMap { get { return Icons.Get("DoseMap"); } }
            /// <summary>
            /// The mixed case in RGB, RxB and Rxx carries into the keys unchanged, so the second
            /// lookup asks for "Resources.Icons.DoseMapFromRxB.ico" exactly.
            /// </summary>
            public static Icon DoseMapFromRGB { get { return Icons.Get("DoseMapFromRGB"); } }
            public static Icon DoseMapFromRxB { get { return Icons.Get("DoseMapFromRxB"); } }
            public static Icon DoseMapFromRxx { get { return Icons.Get("DoseMapFromRxx"); } }
            public static Icon DoseProfile { get { return Icons.Get("DoseProfile"); } }
            public static Icon DoseProfileAnalysisLines { get { return Icons.Get("DoseProfileAnalysisLines"); } }
            public static Icon DoseProfileCumulative { get { return Icons.Get("DoseProfileCumulative"); } }
            public static Icon DoseProfileNormCenter { get { return Icons.Get("DoseProfileNormCenter"); } }
            public static Icon DoseProfileSlantedNormCenter { get { return Icons.Get("DoseProfileSlantedNormCenter"); } }
            public static Icon DoseReader { get { return Icons.Get("DoseReader"); } }
            public static Icon Edit1 { get { return Icons.Get("Edit1"); } }
            public static Icon EditDouble { get { return Icons.Get("EditDouble"); } }
            /// <summary>
            /// Empty is an ordinary key, "Resources.Icons.Empty.ico", and not the fallback, whose
            /// key is built from BlankName. If no Empty resource is embedded, this property also
            /// ends up with the blank icon through the ?? branch in Get.
            /// </summary>
            public static Icon Empty { get { return Icons.Get("Empty"); } }
            public static Icon Fiducials { get { return Icons.Get("Fiducials"); } }
            public static Icon FileDocument { get { return Icons.Get("FileDocument"); } }
            public static Icon Film { get { return Icons.Get("Film"); } }
            public static Icon FilmCalibration { get { return Icons.Get("FilmCalibration"); } }
            public static Icon FilmCalibrationDose { get { return Icons.Get("FilmCalibrationDose"); } }
            public static Icon FilmConsistency { get { return Icons.Get("FilmConsistency"); } }
            public static Icon FilmConsistencySingleChannel { get { return Icons.Get("FilmConsistencySingleChannel"); } }
            public static Icon FilmRelThicknessConst { get { return Icons.Get("FilmRelThicknessConst"); } }
            public static Icon FilmRelThicknessVariable { get { return Icons.Get("FilmRelThicknessVariable"); } }
            public static Icon FilmStripesHorizontal { get { return Icons.Get("FilmStripesHorizontal"); } }
            public static Icon FlatnessSymmetry { get { return Icons.Get("FlatnessSymmetry"); } }
            public static Icon FlatnessSymmetryDoseMap { get { return Icons.Get("FlatnessSymmetryDoseMap"); } }
            public static Icon FlatnessSymmetryDoubleScan { get { return Icons.Get("FlatnessSymmetryDoubleScan"); } }
            public static Icon FlipEast { get { return Icons.Get("FlipEast"); } }
            public static Icon FlipHorizontal { get { return Icons.Get("FlipHorizontal"); } }
            public static Icon FlipWest { get { return Icons.Get("FlipWest"); } }
            public static Icon FolderOpen { get { return Icons.Get("FolderOpen"); } }
            public static Icon FolderOpenFilm { get { return Icons.Get("FolderOpenFilm"); } }
            public static Icon FolderOpenRadiation { get { return Icons.Get("FolderOpenRadiation"); } }
            public static Icon FrameEdgeLinkTopLeft { get { return Icons.Get("FrameEdgeLinkTopLeft"); } }
            public static Icon FrameEdgeLinkTopRight { get { return Icons.Get("FrameEdgeLinkTopRight"); } }
            public static Icon FrameShapeRectangle { get { return Icons.Get("FrameShapeRectangle"); } }
            public static Icon FrameSizeModesAverage { get { return Icons.Get("FrameSizeModesAverage"); } }
            public static Icon FrameSizeModesManual { get { return Icons.Get("FrameSizeModesManual"); } }
            public static Icon FrameSizeModesMinimum { get { return Icons.Get("FrameSizeModesMinimum"); } }
            public static Icon FrameSortingAll { get { return Icons.Get("FrameSortingAll"); } }
            public static Icon FrameSortingNone { get { return Icons.Get("FrameSortingNone"); } }
            public static Icon FrameSortingPerBitmap { get { return Icons.Get("FrameSortingPerBitmap"); } }
            /// <summary>
            /// The trailing 1, 2 or N is part of each key. No derivative order is computed here:
            /// each order has its own fixed literal.
            /// </summary>
            public static Icon FunctionDerivative1 { get { return Icons.Get("FunctionDerivative1"); } }
            public static Icon FunctionDerivative2 { get { return Icons.Get("FunctionDerivative2"); } }
            public static Icon FunctionDerivativeN { get { return Icons.Get("FunctionDerivativeN"); } }
            public static Icon FunctionF { get { return Icons.Get("FunctionF"); } }
            public static Icon GafChromic { get { return Icons.Get("GafChromic"); } }
            public static Icon GafChromicFramed { get { return Icons.Get("GafChromicFramed"); } }
            public static Icon GafChromicFramedXR { get { return Icons.Get("GafChromicFramedXR"); } }
            public static Icon GlobeConnected { get { return Icons.Get("GlobeConnected"); } }
            public static Icon ImageOriginal { get { return Icons.Get("ImageOriginal"); } }
            public static Icon IsoCenter { get { return Icons.Get("IsoCenter"); } }
            public static Icon IsoLines { get { return Icons.Get("IsoLines"); } }
            public static Icon IsoLinesAndIsoMap { get { return Icons.Get("IsoLinesAndIsoMap"); } }
            public static Icon IsoLinesAndStat { get { return Icons.Get("IsoLinesAndStat"); } }
            public static Icon IsoMap { get { return Icons.Get("IsoMap"); } }
            public static Icon IsoMapAndStat { get { return Icons.Get("IsoMapAndStat"); } }
            /// <summary>
            /// IsoCenter above and IsocenterStarShot here differ in the case of the c. Keys are
            /// case-sensitive, so changing either casing means renaming its embedded resource to
            /// match.
            /// </summary>
            public static Icon IsocenterStarShot { get { return Icons.Get("IsocenterStarShot"); } }
            public static Icon Iteration { get { return Icons.Get("Iteration"); } }
            public static Icon Libra { get { return Icons.Get("Libra"); } }
            public static Icon LineHorizontalRed { get { return Icons.Get("LineHorizontalRed"); } }
            public static Icon LineWidth { get { return Icons.Get("LineWidth"); } }
            /// <summary>
            /// Lock and LockSmall are separate resources, not one icon at two sizes. Get takes no
            /// size argument, so a small variant exists only as its own key, and this class cannot
            /// return the same icon at another size.
            /// </summary>
            public static Icon Lock { get { return Icons.Get("Lock"); } }
            public static Icon LockSmall { get { return Icons.Get("LockSmall"); } }
            public static Icon LockUnlocked { get { return Icons.Get("LockUnlocked"); } }
            public static Icon LockUnlockedSmall { get { return Icons.Get("LockUnlockedSmall"); } }
            public static Icon MLC { get { return Icons.Get("MLC"); } }
            public static Icon MLCBlock { get { return Icons.Get("MLCBlock"); } }
            public static Icon MLCBlockMarked { get { return Icons.Get("MLCBlockMarked"); } }
            /// <summary>
            /// The trailing digit in MLCBlockMarked2 and MLCBlockMarked3 is part of the literal;
            /// there is no numeric lookup behind it, so a further variant needs its own property
            /// and resource.
            /// </summary>
            public static Icon MLCBlockMarked2 { get { return Icons.Get("MLCBlockMarked2"); } }
            public static Icon MLCBlockMarked3 { get { return Icons.Get("MLCBlockMarked3"); } }
            public static Icon MLCHighLow { get { return Icons.Get("MLCHighLow"); } }
            public static Icon MLCNotNumbered { get { return Icons.Get("MLCNotNumbered"); } }
            public static Icon MLCNumbered { get { return Icons.Get("MLCNumbered"); } }
            public static Icon MagnifierRight { get { return Icons.Get("MagnifierRight"); } }
            public static Icon MagnifierRightMinusRed { get { return Icons.Get("MagnifierRightMinusRed"); } }
            public static Icon MagnifierRightPlusGreen { get { return Icons.Get("MagnifierRightPlusGreen"); } }
            public static Icon MineTra { get { return Icons.Get("MineTra"); } }
            public static Icon MineTraFramed { get { return Icons.Get("MineTraFramed"); } }
            public static Icon Minus { get { return Icons.Get("Minus"); } }
            public static Icon MoveDown { get { return Icons.Get("MoveDown"); } }
            public static Icon MoveFast { get { return Icons.Get("MoveFast"); } }
            public static Icon MoveHorizontalVertical { get { return Icons.Get("MoveHorizontalVertical"); } }
            public static Icon MoveLeft { get { return Icons.Get("MoveLeft"); } }
            public static Icon MoveRight { get { return Icons.Get("MoveRight"); } }
            public static Icon MoveSlow { get { return Icons.Get("MoveSlow"); } }
            public static Icon MoveUp { get { return Icons.Get("MoveUp"); } }
            public static Icon MultiplyBlueSmall { get { return Icons.Get("MultiplyBlueSmall"); } }
            public static Icon New1 { get { return Icons.Get("New1"); } }
            public static Icon New1Blue { get { return Icons.Get("New1Blue"); } }
            public static Icon No { get { return Icons.Get("No"); } }
            public static Icon Noise2 { get { return Icons.Get("Noise2"); } }
            public static Icon Num0 { get { return Icons.Get("Num0"); } }
            public static Icon Numbering { get { return Icons.Get("Numbering"); } }
            public static Icon Numbers123 { get { return Icons.Get("Numbers123"); } }
            public static Icon OKBlue { get { return Icons.Get("OKBlue"); } }
            public static Icon OKGraySmall { get { return Icons.Get("OKGraySmall"); } }
            /// <summary>
            /// The Overlay properties return full Icon objects like the others. This class does no
            /// compositing, so any layering onto another image is up to the code that reads them.
            /// </summary>
            public static Icon OverlayAll { get { return Icons.Get("OverlayAll"); } }
            public static Icon OverlayArrowAfter { get { return Icons.Get("OverlayArrowAfter"); } }
            public static Icon OverlayArrowMiddleBlue { get { return Icons.Get("OverlayArrowMiddleBlue"); } }
            public static Icon OverlayArrowPrior { get { return Icons.Get("OverlayArrowPrior"); } }
            public static Icon OverlayColorDotsInLine { get { return Icons.Get("OverlayColorDotsInLine"); } }
            public static Icon OverlayCrossRed { get { return Icons.Get("OverlayCrossRed"); } }
            public static Icon OverlayDeleteRed { get { return Icons.Get("OverlayDeleteRed"); } }
            public static Icon OverlayDiskSave { get { return Icons.Get("OverlayDiskSave"); } }
            public static Icon OverlayDocDouble { get { return Icons.Get("OverlayDocDouble"); } }
            public static Icon OverlayDocNew { get { return Icons.Get("OverlayDocNew"); } }
            public static Icon OverlayLockGray { get { return Icons.Get("OverlayLockGray"); } }
            public static Icon OverlayNew1 { get { return Icons.Get("OverlayNew1"); } }
            public static Icon OverlayNo { get { return Icons.Get("OverlayNo"); } }
            /// <summary>
            /// OverlayOKBlue and OKBlue above are unrelated keys. The Overlay prefix is just part
            /// of the literal, and Get adds nothing to mark a variant.
            /// </summary>
            public static Icon OverlayOKBlue { get { return Icons.Get("OverlayOKBlue"); } }
            public static Icon OverlayOKGreen { get { return Icons.Get("OverlayOKGreen"); } }
            public static Icon OverlayOKRed { get { return Icons.Get("OverlayOKRed"); } }
            public static Icon OverlayPaste { get { return Icons.Get("OverlayPaste"); } }
            public static Icon OverlayPlus { get { return Icons.Get("OverlayPlus"); } }
            public static Icon OverlayRadiation { get { return Icons.Get("OverlayRadiation"); } }
            public static Icon OverlayRangeScaling { get { return Icons.Get("OverlayRangeScaling"); } }
            public static Icon OverlaySettings { get { return Icons.Get("OverlaySettings"); } }
            /// <summary>
            /// Pages1 to Pages4 are four separate literals, not generated from a number. Adding
            /// Pages5 needs its own property and its own embedded resource, or it yields the blank
            /// icon.
            /// </summary>
            public static Icon Pages1 { get { return Icons.Get("Pages1"); } }
            public static Icon Pages2 { get { return Icons.Get("Pages2"); } }
            public static Icon Pages3 { get { return Icons.Get("Pages3"); } }
            public static Icon Pages4 { get { return Icons.Get("Pages4"); } }
            public static Icon PagesAll { get { return Icons.Get("PagesAll"); } }
            public static Icon PagesFloat { get { return Icons.Get("PagesFloat"); } }
            public static Icon PaletteClustered { get { return Icons.Get("PaletteClustered"); } }
            public static Icon PaletteContinuous { get { return Icons.Get("PaletteContinuous"); } }
            public static Icon PanelAlignmentDirectionBottom { get { return Icons.Get("PanelAlignmentDirectionBottom"); } }
            public static Icon PanelBlank { get { return Icons.Get("PanelBlank"); } }
            public static Icon PanelFlatnessSymmetry { get { return Icons.Get("PanelFlatnessSymmetry"); } }
            public static Icon PanelHyperScan { get { return Icons.Get("PanelHyperScan"); } }
            public static Icon PanelImageFusion { get { return Icons.Get("PanelImageFusion"); } }
            public static Icon PanelOrientationHorizontal { get { return Icons.Get("PanelOrientationHorizontal"); } }
            public static Icon PanelOrientationVertical { get { return Icons.Get("PanelOrientationVertical"); } }
            public static Icon PanelOrientationVerticalLowerHorizontal { get { return Icons.Get("PanelOrientationVerticalLowerHorizontal"); } }
            public static Icon PanelPicketFence { get { return Icons.Get("PanelPicketFence"); } }
            public static Icon PanelScannerLinearization { get { return Icons.Get("PanelScannerLinearization"); } }
            public static Icon PanelStarShot { get { return Icons.Get("PanelStarShot"); } }
            public static Icon PanelTool { get { return Icons.Get("PanelTool"); } }
            public static Icon PanelViewer { get { return Icons.Get("PanelViewer"); } }
            public static Icon Paste { get { return Icons.Get("Paste"); } }
            public static Icon PathRangeWidth { get { return Icons.Get("PathRangeWidth"); } }
            public static Icon PathShapeDiagonalNW2SE { get { return Icons.Get("PathShapeDiagonalNW2SE"); } }
            public static Icon PathShapeLineFullHorizontal { get { return Icons.Get("PathShapeLineFullHorizontal"); } }
            public static Icon PathShapeLineFullVertical { get { return Icons.Get("PathShapeLineFullVertical"); } }
            public static Icon PathShapeMultiLine { get { return Icons.Get("PathShapeMultiLine"); } }
            public static Icon PicketFenceDelta { get { return Icons.Get("PicketFenceDelta"); } }
            public static Icon PicketFenceGray { get { return Icons.Get("PicketFenceGray"); } }
            public static Icon PicketFenceGrayDoseMap { get { return Icons.Get("PicketFenceGrayDoseMap"); } }
            public static Icon PicketFenceGrayOnBlack { get { return Icons.Get("PicketFenceGrayOnBlack"); } }
            public static Icon PicketFenceGrayOnWhite { get { return Icons.Get("PicketFenceGrayOnWhite"); } }
            public static Icon PicketFenceGrayWithPoints { get { return Icons.Get("PicketFenceGrayWithPoints"); } }
            public static Icon PicketFenceLineRegistration { get { return Icons.Get("PicketFenceLineRegistration"); } }
            public static Icon PicketFenceMarkedCenter { get { return Icons.Get("PicketFenceMarkedCenter"); } }
            public static Icon PicketFenceMarkedCenter2 { get { return Icons.Get("PicketFenceMarkedCenter2"); } }
            public static Icon PicketFenceMarkedCenter3 { get { return Icons.Get("PicketFenceMarkedCenter3"); } }
            public static Icon PicketFencePointConnectingLine { get { return Icons.Get("PicketFencePointConnectingLine"); } }
            public static Icon PicketFenceProfile { get { return Icons.Get("PicketFenceProfile"); } }
            public static Icon PicketFenceProfileWithBeamLine { get { return Icons.Get("PicketFenceProfileWithBeamLine"); } }
            public static Icon Plus { get { return Icons.Get("Plus"); } }
            public static Icon PlusBlue { get { return Icons.Get("PlusBlue"); } }
            public static Icon Printer1 { get { return Icons.Get("Printer1"); } }
            public static Icon ProfileFunction { get { return Icons.Get("ProfileFunction"); } }
            public static Icon ProfileMinMax { get { return Icons.Get("ProfileMinMax"); } }
            public static Icon ProfileMinMaxNormalized { get { return Icons.Get("ProfileMinMaxNormalized"); } }
            public static Icon ProfileWriter { get { return Icons.Get("ProfileWriter"); } }
            public static Icon PushPinBlue { get { return Icons.Get("PushPinBlue"); } }
            public static Icon Radiation { get { return Icons.Get("Radiation"); } }
            public static Icon RadiationMultiple { get { return Icons.Get("RadiationMultiple"); } }
            public static Icon RangeAuto { get { return Icons.Get("RangeAuto"); } }
            public static Icon RangeAutoOff { get { return Icons.Get("RangeAutoOff"); } }
            public static Icon RangeInner { get { return Icons.Get("RangeInner"); } }
            public static Icon RangeMaxOnlyLeft { get { return Icons.Get("RangeMaxOnlyLeft"); } }
            public static Icon RangeMaxOnlyRight { get { return Icons.Get("RangeMaxOnlyRight"); } }
            public static Icon RangeMaximize { get { return Icons.Get("RangeMaximize"); } }
            public static Icon RangeMinOnlyLeft { get { return Icons.Get("RangeMinOnlyLeft"); } }
            public static Icon RangeMinimize { get { return Icons.Get("RangeMinimize"); } }
            public static Icon RangeSignAuto { get { return Icons.Get("RangeSignAuto"); } }
            public static Icon RangeSignMin { get { return Icons.Get("RangeSignMin"); } }
            public static Icon RangeSignNeutral { get { return Icons.Get("RangeSignNeutral"); } }
            public static Icon RangeZeroRight { get { return Icons.Get("RangeZeroRight"); } }
            public static Icon Reader { get { return Icons.Get("Reader"); } }
            public static Icon RecentSave { get { return Icons.Get("RecentSave"); } }
            public static Icon ReferenceConversionModeFullFrame { get { return Icons.Get("ReferenceConversionModeFullFrame"); } }
            /// <summary>
            /// The literal matches the property name letter for letter, including "Intertsection",
            /// so the embedded resource must carry that same spelling for this property to show its
            /// own icon.
            /// </summary>
            public static Icon ReferenceConversionModeIntertsectionFrameReferenceRegion { get { return Icons.Get("ReferenceConversionModeIntertsectionFrameReferenceRegion"); } }
            public static Icon Refresh { get { return Icons.Get("Refresh"); } }
            public static Icon RegistrationTemplate { get { return Icons.Get("RegistrationTemplate"); } }
            public static Icon Rescale { get { return Icons.Get("Rescale"); } }
            public static Icon ResolutionDotsSalmon { get { return Icons.Get("ResolutionDotsSalmon"); } }
            public static Icon RotateFull { get { return Icons.Get("RotateFull"); } }
            public static Icon RotateNone { get { return Icons.Get("RotateNone"); } }
            public static Icon RotateRight90 { get { return Icons.Get("RotateRight90"); } }
            /// <summary>
            /// Scaling0 through Scaling7 are eight fixed keys. Code that picks one from a level n
            /// can also call Get("Scaling" + n), which builds the same key, but a value outside 0
            /// to 7 produces a key with no property here and, unless such a resource exists, the
            /// blank icon.
            /// </summary>
            public static Icon Scaling0 { get { return Icons.Get("Scaling0"); } }
            public static Icon Scaling1 { get { return Icons.Get("Scaling1"); } }
            public static Icon Scaling2 { get { return Icons.Get("Scaling2"); } }
            public static Icon Scaling3 { get { return Icons.Get("Scaling3"); } }
            public static Icon Scaling4 { get { return Icons.Get("Scaling4"); } }
            public static Icon Scaling5 { get { return Icons.Get("Scaling5"); } }
            public static Icon Scaling6 { get { return Icons.Get("Scaling6"); } }
            public static Icon Scaling7 { get { return Icons.Get("Scaling7"); } }
            public static Icon ScannerBlue { get { return Icons.Get("ScannerBlue"); } }
            public static Icon ScannerGreen { get { return Icons.Get("ScannerGreen"); } }
            public static Icon ScannerYellow { get { return Icons.Get("ScannerYellow"); } }
            public static Icon Settings1 { get { return Icons.Get("Settings1"); } }
            public static Icon Settings2 { get { return Icons.Get("Settings2"); } }
            public static Icon SizeHeight { get { return Icons.Get("SizeHeight"); } }
            /// <summary>
            /// SortAsc, SortDesc, SortDecDoc and SortDecTime carry their Asc, Desc and Dec
            /// spellings into the keys unchanged, so Get("SortDescDoc") would not reach the
            /// SortDecDoc resource.
            /// </summary>
            public static Icon SortAsc { get { return Icons.Get("SortAsc"); } }
            public static Icon SortAscDoc { get { return Icons.Get("SortAscDoc"); } }
            public static Icon SortAscNum { get { return Icons.Get("SortAscNum"); } }
            public static Icon SortAscTime { get { return Icons.Get("SortAscTime"); } }
            public static Icon SortDecDoc { get { return Icons.Get("SortDecDoc"); } }
            public static Icon SortDecTime { get { return Icons.Get("SortDecTime"); } }
            public static Icon SortDesc { get { return Icons.Get("SortDesc"); } }
            public static Icon SortReverse { get { return Icons.Get("SortReverse"); } }
            public static Icon StarShot { get { return Icons.Get("StarShot"); } }
            public static Icon StarShotAnalysis { get { return Icons.Get("StarShotAnalysis"); } }
            public static Icon StarShotImageCenter { get { return Icons.Get("StarShotImageCenter"); } }
            public static Icon StarShotPath { get { return Icons.Get("StarShotPath"); } }
            public static Icon StatisticsRed { get { return Icons.Get("StatisticsRed"); } }
            public static Icon Stop { get { return Icons.Get("Stop"); } }
            public static Icon Surface3D { get { return Icons.Get("Surface3D"); } }
            public static Icon Table { get { return Icons.Get("Table"); } }
            public static Icon ToolTip { get { return Icons.Get("ToolTip"); } }
            public static Icon Tools1 { get { return Icons.Get("Tools1"); } }
            public static Icon Tools2 { get { return Icons.Get("Tools2"); } }
            public static Icon Tools3 { get { return Icons.Get("Tools3"); } }
            public static Icon TrackBarHorizontal { get { return Icons.Get("TrackBarHorizontal"); } }
            public static Icon TreeNodeExpandedRadiation { get { return Icons.Get("TreeNodeExpandedRadiation"); } }
            public static Icon TwainArrows { get { return Icons.Get("TwainArrows"); } }
            public static Icon Undo { get { return Icons.Get("Undo"); } }
            public static Icon User1 { get { return Icons.Get("User1"); } }
            public static Icon UserGroup2 { get { return Icons.Get("UserGroup2"); } }
            public static Icon VistaUsers { get { return Icons.Get("VistaUsers"); } }
            /// <summary>
            /// The clockFace names start with a lower-case letter and end in a two-digit suffix,
            /// and both are part of the exact key, as in "Resources.Icons.clockFace_03.ico".
            /// </summary>
            public static Icon clockFace_03 { get { return Icons.Get("clockFace_03"); } }
            public static Icon clockFace_06 { get { return Icons.Get("clockFace_06"); } }
            public static Icon clockFace_09 { get { return Icons.Get("clockFace_09"); } }
            public static Icon clockFace_12 { get { return Icons.Get("clockFace_12"); } }

            /// <summary>
            /// The four Bitmap properties reuse the Icon properties above, so each read runs Get
            /// and then Icon.ToBitmap. The result is a new Bitmap on every read, owned by the
            /// caller, and it shows the blank icon whenever the matching clockFace resource is
            /// absent.
            /// </summary>
            public static Bitmap clockFace_03_Bitmap { get { return clockFace_03.ToBitmap(); } }
            public static Bitmap clockFace_06_Bitmap { get { return clockFace_06.ToBitmap(); } }
            public static Bitmap clockFace_09_Bitmap { get { return clockFace_09.ToBitmap(); } }
            /// <summary>
            /// Same chain as the other three: clockFace_12, then Get("clockFace_12"), then
            /// ToBitmap. Nothing caches the Bitmap, so code that redraws on every timer tick
            /// creates a new one each tick.
            /// </summary>
            public static Bitmap clockFace_12_Bitmap { get { return clockFace_12.ToBitmap(); } }
        }
        #endregion Predefined
    }
}
