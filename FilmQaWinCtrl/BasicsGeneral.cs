/*
 * Declares the shared contracts behind the film QA window controls: a treatment case, the
 * treatment objects it holds, and specialised object kinds for image comparison, background
 * compensation, calibration, uniformity, flatness and symmetry, dose and picket fence analysis. A
 * case keeps a header, a read-only array of objects and a selected index. Each object points back
 * to its parent case and lists dependences on other data. Most state is a property with a matching
 * change event, so controls can refresh without polling. The small Ref interfaces let a control
 * hold a reference that can be replaced, with an event fired on each replacement.
 */
using System;
using System.Drawing;

using Basics;
using BasicsWinCtrl;



namespace FilmQaWinCtrl
{
	#region SomeBasicObjects.cs

	/// <summary>
	/// Groups the three star-shot controls so one holder can expose and swap them together; all
	/// three are settable.
	/// </summary>
	public interface IStarShotWinCtrlObjects
	{
		StarShotAnalysisWinCtrl StarShotAnalysisWinCtrl { get; set; }
		StarShotProfileWinCtrl StarShotProfileWinCtrl { get; set; }
		BitmapStarShotRegistrationWinCtrl BitmapStarShotRegistrationWinCtrl { get; set; }
	}

	#endregion

	#region TreatmentCase.cs and TreatmentHeader.cs

	/// <summary>
	/// Besides change notification, the case must support cloning and recursive serialization, so
	/// any new member has to fit all three.
	/// </summary>
	public interface ITreatmentCase : IChangeable, ICloneable, IRecurSerializable
    {
        TreatmentCaseHeader Header { get; set; }
		event EventHandler HeaderChanged;
		/// <summary>
		/// Replacing the whole array goes through this setter and TObjChanged; the three events
		/// that follow have their own argument types, so handlers get details instead of plain
		/// EventArgs.
		/// </summary>
		ArrayReadOnlyScalar<ITreatmentObject> TObj { get; set; }
		event EventHandler TObjChanged;
		event TreatmentCaseTreatmentObjectEventHandler TObjBitmapManagedArrayChanged;
		event TreatmentCaseBitmapEventHandler TObjBitmapChanged;
		event TreatmentCaseDependenceEventHandler TObjDependenceChanged;
        /// <summary>
        /// SelectedTreatmentObject has no setter, so the only way to change the selection is this
        /// index.
        /// </summary>
        int SelectedIndex { get; set; }
        event EventHandler SelectedIndexChange;
        ITreatmentObject SelectedTreatmentObject { get; }
    }

	/// <summary>
	/// Lets a control have its case swapped at run time; handlers of TreatmentCaseChange should
	/// rebind to the new case.
	/// </summary>
	public interface ITreatmentCaseRef
	{
		ITreatmentCase TreatmentCase { get; set; }
		event EventHandler TreatmentCaseChange;
	}

    /// <summary>
    /// Both delegates keep the usual sender-plus-args shape, with a typed argument class instead of
    /// EventArgs.
    /// </summary>
    public delegate void TreatmentCaseBitmapEventHandler(object sender, TreatmentCaseBitmapEventArgs args);
    public delegate void TreatmentCaseDependenceEventHandler(object sender, TreatmentCaseDependenceEventArgs args);


	/// <summary>
	/// Headers get three delegate kinds (array, single and replace), and case headers repeat the
	/// same three.
	/// </summary>
	public delegate void TreatmentHeaderArrayEventHandler(object sender,
		TreatmentHeaderArrayEventArgs args);

	public delegate void TreatmentHeaderEventHandler(object sender,
		TreatmentHeaderEventArgs args);

	public delegate void TreatmentHeaderReplaceEventHandler(object sender,
		TreatmentHeaderReplaceEventArgs args);

	public delegate void TreatmentCaseHeaderArrayEventHandler(object sender,
		TreatmentCaseHeaderArrayEventArgs args);

	public delegate void TreatmentCaseHeaderEventHandler(object sender,
		TreatmentCaseHeaderEventArgs args);

	public delegate void TreatmentCaseHeaderReplaceEventHandler(object sender,
		TreatmentCaseHeaderReplaceEventArgs args);

	/// <summary>
	/// Used by TObjBitmapManagedArrayChanged on ITreatmentCase.
	/// </summary>
	public delegate void TreatmentCaseTreatmentObjectEventHandler(object sender,
		TreatmentCaseTreatmentObjectEventArgs args);

	#endregion

	#region TreatmentObjects.cs
	public interface ITreatmentObject : IBitmapManagedArrayRef,
		IRecurSerializable, ICloneable, IChangeable
	{
        #region Basics for all TreatmentObjects:

        /// <summary>
        /// Typed as the concrete TreatmentCase rather than ITreatmentCase, and paired with a
        /// replacement event instead of a plain EventHandler.
        /// </summary>
        TreatmentCase ParentCase { get; set; }
        event EventHandlerWithObjReplacement<TreatmentCase> ParentCaseChanged;

        /// <summary>
        /// The array has only a getter, and changes are reported at three levels: the array itself,
        /// the object at an index, and that object's content.
        /// </summary>
        ArrayReadOnlyScalar<TreatmentDependence> Dependence { get; }
        event EventHandler DependenceChanged;
        event EventHandlerWithIndex DependenceObjectChanged;
        event EventHandlerWithIndex DependenceObjectContentChanged;
        /// <summary>
        /// Both flags are get-only, so callers can read them but cannot set them through this
        /// interface.
        /// </summary>
        bool DependenceReadOnly{ get; }
        bool ReadOnly { get; }

        /// <summary>
        /// These two flags summarise the Dependence array as a whole rather than any single entry.
        /// </summary>
        bool Dependence_AllAssigned { get; }

        bool Dependence_AllValid { get; }

        bool IsValid { get; }
        string Description { get; }
        event EventHandler ContentChanged;

        string Name { get; set; }
        event EventHandler NameChange;

		/// <summary>
		/// Maps a selected index in the managed bitmap array to a Type.
		/// </summary>
		Type ToolTypeFromBitmapIndex(int BitmapManagedSelectedIndex);

		/// <summary>
		/// Each handler takes a CancelEventArgs variant, so setting Cancel can stop the menu from
		/// opening.
		/// </summary>
		void TreatmentObject_ContextMenuStrip_Opening(object sender,
			System.ComponentModel.CancelEventArgs args);

		/// <summary>
		/// The generic args carry the bitmap or dependence the menu was opened on.
		/// </summary>
		void TreatmentObject_BitmapManaged_ContextMenuStrip_Opening(object sender,
			CancelEventArgsWithObject<BasicsWinCtrl.BitmapManaged> args);

		void TreatmentObject_Dependence_ContextMenuStrip_Opening(object sender,
			CancelEventArgsWithObject<TreatmentDependence> args);

		#endregion
	}

	public interface ITreatmentObjectRebuildable
	{
		/// <summary>
		/// SynchronousOnly is passed through to the implementation; the interface defines no return
		/// value or completion signal.
		/// </summary>
		void RebuiltContent(bool SynchronousOnly);
	}

	#endregion

	#region TreatmentObjects_Interfaces.cs

	/// <summary>
	/// The display-name and description attributes supply user-facing text for this interface kind.
	/// </summary>
	[DisplayNameInterfaceAttribute("Image comparison")]
	[System.ComponentModel.Description(
		"Image comparison and registration.")]
	public interface ITreatmentObject_ImageComparison : ITreatmentObject,
		IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable
	{
		/// <summary>
		/// Each of the four bitmaps has its own change event; only Client and Reference also expose
		/// an empty check.
		/// </summary>
		BitmapManaged Client { get; set; }
		event EventHandler ClientChanged;
		bool ClientIsEmpty { get; }

		BitmapManaged Reference { get; set; }
		bool ReferenceIsEmpty { get; }
		event EventHandler ReferenceChanged;

		BitmapManaged ClientRegistered { get; set; }
		event EventHandler ClientRegisteredChanged;

		BitmapManaged ComparisonMap { get; set; }
		event EventHandler ComparisonMapChanged;

		IBitmapComparerMapping BitmapComparerMapping { get; set; }
		event EventHandler BitmapComparerMappingChanged;
	}



	/// <summary>
	/// ApplicableToSource lets a caller test a SourceInfo before calling CorrectBackground, and
	/// BitmapRegionCompensatable gives the region the object reports it can compensate.
	/// </summary>
	[DisplayNameInterfaceAttribute("Film background compensation")]
	[System.ComponentModel.Description(
		"Scan of film to correct for scanner effects.")]
	public interface ITreatmentObject_FilmBackground : ITreatmentObject,
		IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable
	{
		void CorrectBackground(BitmapManaged BitmapManaged);
		Rectangle BitmapRegionCompensatable { get; }
		bool ApplicableToSource(SourceInfo SourceInfo);
	}



	/// <summary>
	/// Because it extends the background interface, it also has CorrectBackground; adding reference
	/// data reports progress as a float through the callback.
	/// </summary>
	[DisplayNameInterfaceAttribute("Film background color re-calibration")]
	[System.ComponentModel.Description(
		"Scan of film to correct for scanner effects.")]
	public interface ITreatmentObject_FilmBackgroundColorCalibration :
		ITreatmentObject_FilmBackground, ITreatmentObject,
		IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable
	{
		ScannerColorCalibration ScannerCalibration { get; }
		event EventHandler ScannerCalibrationChanged;

		void ScannerColorCalibrationAddReferenceData(
			ScannerColorCalibration ScannerColorCalibration,
			Action<float> ProgressEventHandler);
	}



	/// <summary>
	/// Both arrays are get-only, so replacing them has to go through the implementing class.
	/// </summary>
	[DisplayNameInterfaceAttribute("Image with background compensation")]
	[System.ComponentModel.Description(
		"Scanned image with background compensation.")]
	public interface ITreatmentObject_ImageBackgroundCompensated : ITreatmentObject,
		IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable
	{
		BitmapManaged[] FilmScan { get; }
		BitmapManaged[] FilmCorrected { get; }
	}



	/// <summary>
	/// Inherits the full film calibration contract and adds a settable hyper scan source with its
	/// own change event.
	/// </summary>
	[DisplayNameInterfaceAttribute("Hyper scan calibration")]
	[System.ComponentModel.Description(
		"Calibration with hyper scan capability.")]
	public interface ITreatmentObject_FilmCalibrationHyperScan : ITreatmentObject,
		IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable, 
		ITreatmentObject_FilmCalibration
	{
		CalibrationFromHyperScanBase CalibrationFromHyperScan { get; set; }
		event EventHandler CalibrationFromHyperScanChanged;
	}



	[DisplayNameInterfaceAttribute("Film uniformity")]
	[System.ComponentModel.Description(
		"Film uniformity, relative thickness of the film defined by bitmap "
		+ "with average pixel value = 1.\n"
		+ "Uses pixel coordinates of the film.")]
	public interface ITreatmentObject_FilmUniformity : ITreatmentObject,
		IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable
	{
		BitmapManaged Uniformity { get; }
	}



	/// <summary>
	/// The calibration points are keyed by CalibrationPointIndices with double[] values, and the
	/// enable flags form a separate bool array.
	/// </summary>
	[DisplayNameInterfaceAttribute("Film calibration")]
	[System.ComponentModel.Description(
		"Calibration function Dose vs Color channel value and vice versa.")]
	public interface ITreatmentObject_FilmCalibration : ITreatmentObject,
		IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable
	{
		CalibrationFunction CalibrationFunction { get; }
		event EventHandler CalibrationFunctionChanged;

		ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints { get; }
		event EventHandler CalibrationPointsChanged;

		bool[] CalibrationPointEnable { get; }
		/// <summary>
		/// Points and enable flags are assigned together in one call, so an implementation can keep
		/// the two in step.
		/// </summary>
		void CalibrationPointsAssign(
			ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints,
			bool[] CalibrationPointEnable);
	}



	[DisplayNameInterfaceAttribute("Film calibration from scan")]
	[System.ComponentModel.Description(
	"Film scan with regions of known exposure.")]
	public interface ITreatmentObject_FilmCalibrationFromBitmap :
		ITreatmentObject_FilmCalibration, ITreatmentObject,
		IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable
	{
		/// <summary>
		/// Adds a single corrected bitmap on top of the inherited calibration members.
		/// </summary>
		BitmapManaged FilmCorrected { get; }
	}



	/// <summary>
	/// Unlike its siblings it carries no display attributes; it adds a settable array of
	/// double-scan bitmaps to the flatness and symmetry contract.
	/// </summary>
	public interface ITreatmentObject_FlatnessSymmetryDoubleScan :
		ITreatmentObject_FlatnessSymmetry, ITreatmentObject,
		IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable,
		IFlatnessSymmetryDataArrayRef
	{
		BitmapManaged[] BitmapManagedDoubleScan { get; set; }
		event EventHandler BitmapManagedDoubleScanChanged;
	}



	[DisplayNameInterfaceAttribute("Dose distribution")]
	[System.ComponentModel.Description(
		"Two dimensional array (image) of dose distribution.")]
	public interface ITreatmentObject_DoseDistribution : ITreatmentObject,
		IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable
	{
        /// <summary>
        /// Get-only array, so callers cannot replace it through this interface.
        /// </summary>
        BitmapManaged[] Dose { get; }
    }



	/// <summary>
	/// Names the seven picket-fence output items; the star-shot enum below names four.
	/// </summary>
	public enum PicketFenceDocumentImages
	{
		OpeningRangeTablePerLeaf, OpeningRangeTablePerBeam, LeafAnalysisImage,
		ProfilePathAcrossImages, BeamAnalysisTable,
		PicketFenceImages, ProfilePathEachImage
	}

	public enum StarShotDocumentImages
	{
		ProfileAnalysisPath, IsocenterDrawing, StarShotImage, AnalysisTable
	}

	public interface ITreatmentObject_PicketFence :
		ITreatmentObject, IBitmapManagedArrayRef, IRecurSerializable,
		ICloneable, IChangeable
	{
		/// <summary>
		/// The data array is read-only here and changes only through PicketFenceDataSet and
		/// PicketFenceDataClear, both of which can raise PicketFenceDataChanged.
		/// </summary>
		PicketFenceData[] PicketFenceData { get; }
		void PicketFenceDataSet(PicketFenceData PicketFenceData);
		void PicketFenceDataClear();
		event EventHandler PicketFenceDataChanged;

		ArrayReadOnlyScalar<BitmapManaged> PickedFenceBitmapManagedArray { get; }
		BitmapManaged PickedFenceBitmapManagedSelected { get; }

		/// <summary>
		/// PickedFenceBitmapManagedSelectedIndexRange exposes the range this index can take, so a
		/// control can bound the value before setting it.
		/// </summary>
		int PickedFenceBitmapManagedSelectedIndex { get; set; }
		event EventHandler PickedFenceBitmapManagedSelectedIndexChanged;

		RangeScalar<int> PickedFenceBitmapManagedSelectedIndexRange { get; }
	}


	/// <summary>
	/// Same pattern as ITreatmentCaseRef, but for a single treatment object.
	/// </summary>
	public interface ITreatmentObjectRef
	{
		ITreatmentObject TreatmentObject { get; set; }
		event EventHandler TreatmentObjectChange;
	}

	#endregion
}
