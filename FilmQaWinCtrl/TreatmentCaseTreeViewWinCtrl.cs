/*
 * Supplies the static setup and helpers of a tree-view control for treatment case objects. The
 * static constructor first registers the bitmap file handlers, in a set order, and then reads
 * clipboard data format names from the bitmap exporter. Static converters turn case objects,
 * headers, icon sizes and image contexts into display and tool-tip text. Shared dialogs are built
 * lazily on first request, with some settings reapplied on every request. The icon list builder
 * records each icon's index in instance fields, which the icon helpers and the node code use.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Resources;

namespace FilmQaWinCtrl
{
   #region TreatmentTreeView
   /// <summary>
   /// Control providing a tree view for the treatment case object tree.
   /// </summary>
   [LicenseProvider(typeof(BaseLicenseProvider))]
   [ConfigurationBaseControl("case data", "inicas", 16)]
   public partial class TreatmentCaseTreeViewWinCtrl : BaseControlTreatmentCaseRef
   {
      #region Static Properties
      const int
         ClassVersion = 8;
      /// <summary>
      /// Separates the name part of a header's display text from its trailing date.
      /// </summary>
      const string
         TitleHyphen = " - ";
      /// <summary>
      /// Static, so one history of bitmap file names is shared by every instance of the control.
      /// </summary>
      private static HistoryFileName
         _bitmapFileHistory = new HistoryFileName();
      public static HistoryFileName BitmapFileHistory => _bitmapFileHistory;

      /// <summary>
      /// Static like the file history above, so all instances share one group history.
      /// </summary>
      private static HistoryFileNameGroup
         _bitmapFileGroupHistory = new HistoryFileNameGroup();
      public static HistoryFileNameGroup BitmapFileGroupHistory => _bitmapFileGroupHistory;
      #region Routines concerning bitmap files
      /// <summary>
      /// Assigns handlers for bitmap (file) handling.
      /// </summary>
      static void BitmapManagedFileHandler_Add()
      {
         // Preferred formats must be added first so that they are selectable by "ensurance" of path extensions.
         BitmapManagedFileHandler_Add(new BitmapManagedFileHandlerFits());
         BitmapManagedFileHandler_Add(new BitmapManagedFileHandlerBmp());
         BitmapManagedFileHandler_Add(new BitmapManagedFileHandlerJpeg());
         BitmapManagedFileHandler_Add(new BitmapManagedFileHandlerGif());
         BitmapManagedFileHandler_Add(new BitmapManagedFileHandlerMapCheck());
         BitmapManagedFileHandler_Add(new BitmapManagedFileHandlerMephystoMc2PTW());
      }
      /// <summary>
      /// Ads a single handler to the pool of bitmap handlers.
      /// </summary>
      /// <param name="bitmapManagedFileHandler"></param>
      static void BitmapManagedFileHandler_Add(IFileHandler<BitmapManaged> bitmapManagedFileHandler)
      {
         // Make file handler visible.
         FileHandlerColl.AddToKnown(bitmapManagedFileHandler);
         // Complement alternative extensions for bitmap path manager, with graphic formats readable for X-Ray analyzer.
         var t = bitmapManagedFileHandler.GetType();
         // Only the first extension the handler type declares is offered as an alternative for the
         // bitmap path manager.
         string exx = FileExtensionAttribute.GetExtensions(t)[0];
         // The extension is added only when it is not already listed, so a later handler whose
         // first extension matches an earlier one adds no second entry and keeps the earlier
         // display name.
         if (FileDialogs.PathManagerBitmap.ExtAlternative.IndexOf(exx) < 0)
            FileDialogs.PathManagerBitmap.ExtAlternativeAdd(exx, t.DisplayName());
      }
      #endregion
      #region Delegates
      /// <summary>
      /// A null object shows the interface's display name as placeholder text instead of throwing.
      /// </summary>
      public static string ToStringConverter_ITreatmentObject(ITreatmentObject objx)
      {
         if (objx != null)
            return objx.Name;
         else
            return typeof(ITreatmentObject).DisplayName();
      }
      /// <summary>
      /// Shows the tool's type display name, not any per-instance name.
      /// </summary>
      public static string ToStringConverter_TreatmentTool(TreatmentObjectToolTypes.NamedTypeWithControlObj ntwcox)
      {
         return ntwcox.Type.DisplayName();
      }
      /// <summary>
      /// A dependence with no resolved object shows the type it requires, so the user sees what
      /// still has to be assigned.
      /// </summary>
      public static string ToStringConverter_TreatmentDependence(TreatmentDependence depx)
      {
         // Saying "ITreatmentObject" is too general.
         if (depx.Obj != null)
            return ToStringConverter_ITreatmentObject(depx.Obj);
         else
            return depx.TypeRequired.DisplayName();
      }
      /// <summary>
      /// Builds "Last, First / Facility / Physician / Physicist - date", then passes it through
      /// Restrict with DisplayNameLengthMax (128) and " …". A null-value or empty header gives
      /// fixed text instead. In the custom format "MM/dd/yyyy", each '/' is replaced by the current
      /// culture's date separator.
      /// </summary>
      public static string ToStringConverter_TreatmentCaseHeader(TreatmentCaseHeader tchx)
      {
         if (tchx != null)
         {
            if (TreatmentCaseHeader.IsNullValue(tchx) || TreatmentCaseHeader.IsEmpty(tchx))
               return "Case data - Not assigned";
            return (tchx.Id.PatientLastName + ", " + tchx.Id.PatientFirstName + " / " +
              tchx.Facility + " / " + tchx.Physician + " / " + tchx.Physicist +
              TitleHyphen + tchx.LastChange.ToString("MM/dd/yyyy")).Restrict(DisplayNameLengthMax, " …");
         }
         else
            return typeof(TreatmentCaseHeader).DisplayName();
      }
      /// <summary>
      /// Same pattern as the case header converter, but the result is not passed through Restrict,
      /// so long patient names are kept whole.
      /// </summary>
      public static string ToStringConverter_TreatmentHeader(TreatmentHeader thx)
      {
         if (thx != null)
         {
            if (TreatmentHeader.IsNullValue(thx) || TreatmentHeader.IsEmpty(thx))
               return "Patient data - Not assigned";
            return thx.PatientLastName + ", " + thx.PatientFirstName +
                   TitleHyphen + thx.DoB.ToString("MM/dd/yyyy");
         }
         else
            return typeof(TreatmentHeader).DisplayName();
      }
      /// <summary>
      /// Icon sizes are square, so one number gives both sides, for example 16 becomes "16x16".
      /// </summary>
      public static string ToStringConverter_IconSize(IconSize sz)
      {
         int x = sz.ToInt();
         return x.ToString() + "x" + x.ToString();
      }
      /// <summary>
      /// Builds a multi-line tool tip with Source, Uri, Image, Frame, Size, optional Light path and
      /// Id lines. Each missing part prints "null" or "N/A". Any exception while building the text
      /// makes the whole tip "N/A".
      /// </summary>
      public static string ToToolTipConverter_ImageContext(BitmapManaged bitmapManaged, IUnitSystem unitSystem)
      {
         try
         {
            var icx = bitmapManaged.ImageContext;
            if (icx == null)
               return "Image context: N/A";
            string sx = "Source: ";
            if (icx.SourceInfo != null)
               sx += icx.SourceInfo.ProductName;
            else
               sx += "null";
            sx += "\nUri: ";
            if (bitmapManaged.Uri != null)
               sx += bitmapManaged.Uri.AbsoluteOrFilePath();
            else
               sx += "N/A";
            sx += "\nImage: ";
            if (icx.ImageInfo != null)
            {
               var res = icx.ImageInfo.Resolution;
               string dpiUnit;
               // Equal horizontal and vertical resolution prints one value, e.g. "300 dpi".
               // Unequal values print "(300 x 600) dpi".
               if (res.X == res.Y)
                  dpiUnit = res.X.ToString() + " dpi";
               else
                  dpiUnit = "(" + res.X.ToString() + " x " + res.Y.ToString() + ") dpi";
               sx += icx.ImageInfo.Frame.Width.ToString() + " p x " + icx.ImageInfo.Frame.Height.ToString() + " p x " +
                     icx.ImageInfo.PixelFormat.BitsPerPixel().ToString() + " bpp @ " + dpiUnit;
            }
            else
               sx += "null";
            sx += "\nFrame: ";
            // The frame line needs both source and image info, because it compares the image frame
            // with the source's full frame.
            if (icx.SourceInfo != null && icx.ImageInfo != null)
            {
               // if the image frame and the scanner's frame are the same
               if (icx.ImageInfo.Frame.Equals(icx.SourceFullFrame))
                  sx += " full scanner frame";
               else
                  sx += icx.ImageInfo.Frame.ToStringValue() + "  of  " + icx.SourceFullFrame.ToStringValue();
            }
            else
               sx += "N/A";
            sx += "\nSize: ";
            if (icx.ImageInfo != null)
            {
               // Prints the pixel count and a size in information units of width × height ×
               // BitsPerColor / 8. For example, a 100 × 200 frame at 16 bits per color gives 20000
               // pixels and 40000 bytes.
               sx += (((double)icx.ImageInfo.Frame.Width * (double)icx.ImageInfo.Frame.Height).UnitStringFromSI(unitSystem[UnitId.Pixel]) +
                     " = " +
                     ((double)icx.ImageInfo.Frame.Width * (double)icx.ImageInfo.Frame.Height * icx.ImageInfo.PixelFormat.BitsPerColor() / 8).UnitStringFromSI(unitSystem[UnitId.Information]));
            }
            else
               sx += "N/A";
            // Light path
            if (icx.ImageInfo != null)
               sx += "\nLight path: " + icx.ImageInfo.LightPathMode.DisplayName();
            // Id
            sx += "\nId: ";
            if (bitmapManaged.ImageContext.ImageInfo != null)
               sx += bitmapManaged.ImageContext.ImageInfo.Id.ToString();
            else
               sx += "N/A";
            return sx;
         }
         catch
         {
            return "N/A";
         }
      }
      #endregion
      #region Routines concerning image source dialogs

      static OpenDicomFileDialog _openDicomImageFileDialog;
      /// <summary>
      /// The dialog is created once and reused. Its starting path comes from the bitmap path
      /// manager's directory only at creation, while multi-selection is switched off on every call.
      /// </summary>
      public static OpenDicomFileDialog OpenDicomImageFileDialog()
      {
         var fileHandlerTwain = FileDialogs.PathManagerBitmap;
         if (_openDicomImageFileDialog == null)
         {
            _openDicomImageFileDialog = new OpenDicomFileDialog();
            _openDicomImageFileDialog.OpenDicomFileWinCtrl.Path = fileHandlerTwain.Directory;
         }
         _openDicomImageFileDialog.BitmapManagedMultiSelection = false;
         return _openDicomImageFileDialog;
      }
      static DicomPlane3DSelectorDialog _dicomPlane3DSelectorDialog;
      /// <summary>
      /// Created on first access and reused after that.
      /// </summary>
      static DicomPlane3DSelectorDialog DicomPlane3DSelectorDialog =>
         _dicomPlane3DSelectorDialog ?? (_dicomPlane3DSelectorDialog = new DicomPlane3DSelectorDialog());

      static ImageInfoDialog _imageInfoDialog;
      /// <summary>
      /// The first call builds the dialog with an extra check box and wires its reset and
      /// data-modified handlers once. Every call then reapplies the read-only, auto-enable, button
      /// visibility and title settings, so changes a caller made last time do not carry over.
      /// </summary>
      public static ImageInfoDialog ImageInfoDialog()
      {
         if (_imageInfoDialog == null)
         {
            CheckBox cbUseAsColorChannelScale = new CheckBox() { Text = "Use as pixel value range" };
            _imageInfoDialog = new ImageInfoDialog(false, cbUseAsColorChannelScale);
            _imageInfoDialog.InputWinCtrl.ButtonReset_Visisble = true;
            // Reset clears the image info control's values. This handler is attached only once,
            // inside the creation branch.
            _imageInfoDialog.InputWinCtrl.ButtonReset_Click += (ss, ee) =>
            {
               _imageInfoDialog.ImageInfoWinCtrl.Reset();
            };
            // Centering happens only when the dialog is created, relative to the form that is
            // active at that moment.
            _imageInfoDialog.CenterToForm(Form.ActiveForm);
            var imageInfoWinCtrl = _imageInfoDialog.ImageInfoWinCtrl;
            // Whenever image info data changes, the "pixel value range" check box is enabled only
            // if at least one of the image's unit ids is a color-channel unit.
            imageInfoWinCtrl.ImageInfoDataModified += (a, b) =>
            {
               cbUseAsColorChannelScale.Enabled = imageInfoWinCtrl.ImageInfo.UnitId.ToObjectArray().Count(uix => uix.SameAs(UnitId.ColorChannel)) > 0;
            };
         }
         _imageInfoDialog.ImageInfoWinCtrl.ResolutionReadOnly = false;
         _imageInfoDialog.ButtonAutoEnable = true;
         // This hides the reset button made visible during creation, so the per-call settings take
         // precedence.
         _imageInfoDialog.InputWinCtrl.ButtonReset_Visisble = false;
         _imageInfoDialog.InputWinCtrl.ButtonApply_Visisble = false;
         _imageInfoDialog.ButtonAutoEnable = true;
         _imageInfoDialog.Text = "Image information";
         return _imageInfoDialog;
      }
      /// <summary>
      /// Off by default. Changes go through the property so that the change event is raised.
      /// </summary>
      static bool _idFullScanImagesWithoutSourceInfo = false;
      /// <summary>
      /// When enabled, files found in the files scanner directory whose size is within the scanner's range will
      /// be re-assigned the corresponding <see cref="ISourceInfo"/> when the <see cref="TreatmentCaseTreeViewWinCtrl"/> is loaded.
      /// <para>This is particularly important for when image information is saved but photometric information is not (such as all .bmp format files),
      /// leaving only the source information to assign it.</para>
      /// </summary>
      public static bool IdFullScanImagesWithoutSourceInfo
      {
         get
         {
            return _idFullScanImagesWithoutSourceInfo;
         }
         set
         {
            // Setting the same value returns early, so subscribers are notified only on a real
            // change.
            if (_idFullScanImagesWithoutSourceInfo == value)
               return;
            _idFullScanImagesWithoutSourceInfo = value;
            // The property is static, so the sender passed is the control's Type object rather
            // than an instance.
            IdFullScanImagesWithoutSourceInfoChanged?.Invoke(typeof(TreatmentCaseTreeViewWinCtrl), EventArgs.Empty);
         }
      }
      /// <summary>
      /// Triggered when the <see cref="IdFullScanImagesWithoutSourceInfo"/> value changes.
      /// </summary>
      public static event System.EventHandler IdFullScanImagesWithoutSourceInfoChanged;
      /// <summary>
      /// Attempt to identify and apply the <see cref="ISourceInfo"/> of the specified <see cref="BitmapManaged"/> image.
      /// </summary>
      /// <param name="bitmapManaged"></param>
      /// <returns>True, if successful. False, if the source information could not be identified.</returns>
      public static bool IdFullScanImagesWithoutSourceInfo_Apply(BitmapManaged bitmapManaged)
      {
         // Compares the full image size, as a rectangle, with each scanner header's frame in
         // pixels at the image's resolution. Only an unambiguous match is applied: zero or several
         // matching headers return false and leave the source info unchanged.
         var idfullScanFrame = bitmapManaged.Size.ToRectangle();
         var ipx = bitmapManaged.ImageContext.ImageInfo.Resolution;
         // For example, a 2000 × 2500 pixel image at 75 dpi matches a header whose frame at 75 dpi
         // is that same rectangle.
         var scannerHeaders = ScannerHeaderColl.Query(scx => scx.FramePix(ipx) == idfullScanFrame);
         if (scannerHeaders.Length == 1)
         {
            // Note: this sets the source info from the file's scanner header;
            // this could be identified earlier in the bitmap loading phase;
            // however, some image formats may not encode this kind of information.
            bitmapManaged.ImageContext.SourceInfo = scannerHeaders[0].ToSourceInfo();
            return true;
         }
         else
            return false;
      }

      #endregion
      #region ImageList_CaseTree
      /// <summary>
      /// Index 0 holds an empty icon. Each _img field is set to the image count just before its
      /// icon is added, so it holds that icon's index: _imgPatient is 1, _imgCase 2, and so on. The
      /// color depth is cast directly from the primary screen's bits per pixel.
      /// </summary>
      ImageList
         ImageList_CaseTree_New(IconSize iconSize)
      {
         var imageList = new ImageList() { ImageSize = iconSize.ToSize(), ColorDepth = (ColorDepth)Screen.PrimaryScreen.BitsPerPixel };
         imageList.Images.Add(Icons.PreDef.Empty.ToBitmap(iconSize));
         _imgPatient = imageList.Images.Count;
         imageList.Images.Add(Icons.PreDef.User1.ToBitmap(iconSize));
         _imgCase = imageList.Images.Count;
         imageList.Images.Add(Icons.PreDef.Radiation.ToBitmap(iconSize));
         _imgDepend = imageList.Images.Count;
         imageList.Images.Add(Icons.PreDef.DocPlus.ToBitmap(iconSize));
         _imgData = imageList.Images.Count;
         imageList.Images.Add(Icons.PreDef.DocFilmMultiple.ToBitmap(iconSize));
         // All icons for management nodes must be added after this code line
         _imgNone = imageList.Images.Count;
         // _imgNone is 5, the first of the management-node icons; these follow in the order Tools,
         // Settings, New document, New and Report.
         imageList.Images.Add(Icons.PreDef.No.ToBitmap(iconSize));
         _imgTool = imageList.Images.Count;
         imageList.Images.Add(Icons.PreDef.Tools2.ToBitmap(iconSize));
         _imgEdit = imageList.Images.Count;
         imageList.Images.Add(Icons.PreDef.Settings2.ToBitmap(iconSize));
         _imgNew = imageList.Images.Count;
         imageList.Images.Add(Icons.PreDef.DocNew.ToBitmap(iconSize));
         _imgNewCase = imageList.Images.Count;
         imageList.Images.Add(Icons.PreDef.New1.ToBitmap(iconSize));
         _imgReport = imageList.Images.Count;
         imageList.Images.Add(Icons.PreDef.DocReport.ToBitmap(iconSize));
         return imageList;
      }
      /// <summary>
      /// Reads both the case header and its patient id. If both are set, the icon gets a green OK
      /// overlay. If only one is set, it is the plain document icon. If neither is set, it carries
      /// a desaturated cross overlay.
      /// </summary>
      Image Image_CaseHeader(TreatmentCaseHeader tch, IconSize iconSize)
      {
         bool isSent = !(TreatmentCaseHeader.IsNullValue(tch) || TreatmentCaseHeader.IsEmpty(tch));
         bool isPat = !(TreatmentHeader.IsNullValue(tch.Id) || TreatmentHeader.IsEmpty(tch.Id));
         if (!isSent && !isPat)
            return Icons.PreDef.FileDocument.ToBitmap(iconSize).
                         Overlay
            (Icons.PreDef.OverlayCrossRed.ToBitmap(iconSize).TransformSaturation(0));
         else if (!isSent || !isPat)
            return Icons.PreDef.FileDocument.ToBitmap(iconSize);
         return Icons.PreDef.FileDocument.ToBitmap(iconSize).
                     Overlay
            (Icons.PreDef.OverlayOKGreen.ToBitmap(iconSize));
      }
      /// <summary>
      /// An object with unassigned dependencies or that is not valid shows the broken-document
      /// icon. Only objects that pass both checks get the blue OK overlay.
      /// </summary>
      Image Image_TObj(ITreatmentObject obj, IconSize iconSize)
      {
         if (!obj.Dependence_AllAssigned)
            return Icons.PreDef.DocBreak.ToBitmap(iconSize);
         if (!obj.IsValid)
            return Icons.PreDef.DocBreak.ToBitmap(iconSize);
         return Icons.PreDef.DocNew.ToBitmap(iconSize).
                     Overlay
            (Icons.PreDef.OverlayOKBlue.ToBitmap(iconSize));
      }
      /// <summary>
      /// A resolved and valid dependence gets a desaturated OK overlay. A resolved but invalid one
      /// gets the plain icon. An unresolved one gets the broken-document icon.
      /// </summary>
      Image Image_Dependence(TreatmentDependence dependence, IconSize iconSize)
      {
         if (dependence.Obj != null)
         {
            if (dependence.Obj.IsValid)
               return Icons.PreDef.DocNew.ToBitmap(iconSize).
                           Overlay
                  (Icons.PreDef.OverlayOKRed.ToBitmap(iconSize).TransformSaturation(0));
            else
               return Icons.PreDef.DocNew.ToBitmap(iconSize);
         }
         else
            return Icons.PreDef.DocBreak.ToBitmap(iconSize);
      }
      #endregion
      #region Misc
      /// <summary>
      /// Reads the optional dpi list file from the application directory on every get. The text is
      /// split on commas, tabs, newlines, hyphens and semicolons, entries that are not integers are
      /// dropped, the built-in defaults are merged in and the result is sorted ascending. For
      /// example, "300;150" yields 36, 48, 60, 72, 96, 144, 150, 192, 300. A missing file, or any
      /// exception while reading, returns the default array.
      /// </summary>
      public static int[] TwainResolutionDefaultDpiPreDef
      {
         get
         {
            string fileName = Path.Combine(ApplicationDirectory, TwainResolutionDefaultFileName);
            if (File.Exists(fileName))
            {
               try
               {
                  return
                     File.ReadAllText(fileName)
                         .Split(new string[] { ",", "\t", Environment.NewLine, "\n", "-", ";" }, 100, StringSplitOptions.RemoveEmptyEntries)
                         .Collect(sx =>
                         {
                            if (int.TryParse(sx, out int dpi))
                               return new int[] { dpi };
                            else
                               return new int[0];
                         })
                         .AddIfNotExists(_twainResolutionDefaultDpiPreDefDefault)
                         .Sort((i1X, i2X) => i1X.CompareTo(i2X));
               }
               catch
               {
               }
            }
            return _twainResolutionDefaultDpiPreDefDefault;
         }
      }
      public static string TwainResolutionDefaultFileName =
         "TwainResolutionDefault.txt";
      /// <summary>
      /// This default resolution is also one of the entries in the built-in list below.
      /// </summary>
      public const int
          TwainResolutionDefaultDpi = 72;
      static int[] _twainResolutionDefaultDpiPreDefDefault =
         new int[] {
            36,
            48,
            60,
            TwainResolutionDefaultDpi,
            96,
            144,
            192
      };
      #endregion
      #region DataFormats
      /// <summary>
      /// The clipboard format name for scanner headers is the type's full name.
      /// </summary>
      public static readonly string
         DataFormatsScannerHeader = typeof(ScannerHeader).FullName;
      /// <summary>
      /// Data format for image information.
      /// </summary>
      public static readonly string
         DataFormatsImageInfo;
      /// <summary>
      /// Data format for copying <see cref="Basics.IRange"/> scalar data.
      /// </summary>
      public static readonly string
         DataFormatsColorChannelIRangeScalar;
      #endregion
      #endregion
      #region Static field initializer
      /// <summary>
      /// DisplayNameLengthMax limits the case header display text built by the converter.
      /// </summary>
      const int
         DisplayNameLengthMax = 128,
         TreatmentCaseHeaderHistoryLengthMax = 16;
      /// <summary>
      /// Computed once, while the type is being initialized, from what the converter returns for a
      /// newly constructed header.
      /// </summary>
      static readonly string
         TxtTreatmentCaseHeaderEmpty = ToStringConverter_TreatmentCaseHeader(new TreatmentCaseHeader());
      /// <summary>
      /// The default acceptable pixel formats are the two high-depth ones: 48 bpp RGB and 64 bpp
      /// ARGB.
      /// </summary>
      static EnumSet<PixelFormat>
         _pixelFormatAcceptableDefault =
            new EnumSet<PixelFormat>(
               PixelFormat.Format48bppRgb,
               PixelFormat.Format64bppArgb);
      /// <summary>
      /// Runs once, before the type is first used. The file handlers are registered first, which
      /// also extends the bitmap path manager's alternative extensions. The readonly data format
      /// names can only be assigned here, so they come from the bitmap exporter.
      /// </summary>
      static TreatmentCaseTreeViewWinCtrl()
      {
         BitmapManagedFileHandler_Add();
         DataFormatsImageInfo = BitmapManagedTool_BitmapExporter.DataFormats_ImageInfo;
         DataFormatsColorChannelIRangeScalar = BitmapManagedTool_BitmapExporter.DataFormats_ColorChannel_IRangeScalar;
         // The returned value is not used.
         FileDialogsFilmQa.ValidFileName("abc");
      }
      #endregion Static field initializer
      #region Field
      TreeView // _tvCaseTree;
         _tvCaseTree;
      BaseControlLabelled // _bclCaseTree;
         _bclCaseTree;
      ComboBoxImageWinCtrl // _cbDependence,
         _cbDependence,
         _cbTreatmentHeader,
         _cbTreatmentCaseHeader,
         _cbAddTreatmentObject,
         _cbNewTreatmentCase;
      ContextMenuStrip // _contextMenuStripDataNode,
         _contextMenuStripDataNode,
         _contextMenuStripDependenceNode,
         _contextMenuStripToolNode,
         _contextMenuStripNode;
      ImageList // _imageListCaseTree
         _imageListCaseTree;
      ButtonWinCtrl // _btBmpFile,
         _btBmpFile,
         _btNewCaseFile,
         _btOpenCaseFile,
         _btSaveCaseFile,
         _btExpandTree,
         _btUpdate,
         _btTwain,
         _btToolTip,
         _btConfiguration;
      ControlArrayWinCtrl // _caButtonBar
         _caButtonBar;
      // images are defined immediately after _imageListCaseTree is defined in function ImageList_CaseTree_New.
      int
         _imgPatient,
         _imgCase,
         _imgDepend,
         _imgData,
         _imgNone,
         _imgTool,
         _imgEdit,
         _imgNew,
         _imgNewCase,
         _imgReport;

      ITwain
         _twain;
      /// <summary>
      /// Node names act as keys that tell the kinds of tree nodes apart, while the texts below are
      /// what the user sees.
      /// </summary>
      const string
         NodeNameCaseDescription = "CaseDescription",
         NodeNameTool = "Tool",
         NodeNameObject = "Object",
         NodeNameBitmap = "Bitmap",
         NodeNameDependence = "Dependence",
         NodeNameCaseManagement = "CaseManagement",
         NodeNameAddCaseObject = "AddCaseObject",
         NodeNameNewCase = "NewCase";
      const string
         NodeTextAddCaseObject = "Add new case object",
         NodeTextNewCase = "New treatment case",
         NodeTextPrefixBitmap = "Data";
      const string
         FilmCalibrationNodeText = "Film calibration (ordinary)";

      /// <summary>
      /// One static padding value is shared by every image combo box of every instance.
      /// </summary>
      static readonly Padding
         _cbImagePadding = new Padding(2);
      ITreatmentCase
          _treatmentCase;
      const int
         TreatmentObjectHistoryLengthMax = 16;
      EventSynchronizer
         _esNodeUpdater;
      /// <summary>
      /// The period, in milliseconds, used for node update validation.
      /// </summary>
      const int
         NodeUpdaterValidationPeriodMs = 1000;
      const string
          DoseToPlanComparisonReportTreeNodeName = "ReportTreeNode";
      const string
         CreateLateralCorrectionButtonTreeNodeName = "CreateLateralCorrectionNode";
      SaveFileDialog
         _saveImageFileDialog;

      #endregion
      #region Last node handling
      TreeNodeWithObject<BitmapManaged> selectedNodeBitmap;
      #endregion

      #region Constructor misc
      #region Type dependent services
      /// <summary>
      /// The button takes its size from SizeButton. The image padding is set after the button is
      /// constructed, so it applies to the icon passed in.
      /// </summary>
      ButtonWinCtrl CreateButton(Padding imagePadding, Bitmap icon)
      {
         var btMc = new ButtonWinCtrl(icon) { Size = SizeButton };
         btMc.ImagePadding = imagePadding;
         return btMc;
      }
      #endregion
      #endregion
   }
   #endregion
}
