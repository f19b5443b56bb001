/*
 * Extension methods that turn enum values into display names, descriptions, unit ids and profile
 * arrays, give null-tolerant validity checks for calibration and MLC data, and maintain the
 * treatment object array of a treatment case. The add and insert methods first make the new
 * object's name unique against the current objects. They then bind its dependences to existing
 * objects, place any default-dependence objects from TreatmentCase.AssignedDefaultDependence ahead
 * of it, and finally offer the new object to the dependences of the objects that were already
 * there. Removal works the other way round: it clears every dependence slot that still points at
 * the removed object. Further helpers filter bitmaps by scan resolution, sort objects so that
 * required types come before the objects that need them, and project header arrays onto ids and
 * guids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;
using FilmQaWinCtrl;

namespace FilmQaWinCtrl
{
#region license of the project

    /// <summary>
    /// Holds the LicenseProvider attribute that names BaseLicenseProvider; apart from that
    /// attribute the class has only an empty constructor.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]
    public class Case_LicenseBlock
    {
        public Case_LicenseBlock()
        {
        }
    }

#endregion

    /// <summary>
    /// Stateless helpers; each method works only on its arguments and the objects they reference.
    /// </summary>
    public static class ClassExtensions
    {
        #region ArrayLocalMinMax

        /// <summary>
        /// Selects which of the profile arrays held by ArrayLocalMinMax fits the normalization
        /// mode. Any mode other than the three listed, including an undefined enum value, falls
        /// through to the raw y array.
        /// </summary>
        public static double[] y_NormalizationMode(this ArrayLocalMinMax ArrayLocalMinMax, ProfileNormalizationModes ProfileNormalizationMode)
        {
            switch (ProfileNormalizationMode)
            {
                // Global normalization reads y_truncated, while the per-leaf mode reads
                // y_normalized.
                case ProfileNormalizationModes.NormalizeGlobal:
                    return ArrayLocalMinMax.y_truncated;
                case ProfileNormalizationModes.Equalize:
                    return ArrayLocalMinMax.y_equalized;
                case ProfileNormalizationModes.NormalizeByLeaf:
                    return ArrayLocalMinMax.y_normalized;
                default:
                    return ArrayLocalMinMax.y;
            }
        }

        /// <summary>The profile values of the mode.</summary>
        public static double[] Y(this ProfileNormalizationModes ProfileNormalizationMode, ArrayLocalMinMax ArrayLocalMinMax) => ArrayLocalMinMax.y_NormalizationMode(ProfileNormalizationMode);

        #endregion

        #region CalibrationFunction

        /// <summary>
        /// A null reference yields false instead of an exception, so callers can test an optional
        /// calibration in one call.
        /// </summary>
        public static bool IsNotNullAndValid(this CalibrationFromHyperScanBase CalibrationFromHyperScan)
        {
            if (CalibrationFromHyperScan == null) return false;
             return CalibrationFromHyperScan.IsValid;
        }

        public static bool IsNotNullAndValid(this CalibrationFunction CalibrationFunction)
        {
            if (CalibrationFunction == null) return false;
             return CalibrationFunction.IsValid;
        }

        /// <summary>
        /// Same null handling as IsNotNullAndValid, but it checks the stricter
        /// IsValidWithFiniteRanges property of the function.
        /// </summary>
        public static bool IsNotNullAndValidWithFiniteRanges(this CalibrationFunction CalibrationFunction)
        {
            if (CalibrationFunction == null) return false;
            return CalibrationFunction.IsValidWithFiniteRanges;
        }

        #endregion

        #region CalibrationPointIndices

        /// <summary>
        /// Uses the fixed quantity name "Dose" as the label for the Target index.
        /// </summary>
        public static string DisplayName(this CalibrationPointIndices Index)
        {
            return Index.DisplayName("Dose");            
        }

        /// <summary>
        /// TargetUnitId must not be null, because its Name is read directly to label the Target
        /// index.
        /// </summary>
        public static string DisplayName(this CalibrationPointIndices Index, IUnitId TargetUnitId)
        {
            return Index.DisplayName(TargetUnitId.Name);
        }

        /// <summary>
        /// The three color indices reuse the ColorChannel display names, so both enums show the
        /// same labels. Target shows the caller's quantity name, and any other value falls back to
        /// the enum's ToString text.
        /// </summary>
        public static string DisplayName(this CalibrationPointIndices Index, string TargetQuantityName)
        {
            switch (Index)
            {
                case CalibrationPointIndices.Red:
                    return ColorChannel.Red.DisplayName();

                case CalibrationPointIndices.Green:
                    return ColorChannel.Green.DisplayName();

                case CalibrationPointIndices.Blue:
                    return ColorChannel.Blue.DisplayName();

                case CalibrationPointIndices.Target:
                    return TargetQuantityName;

                default:
                    return Index.ToString();
            }
        }

        /// <summary>
        /// Assumes absorbed dose as the target unit when the caller gives none.
        /// </summary>
        public static IUnitId ToUnitId(this CalibrationPointIndices Index)
        {
            return Index.ToUnitId(UnitId.RadiationAbsorbedDose);
        }

        /// <summary>
        /// Indices other than Target, Red, Green and Blue return null, so callers must handle a
        /// missing unit.
        /// </summary>
        public static IUnitId ToUnitId(this CalibrationPointIndices Index, IUnitId TargetUnitId)
        {
            switch (Index)
            {
                case CalibrationPointIndices.Target:
                    return TargetUnitId;

                case CalibrationPointIndices.Red:
                case CalibrationPointIndices.Green:
                case CalibrationPointIndices.Blue:
                    return Basics.UnitId.ColorChannel;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Inverse of the color cases above; for example, ColorChannel.Green maps to
        /// CalibrationPointIndices.Green.
        /// </summary>
        public static CalibrationPointIndices ToCalibrationPointIndex(this ColorChannel ColorChannel)
        {
            switch (ColorChannel)
            {
                case ColorChannel.Red:
                    return CalibrationPointIndices.Red;

                case ColorChannel.Green:
                    return CalibrationPointIndices.Green;

                case ColorChannel.Blue:
                    return CalibrationPointIndices.Blue;

                default:
                    // Channels without a calibration index give the value -1 cast to the enum.
                    // When passed on, it reaches the default branches of ToUnitId (null) and
                    // DisplayName (ToString), unless -1 is a named member.
                    return (CalibrationPointIndices)(-1);
            }
        }

        #endregion

        #region DoseToPlanComparisonDocumentImages

        /// <summary>
        /// Short labels for the images of a dose-to-plan comparison document; unknown values fall
        /// back to the enum name.
        /// </summary>
        public static string DisplayName(this DoseToPlanComparisonDocumentImages DocumentImage)
        {
            switch (DocumentImage)
            {
                case DoseToPlanComparisonDocumentImages.Histogram:
                    return "Histogram";
                case DoseToPlanComparisonDocumentImages.AreaHistogram:
                    return "Area histogram";
                case DoseToPlanComparisonDocumentImages.PassRateDependency:
                    return "Passing rate dependency";
                case DoseToPlanComparisonDocumentImages.IsoLines:
                    return "Isolines";
                case DoseToPlanComparisonDocumentImages.IsoMap:
                    return "Isomap";
                case DoseToPlanComparisonDocumentImages.ProfileIsoCenterHorizontal:
                    return "Horizontal profile (isocross)";
                case DoseToPlanComparisonDocumentImages.ProfileIsoCenterVertical:
                    return "Vertical profile (isocross)";
                case DoseToPlanComparisonDocumentImages.ProfileUserDefined:
                    return "User defined profile";
                case DoseToPlanComparisonDocumentImages.PlanDoseMapOverlayImage:
                    return "Comparison overlay image";
                default:
                    return DocumentImage.ToString();
            }
        }

        /// <summary>
        /// Longer explanatory texts for the same images as DisplayName; unknown values again fall
        /// back to the enum name.
        /// </summary>
        public static string Description(this DoseToPlanComparisonDocumentImages DocumentImage)
        {
            switch (DocumentImage)
            {
                case DoseToPlanComparisonDocumentImages.Histogram:
                    return "Histogram of the dose map to plan comparison, i.e. distribution of deviations between plan and measurement.";
                case DoseToPlanComparisonDocumentImages.AreaHistogram:
                    return "Area histogram of the dose map and plan, i.e. dose distribution both of plan and measurement.";
                case DoseToPlanComparisonDocumentImages.PassRateDependency:
                    return "Passing rate vs. comparison map parameter dependnecy chart.";
                case DoseToPlanComparisonDocumentImages.IsoLines:
                    return "Isolines of the dose map and plan, i.e. lines of same exposure.";
                case DoseToPlanComparisonDocumentImages.IsoMap:
                    return "Isomap of the dose map to plan comparison, i.e. map of deviations between plan and measurement.";
                case DoseToPlanComparisonDocumentImages.ProfileIsoCenterHorizontal:
                    return "Profile of the dose map and plan along the horizontal isocross line.";
                case DoseToPlanComparisonDocumentImages.ProfileIsoCenterVertical:
                    return "Profile of the dose map and plan along the vertical isocross line.";
                case DoseToPlanComparisonDocumentImages.ProfileUserDefined:
                    return "Profile of the dose map and plan along user defined path.";
                case DoseToPlanComparisonDocumentImages.PlanDoseMapOverlayImage:
                    return "Comparison overlay image as shown in the registration control";
                default:
                    return DocumentImage.ToString();
            }
        }

        #endregion

        #region FlatnessSymmetryDocumentImages

        /// <summary>
        /// Labels for the flatness and symmetry document images, with the enum name as the
        /// fallback.
        /// </summary>
        public static string DisplayName(this FlatnessSymmetryDocumentImages DocumentImage)
        {
            switch (DocumentImage)
            {
                case FlatnessSymmetryDocumentImages.ProfileSinglePath:
                    return "Profile of each analysis path in single image";
                case FlatnessSymmetryDocumentImages.ProfileAllPath:
                    return "Profiles of all analysis path lines";
                case FlatnessSymmetryDocumentImages.FlatnessSymmetryImage:
                    return "Flat field image";
                case FlatnessSymmetryDocumentImages.FlatnessSymmetrySurface3D:
                    return "Flat field 3D surface";
                case FlatnessSymmetryDocumentImages.AnalysisTable:
                    return "Analysis table";
                default:
                    return DocumentImage.ToString();
            }
        }

        /// <summary>
        /// Descriptions paired with the DisplayName labels above.
        /// </summary>
        public static string Description(this FlatnessSymmetryDocumentImages DocumentImage)
        {
            switch (DocumentImage)
            {
                case FlatnessSymmetryDocumentImages.ProfileSinglePath:
                    return "Multiple images showing single profile along one analysis path line.";

                case FlatnessSymmetryDocumentImages.ProfileAllPath:
                    return "Single image showing all profiles along analysis path lines.";

                case FlatnessSymmetryDocumentImages.FlatnessSymmetrySurface3D:
                    return "Analyzed flat field 3D surface.";

                case FlatnessSymmetryDocumentImages.FlatnessSymmetryImage:
                    return "Analyzed flat field image with analysis path lines.";

                case FlatnessSymmetryDocumentImages.AnalysisTable:
                    return "Table with numerical results of the flatness and symmetry analysis.";

                default:
                    return DocumentImage.ToString();
            }
        }

        #endregion

        #region MlcData

        /// <summary>
        /// Unlike the calibration checks, MLC validity comes from a method call and not from a
        /// property.
        /// </summary>
        public static bool IsNotNullAndValid(this MlcData MlcData)
        {
            return MlcData != null && MlcData.IsValid();
        }

        /// <summary>
        /// Also rejects an MlcData_None instance, so a placeholder that reports itself valid still
        /// counts as absent here.
        /// </summary>
        public static bool IsNotNullNotNoneAndValid(this MlcData MlcData)
        {
            return MlcData != null && MlcData.IsValid() && !(MlcData is MlcData_None);
        }

        #endregion

        #region StarShotDocumentImages

        /// <summary>
        /// Labels for the star shot document images, with the enum name as the fallback.
        /// </summary>
        public static string DisplayName(this StarShotDocumentImages DocumentImage)
        {
            switch (DocumentImage)
            {
                case StarShotDocumentImages.IsocenterDrawing:
                    return "Star shot analysis";
                case StarShotDocumentImages.ProfileAnalysisPath:
                    return "Analysis path";
                case StarShotDocumentImages.StarShotImage:
                    return "Star shot image";
                case StarShotDocumentImages.AnalysisTable:
                    return "Analysis table";
                default:
                    return DocumentImage.ToString();
            }
        }

        /// <summary>
        /// Descriptions paired with the star shot labels above.
        /// </summary>
        public static string Description(this StarShotDocumentImages DocumentImage)
        {
            switch (DocumentImage)
            {
                case StarShotDocumentImages.IsocenterDrawing:
                    return "Drawing of star shot beem lines, its intesections and detected isocenter";
                case StarShotDocumentImages.ProfileAnalysisPath:
                    return "Profiles along star shot analysis path includung detected extrema.";
                case StarShotDocumentImages.StarShotImage:
                    return "Analyzed star shot image with detected beem lines.";
                case StarShotDocumentImages.AnalysisTable:
                    return "Table with numerical results of the star shot analysis.";
                default:
                    return DocumentImage.ToString();
            }
        }

        #endregion

        #region PicketFenceDocumentImages

        /// <summary>
        /// Unlike the other Description methods, an unknown value here gives an empty string
        /// instead of the enum name.
        /// </summary>
        public static string Description(this PicketFenceDocumentImages DocumentImage)
        {
            switch (DocumentImage)
            {
                case PicketFenceDocumentImages.PicketFenceImages:
                    return "Picket fence images with MLC design";
                case PicketFenceDocumentImages.ProfilePathEachImage:
                    return "Profiles for each picket fence image including detected extrema.";
                case PicketFenceDocumentImages.ProfilePathAcrossImages:
                    return "Profiles across picket fence images to compare beam locations.";
                case PicketFenceDocumentImages.BeamAnalysisTable:
                    return "Beam consistency statistic across images.";
                case PicketFenceDocumentImages.OpeningRangeTablePerLeaf:
                    return "Opening range statistic with respect to leaves.";
                case PicketFenceDocumentImages.OpeningRangeTablePerBeam:
                    return "Opening range statistic with respect to beams.";
                case PicketFenceDocumentImages.LeafAnalysisImage:
                    return "Leaf opening range analysis charts.";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Labels for the picket fence document images, with the enum name as the fallback.
        /// </summary>
        public static string DisplayName(this PicketFenceDocumentImages DocumentImage)
        {
            switch (DocumentImage)
            {
                case PicketFenceDocumentImages.PicketFenceImages:
                    return "Picket fence images";
                case PicketFenceDocumentImages.ProfilePathEachImage:
                    return "Picket fence single profiles";
                case PicketFenceDocumentImages.ProfilePathAcrossImages:
                    return "Picket fence comparison profiles";
                case PicketFenceDocumentImages.BeamAnalysisTable:
                    return "Beam analysis table";
                case PicketFenceDocumentImages.LeafAnalysisImage:
                    return "Leaf analysis images";
                case PicketFenceDocumentImages.OpeningRangeTablePerLeaf:
                    return "Opening range statistics per leaf";
                case PicketFenceDocumentImages.OpeningRangeTablePerBeam:
                    return "Opening range statistics per beam";
                default:
                    return DocumentImage.ToString();
            }
        }

        #endregion

        #region TreatmentCase

        /// <summary>
        /// Selects treatment objects that can serve for assigning to required treament object type.
        /// </summary>
        /// <param name="TreatmentCase">Treatment case to be extendedd</param>
        /// <param name="TypeRequired">Type required by the TObj object to be assigned .</param>
        /// <returns>Assignable treatment objects</returns>
        public static ITreatmentObject[] TreatmentObjectsAssignable(this ITreatmentCase TreatmentCase, Type TypeRequired)
        {
            // A null case is rejected with a general Exception whose message names this method.
            if (TreatmentCase == null) throw new Exception("ClassExtensions.TreatmentObjectsAssignable: TreatmentCase cannot be null.");
                
            ITreatmentObject[] TreatmentObjectArrayAssignable;

            // Keeps only those objects whose runtime type can be assigned to TypeRequired, using
            // the ITreatmentObject[] Filter overload further down.
            TreatmentObjectArrayAssignable = (~TreatmentCase.TObj).Filter(TypeRequired);
            return TreatmentObjectArrayAssignable;
        }

        /// <summary>
        /// Selects bitmaps which resolution differ from the supplied one  to serve for resampling.
        /// </summary>
        /// <param name="Case">Treatment case containig bitmaps</param>
        /// <param name="TwainResolution_dpi">Target resolution</param>
        /// <param name="ExcludeReadOnly">False to include also read only bitmaps</param>
        /// <returns>Resamplable treatment objects</returns>
        public static BitmapManaged[] BitmapsWithoutResolution(this ITreatmentCase Case, PointF TwainResolution_dpi, bool ExcludeReadOnly)
        {
            // Collects, across all objects of the case, the bitmaps whose resolution differs from
            // the target, using the per-object overload.
            if (Case == null) throw new Exception("ClassExtensions.BitmapsWithoutResolution: TreatmentCase cannot be null.");

            ArrayList BitmapManagedArrayList;

            BitmapManagedArrayList = new ArrayList();
            // Each object's matches are appended in object order, so the result keeps the case's
            // object order. A case with no objects gives an empty typed array.
            foreach (var titem in ~Case.TObj)
            {
                BitmapManagedArrayList.AddRange(titem.BitmapsWithoutResolution(TwainResolution_dpi, ExcludeReadOnly));
            }

            // ArrayList.ToArray with an element type builds a BitmapManaged[] that can be cast
            // directly.
            return BitmapManagedArrayList.ToArray(typeof(BitmapManaged)) as BitmapManaged[];
        }

        /// <summary>
        /// Counterpart of BitmapsWithoutResolution that gathers, per object, the bitmaps whose
        /// resolution equals the target.
        /// </summary>
        public static BitmapManaged[] BitmapsWithResolution(this ITreatmentCase Case, PointF TwainResolution_dpi, bool ExcludeReadOnly)
        {
            if (Case == null) throw new Exception("ClassExtensions.BitmapsWithoutResolution: TreatmentCase cannot be null.");

            ArrayList BitmapManagedArrayList;

            BitmapManagedArrayList = new ArrayList();
            // Concatenates the per-object results in object order.
            foreach (ITreatmentObject titem in ~Case.TObj)
            {
                BitmapManagedArrayList.AddRange(titem.BitmapsWithResolution(TwainResolution_dpi, ExcludeReadOnly));
            }

            return BitmapManagedArrayList.ToArray(typeof(BitmapManaged)) as BitmapManaged[];
        }


        /// <summary>
        /// Creates an instance of the given type and adds it through the object overload. The case
        /// is passed to RecurType.Instantiate as its IExceptionRequester, which becomes null if the
        /// case does not implement that interface.
        /// </summary>
        public static void TObjAdd(this ITreatmentCase TreatmentCase, Type TreatmentObjectType)
        {
            if (TreatmentCase == null) throw new Exception("ClassExtensions.TObjAdd: TreatmentCase cannot be null.");
            // The type check runs before instantiation, so no object is created for a type that is
            // not a treatment object.
            if (!(typeof(ITreatmentObject).IsAssignableFrom(TreatmentObjectType))) throw new Exception("ClassExtensions.TObjAdd: TreatmentObjectType '" + TreatmentObjectType.Name + "' is not assignable to ITreatmentObject.");

            // If the instantiated object does not cast to ITreatmentObject, the null is rejected
            // by the overload's null check.
            TreatmentCase.TObjAdd(RecurType.Instantiate(TreatmentObjectType, TreatmentCase as IExceptionRequester) as ITreatmentObject);
        }

        /// <summary>
        /// Appends an object and wires dependences in a fixed order. First the name is made unique
        /// against the current objects. Then the new object's dependences are bound to them, and
        /// any default-dependence objects are placed before it. Last, the existing objects may bind
        /// their own dependences to the new object.
        /// </summary>
        public static void TObjAdd(this ITreatmentCase TreatmentCase, ITreatmentObject TreatmentObject)
        {
            if (TreatmentCase == null) throw new Exception("ClassExtensions.TObjAdd: TreatmentCase cannot be null.");
            if (TreatmentObject == null) throw new Exception("ClassExtensions.TObjAdd: TreatmentObject cannot be null.");
            ITreatmentObject[] TObjAssigned;
            ITreatmentObject[] TObjAssignedDefault;

            // The current objects are captured before the array changes. The loop at the end
            // therefore runs only over the objects that were there before, and not over the
            // default objects or the new one.
            TObjAssigned = ~TreatmentCase.TObj;
            // Renaming happens before the object joins the array, so its own entry cannot clash
            // with itself. Example: adding "Film" to a case holding "Film" gives "Film #1".
            TreatmentObject.AssignUniqueName(TObjAssigned);


            FilmQaWinCtrl.TreatmentCase.AssignDependence(~TreatmentObject.Dependence, TObjAssigned);
            // Whatever objects this returns are inserted between the existing objects and the new
            // one.
            TObjAssignedDefault = FilmQaWinCtrl.TreatmentCase.AssignedDefaultDependence(TObjAssigned, TreatmentObject);
            // The case's TObj is replaced by one sequence: the existing objects, then the default
            // objects, then the new object.
            TreatmentCase.TObj = TObjAssigned.Append(TObjAssignedDefault.Append(TreatmentObject));
            foreach (ITreatmentObject titem in TObjAssigned)
                FilmQaWinCtrl.TreatmentCase.AssignDependence(~titem.Dependence, TreatmentObject);
        }

        /// <summary>
        /// Same steps as TObjAdd, but the new object and its default objects go to the front of the
        /// array. With lowercase parameters, the bare name TreatmentCase here refers to the
        /// FilmQaWinCtrl.TreatmentCase type.
        /// </summary>
        public static void TObjInsert(this ITreatmentCase treatmentCase, ITreatmentObject treatmentObject)
        {
            if (treatmentCase == null) throw new Exception("ClassExtensions.TObjAdd: TreatmentCase cannot be null.");
            if (treatmentObject == null) throw new Exception("ClassExtensions.TObjAdd: TreatmentObject cannot be null.");
            ITreatmentObject[] TObjAssigned;
            ITreatmentObject[] TObjAssignedDefault;
            TObjAssigned = ~treatmentCase.TObj;
            treatmentObject.AssignUniqueName(TObjAssigned);
            TreatmentCase.AssignDependence(~treatmentObject.Dependence, TObjAssigned);
            TObjAssignedDefault = TreatmentCase.AssignedDefaultDependence(TObjAssigned, treatmentObject);
            // Result order: the default objects, then the new object, then all previously assigned
            // objects.
            treatmentCase.TObj = TObjAssigned.InsertRange(0, TObjAssignedDefault.Append(treatmentObject));

            foreach (ITreatmentObject titem in TObjAssigned)
                TreatmentCase.AssignDependence(~titem.Dependence, treatmentObject);
        }

        /// <summary>
        /// Removes one object from the case and clears every dependence slot among the remaining
        /// objects that still points at it.
        /// </summary>
        public static void TObjRemove(this ITreatmentCase TreatmentCase, ITreatmentObject TreatmentObject)
        {
            ArrayList TreatmentObjectArrayList;
            if (TreatmentCase == null) throw new Exception("ClassExtensions.TObjRemove: TreatmentCase cannot be null.");

            // ArrayList.Remove removes only the first element equal to TreatmentObject. It does
            // nothing when no element matches.
            TreatmentObjectArrayList = new ArrayList(~TreatmentCase.TObj);
            TreatmentObjectArrayList.Remove(TreatmentObject);

            ITreatmentObject[] TObjArray = TreatmentObjectArrayList.ToArray(typeof(ITreatmentObject)) as ITreatmentObject[];
            // Clearing runs even when the object was not in the case; it then just finds no
            // matching slots.
            foreach (ITreatmentObject titem in TObjArray)
                (~titem.Dependence).RemoveTreatmentObject(TreatmentObject);

            // TObj is reassigned only when the list actually got shorter, so removing an absent
            // object leaves the case's array untouched.
            if (TObjArray.Length < TreatmentCase.TObj.Length)
                TreatmentCase.TObj = TObjArray;
        }


        #endregion

        #region TreatmentObject

        /// <summary>
        /// Dates an object from its Origin string when it implements IOrigin, even if it also has
        /// bitmaps. Otherwise the date comes from the bitmap that comes first under a comparison of
        /// bitmap DateTime values. A null object, or one with no bitmaps and no origin, gives
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime DateTime(this ITreatmentObject TObj)
        {
            if (TObj != null)
            {
                if (TObj is IOrigin)
                {
                    string Origin = (TObj as IOrigin).Origin;
                    return ObjectBase.Origin_DateTime(Origin);

                }
                else if (TObj.BitmapManagedArray.Length > 0)
                    return (~TObj.BitmapManagedArray).First((bmx1, bmx2) => bmx1.DateTime.CompareTo(bmx2.DateTime)).DateTime;
            }
            
            return System.DateTime.MinValue;
        }

        /// <summary>
        /// Builds a file handler that reads and writes treatment objects through RecurSerializable,
        /// using the treatment object path manager from FileDialogsFilmQa.
        /// </summary>
        public static IFileHandler<ITreatmentObject> FileHandler(this ITreatmentObject TObj)
        {
            FileReader<ITreatmentObject> TOFileReader;
            FileWriter<ITreatmentObject> TOFileWriter;

            // A file that deserializes to something other than an ITreatmentObject gives null
            // through the as cast, not an exception.
            TOFileReader = FileName => RecurSerializable.DeserializeFromFile(FileName) as ITreatmentObject;
            TOFileWriter = (Obj, FileName) => RecurSerializable.SerializeToFile(FileName, Obj);

            return new FileHandler<ITreatmentObject>(FileDialogsFilmQa.PathManagerTreatmentObject, TOFileReader, TOFileWriter);
        }

        #endregion

        #region TreatmentDependence

        /// <summary>
        /// True when at least one dependence slot of TObj accepts DependenceType. An object with no
        /// dependences always gives false.
        /// </summary>
        public static bool IsDependenceType(this ITreatmentObject TObj, Type DependenceType)
        {
            foreach (var titem in ~TObj.Dependence)
            {
                if (titem.TypeRequired.IsAssignableFrom(DependenceType))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the dependence slots of TObj that can take an object of DependenceType. With
        /// UnassignedDependenceOnly true, slots that already hold an object are skipped. With
        /// false, every slot whose type fits is returned, whether filled or not.
        /// </summary>
        public static TreatmentDependence[] DependenceAssignable(this ITreatmentObject TObj, Type DependenceType, bool UnassignedDependenceOnly)
        {
            ArrayList DependenceArrayList;

            DependenceArrayList = new ArrayList();
            foreach (var titem in ~TObj.Dependence)
            {
                if (titem.Obj == null || !UnassignedDependenceOnly)
                {
                    if (titem.TypeRequired.IsAssignableFrom(DependenceType))
                    {
                        DependenceArrayList.Add(titem);
                    }
                }
            }

            return DependenceArrayList.ToArray(typeof(TreatmentDependence)) as TreatmentDependence[];
        }

        /// <summary>
        /// Picks from TObjArray the objects whose runtime type TObj can depend on. The test is by
        /// type only, so TObj itself is included if its own dependences accept its type.
        /// </summary>
        public static ITreatmentObject[] TreatmentObjectsDependable(this ITreatmentObject TObj, ITreatmentObject[] TObjArray)
        {
            ArrayList TObjArrayList = new ArrayList();

            for (int i = 0; i < TObjArray.Length; i++)
            {
                if (TObj.IsDependenceType(TObjArray[i].GetType()))
                {
                    TObjArrayList.Add(TObjArray[i]);
                }
            }

            return TObjArrayList.ToArray(typeof(ITreatmentObject)) as ITreatmentObject[];
        }

        #endregion

        #region Methods

        /// <summary>
        /// True when every bitmap slot is present and each writable bitmap holds an image.
        /// Read-only bitmaps pass even when empty, a single null entry gives false, and an empty
        /// array gives true.
        /// </summary>
        public static bool BitmapManaged_AllAssigned(this ITreatmentObject TObj)
        {
            foreach (BitmapManaged titem in ~TObj.BitmapManagedArray)
            {
                if (titem == null) return false;
                if (!titem.ReadOnly)
                {
                    if (titem.IsEmpty) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Assigns new unique treatment object name if the name is not unique.
        /// </summary>
        /// <param name="TObj">Treatment object to be checked</param>
        /// <param name="TObjArray">Treatment object array for checking of uniqueness</param>
        /// <returns>True if name was changed, false if name was unique</returns>
        public static bool AssignUniqueName(this ITreatmentObject TObj, ITreatmentObject[] TObjArray)
        {
            // Nothing is renamed when there is nothing to compare against or no object is given.
            if (TObjArray.IsNullOrEmpty() || TObj == null) return false;

            string TObjName;
            ArrayList NameArrayList;
            string[] NameArray;
            int Index;
            string LoopAgain;

            TObjName = TObj.Name;
            NameArrayList = new ArrayList();
            for (int i = 0; i < TObjArray.Length; i++)
            {
                if (TObjArray[i].Name != null)
                {
                    if (TObjArray[i].Name.StartsWith(TObjName) && TObjArray[i] != TObj)
                        NameArrayList.Add(TObjArray[i].Name);
                }
            }

            // With no name sharing the prefix, the name is already unique.
            if (NameArrayList.Count == 0) return false;

            NameArray = NameArrayList.ToArray(typeof(string)) as string[];
            Index = 1;
            LoopAgain = string.Empty;

            // Tries suffixes " #1", " #2", … until the candidate matches no collected name.
            // Example: TObj "Film" with others "Film" and "Film #1": "Film" clashes, giving "Film
            // #1"; that clashes too, giving "Film #2", which is kept.
            for (int i = 0; i < NameArray.Length; i++)
            {
                if (TObjName == NameArray[i])
                {
                    // Each candidate is built from the original name, so suffixes replace one
                    // another instead of piling up as "Film #1 #2".
                    LoopAgain = " #" + Index++;
                    TObjName = TObj.Name + LoopAgain;
                    // Restarts the scan at index 0 after the loop increment, because the new
                    // candidate may equal a name that was already passed.
                    i = -1;
                }
            }
            // If a name only shares the prefix, such as "Film A" for "Film", LoopAgain stays empty
            // and the name is unchanged, but the method still returns true.
            TObj.Name += LoopAgain;

            return true;

        }

        /// <summary>
        /// Finds the bitmaps that need resampling to the target resolution. A bitmap with no
        /// ImageInfo has an unknown resolution and is always included. With ExcludeReadOnly,
        /// read-only bitmaps are left out.
        /// </summary>
        public static BitmapManaged[] BitmapsWithoutResolution(this ITreatmentObject TObj, System.Drawing.PointF TwainResolution_dpi, bool ExcludeReadOnly)
        {
            if (ExcludeReadOnly)
            {
                return TObj.BitmapManagedArray.Filter(bm => { if (bm.ReadOnly) return false;
                                                              if (bm.ImageContext.ImageInfo == null) return true;
                                                              // PointF equality compares X and Y exactly, so (300,
                                                              // 300) against (300, 299.99) counts as a different
                                                              // resolution.
                                                              return !TwainResolution_dpi.Equals(bm.ImageContext.ImageInfo.Resolution);
                                                            });
            }
            else
            {
                return TObj.BitmapManagedArray.Filter(bm => { if (bm.ImageContext.ImageInfo == null) return true;
                                                              return !TwainResolution_dpi.Equals(bm.ImageContext.ImageInfo.Resolution);
                                                            });
            }
        }

        /// <summary>
        /// Finds the bitmaps whose ImageInfo resolution exactly equals the target. Bitmaps without
        /// ImageInfo are never included, and read-only bitmaps are not filtered out.
        /// </summary>
        public static BitmapManaged[] BitmapsWithResolution(this ITreatmentObject TObj, System.Drawing.PointF TwainResolution_dpi, bool ExcludeReadOnly)
        {
            return TObj.BitmapManagedArray.Filter(bm => { if (bm.ImageContext.ImageInfo == null) return false;
                                                          return TwainResolution_dpi.Equals(bm.ImageContext.ImageInfo.Resolution);
                                                        });
        }

        #endregion

        /// <summary>
        /// Packs an object for the clipboard or drag and drop in three forms: a CloneSmart copy
        /// under the treatment object data format, plain text of the name and description on two
        /// lines, and the first bitmap as an image when there is one.
        /// </summary>
        public static IDataObject ToDataObject(this ITreatmentObject TObj)
        {
            String oStrBuffer = TObj.Name;
            DataObject oDO = new DataObject();
            oDO.SetRecurSerializable(TreatmentObject.DataFormats_TreatmentObject, TObj.CloneSmart());
            oDO.SetText(TObj.Name + "\n" + TObj.Description);
            if (TObj.BitmapManagedArray.IsNotNullOrEmpty()) oDO.SetImage(TObj.BitmapManagedArray[0].Bitmap);
            return oDO;
        }

        #region ITreatmentObject[]

        /// <summary>
        /// Keeps the elements whose runtime type can be assigned to TypeRequired, in their original
        /// order.
        /// </summary>
        public static ITreatmentObject[] Filter(this ITreatmentObject[] TObjArray, Type TypeRequired)
        {
            ArrayList TreatmentObjectArrayList;

            TreatmentObjectArrayList = new ArrayList();
            for (int i = 0; i < TObjArray.Length; i++)
            {
                if (TypeRequired.IsAssignableFrom(TObjArray[i].GetType()))
                {
                    TreatmentObjectArrayList.Add(TObjArray[i]);
                }
            }

            return TreatmentObjectArrayList.ToArray(typeof(ITreatmentObject)) as ITreatmentObject[];
        }

        /// <summary>
        /// Sorts a copy, since Array.Clone gives a new array holding the same element references,
        /// so the caller's array keeps its order.
        /// </summary>
        public static ITreatmentObject[] Sort(this ITreatmentObject[] TObjArray)
        {
            ITreatmentObject[] TObjSorted;

            TObjSorted = TObjArray.Clone() as ITreatmentObject[];
            TObjSorted.Sort(TObjSorted.Length, (tox1, tox2) =>
            {
                Type ToTypeX1;
                Type ToTypeX2;
                TreatmentDependence[] DependenceX1;
                TreatmentDependence[] DependenceX2;

                ToTypeX1 = tox1.GetType();
                ToTypeX2 = tox2.GetType();

                DependenceX1 = ~tox1.Dependence;
                DependenceX2 = ~tox2.Dependence;

                // If tox1 has a dependence that accepts tox2's type, tox1 sorts after tox2. For
                // example, an object that needs a calibration type comes after a calibration
                // object.
                for (int i = 0; i < DependenceX1.Length; i++)
                {
                    if (DependenceX1[i].TypeRequired.IsAssignableFrom(ToTypeX2))
                        return 1;
                }
                // The mirror case: if tox2 needs tox1's type, tox1 sorts first.
                for (int i = 0; i < DependenceX2.Length; i++)
                {
                    if (DependenceX2[i].TypeRequired.IsAssignableFrom(ToTypeX1))
                        return -1;
                }

                // Between unrelated objects, those with fewer dependence slots come first.
                int DependenceCount = tox1.Dependence.Length.CompareTo(tox2.Dependence.Length);
                if (DependenceCount != 0) return DependenceCount;

                // As the last tie-break, names are compared with String.Compare, which uses the
                // current culture.
                return String.Compare(tox1.Name, tox2.Name);
            });

            return TObjSorted;
        }

        #endregion

        #region TreatmentDependence

        /// <summary>
        /// Returns the dependence slots whose Obj is TObjAssigned, in their original order. Passing
        /// null collects the unassigned slots.
        /// </summary>
        public static TreatmentDependence[] Filter(this TreatmentDependence[] Dependence, ITreatmentObject TObjAssigned)
        {
            ArrayList DependenceArrayList;

            DependenceArrayList = new ArrayList();
            for (int i = 0; i < Dependence.Length; i++)
            {
                if (Dependence[i].Obj == TObjAssigned)
                {
                    DependenceArrayList.Add(Dependence[i]);
                }
            }

            return DependenceArrayList.ToArray(typeof(TreatmentDependence)) as TreatmentDependence[];
        }

        /// <summary>
        /// Sets Obj to null on every element that holds TObjRemove, not just the first one, and
        /// reports whether any slot was cleared.
        /// </summary>
        public static bool RemoveTreatmentObject(this TreatmentDependence[] Dependence, ITreatmentObject TObjRemove)
        {
            bool Succeed;

            Succeed = false;
            // A null object clears nothing and gives false without scanning the slots.
            if (TObjRemove != null)
            {
                for (int i = 0; i < Dependence.Length; i++)
                {
                    // Equality is tested with TObjRemove.Equals, so an Equals override on the
                    // treatment object decides what counts as a match.
                    if (TObjRemove.Equals(Dependence[i].Obj))
                    {
                        Dependence[i].Obj = null;
                        Succeed = true;
                    }
                }
            }

            return Succeed;
        }

        #endregion

        #region TreatmentHeader[]

        /// <summary>
        /// Returns a parallel array, so Ids()[i] belongs to TreatmentHeader[i]. An empty input
        /// gives an empty array.
        /// </summary>
        public static string[] Ids(this TreatmentHeader[] TreatmentHeader)
        {
            string[] Ids;

            Ids = new string[TreatmentHeader.Length];
            for (int i = 0; i < Ids.Length; i++)
                Ids[i] = TreatmentHeader[i].Id;

            return Ids;
        }

        #endregion

        #region TreatmentCaseHeader[]

        /// <summary>
        /// Each case header's Id field holds a TreatmentHeader; the result keeps the input order
        /// and length.
        /// </summary>
        public static TreatmentHeader[] TreatmentHeaders(this TreatmentCaseHeader[] TreatmentCaseHeader)
        {
            TreatmentHeader[] Headers;

            Headers = new TreatmentHeader[TreatmentCaseHeader.Length];
            for (int i = 0; i < TreatmentCaseHeader.Length; i++)
                Headers[i] = TreatmentCaseHeader[i].Id;

            return Headers;
        }

        /// <summary>
        /// Parallel array of the case header guids in input order.
        /// </summary>
        public static Guid[] Guids(this TreatmentCaseHeader[] TreatmentCaseHeader)
        {
            Guid[] Guids;

            Guids = new Guid[TreatmentCaseHeader.Length];
            for (int i = 0; i < TreatmentCaseHeader.Length; i++)
                Guids[i] = TreatmentCaseHeader[i].Guid;

            return Guids;
        }

        #endregion
    }
}
