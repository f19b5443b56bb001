using System;
using System.ComponentModel;
using System.Reflection;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
  #region Calibration Equations

  #region Calibration Equation - definitions

  /// <summary>
  /// Calibration equation.
  /// </summary>
  [DisplayName("N/A")]
  public abstract class CalibrationEquation : Basics.ObjectBaseExceptionRequester, Basics.IRecurSerializable
  {
    #region Constant Declarations

    /// Description of internal class data arrangement.
    private const int ClassVersion = 0;

    #endregion

    #region Class Data

    /// Calibration equation specific name of calibration function.
    private string Name_;

    #endregion

    #region Icon Handler

    /// <summary>
    /// Icon of type.
    /// </summary>
    public static System.Drawing.Icon   Icon
    {
      get
      { // empty icon
        return Resources.Icons.PreDef.Empty;
      }
    }

    /// <summary>
    /// Icon of type.
    /// </summary>
    /// <param name="CalibrationEquationType">Type of calibration equation.</param>
    public static System.Drawing.Icon   IconFromType(Type CalibrationEquationType)
    {
      // check wether null pointer.
      if (CalibrationEquationType == null) return Resources.Icons.PreDef.Empty;

      // return empty icon if not available
      PropertyInfo TypeMethodIcon = CalibrationEquationType.GetProperty("Icon", 
        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
      if (TypeMethodIcon != null)
      {
        // Passing null as the target works only for a static Icon property. An instance property
        // would throw here.
        System.Drawing.Icon TypeIcon = TypeMethodIcon.GetValue(null, null) as System.Drawing.Icon;
        if (TypeIcon != null)
          return TypeIcon;
      }
      // Falls back to the empty base icon when the type has no Icon or it is not an Icon.
      return Icon;
    }
    #endregion

    #region Serialization

    /// <summary>
    /// Write object values to XML-serializaiton stream.
    /// </summary>
    /// <param name="prefix">Parameter name prefix.</param>
    /// <param name="info">XML-serializaiton stream to retrieve values from.</param>
    /// <param name="context">XML-serializaiton context.</param>
    public virtual void GetObjectData(String prefix, Basics.ISerializationInfo info,
      Basics.IStreamingContext context)
    {
      // The version is written as an int array under the bare prefix, so SetObjectData can tell
      // this layout from the older one.
      info.AddValue(prefix , new int[1] { ClassVersion });
      prefix += "_";
      info.AddValue(prefix + 1.ToString(), CalibrationFunction);
      info.AddValue(prefix + 2.ToString(), Name_);
    }

    /// <summary>
    /// Read object values from XML-serializaiton stream.
    /// </summary>
    /// <param name="prefix">Parameter name prefix.</param>
    /// <param name="info">XML-serializaiton stream to retrieve values from.</param>
    /// <param name="context">XML-serializaiton context.</param>
    public virtual void SetObjectData(String prefix, Basics.ISerializationInfo info,
      Basics.IStreamingContext context)
    {
      // Stays -1 for older data. In that case the name is reset to the default type name.
      int iVersion = -1;
      // see if easure of versions was stored; if not, ignore.
      // prevents backward saving of version info.
      object oValue = info.GetValue(prefix, typeof(object));

      prefix += "_";
      // In the old layout the bare prefix holds the calibration function itself, with no version
      // and no name.
      if (oValue is int[])
      {
        iVersion = (oValue as int[])[0];
        CalibrationFunction = info.GetValue(prefix + 1.ToString(), typeof (CalibrationFunction)) as CalibrationFunction;
      }
      else // retrieve calibration function stored without version info
        CalibrationFunction = oValue as CalibrationFunction;
      // A name is only read for data stored with a version.
      if (iVersion >= 0) Name = info.GetString(prefix + 2.ToString());
      else               Name = null;
    }
    #endregion

    /// <summary>
    /// Fits the calibration function from target values, colour values and optional weights.
    /// </summary>
    public abstract void Correlate(
      ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints);

    /// <summary>
    /// Minimum number of points for calibration fuction determination
    /// </summary>
    public virtual int CalibrationMinNumOfPoints
    {
      get { return 2; }
    }

    /// <summary>
    /// Reset calibration function.
    /// </summary>
    public virtual void CalibrationFunctionReset()
    {
      CalibrationFunction = new CalibrationFunction();
    }

    #region Properties

    /// <summary>
    /// Name of calibration function.
    /// </summary>
    public string Name
    {
      get
      { 
        // An empty or whitespace name falls back to the type's display name.
        return (Name_.IsNullOrTrimmedEmpty() ? GetType().DisplayName() : Name_);
      }

      set
      {
        // consider pre-defined name as default.
        if (GetType().DisplayName().CompareToSafe(value) == 0)
          value = null;
        Name_ = value;
      }
    }

    /// <summary>
    /// Associated calibration function.
    /// </summary>
    public virtual CalibrationFunction CalibrationFunction
    {
      get { return CalibrationFunction_; }
      protected set
      {
        // Reference equality: assigning the same instance raises no change event.
        if (CalibrationFunction_ == value) return;
        CalibrationFunction_ = value;
        // A new function takes the current target unit, so both stay consistent.
        if (CalibrationFunction_ != null)
          CalibrationFunction_.UnitId = UnitIdTarget_;
        if (CalibrationFunctionChanged != null) CalibrationFunctionChanged(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Calibration function change event handler.
    /// </summary>
    public virtual event EventHandler CalibrationFunctionChanged;

    /// <summary>
    /// Calibration target unit id.
    /// </summary>
    public IUnitId UnitIdTarget
    {
      get { return UnitIdTarget_; }
      set 
      {
        if (UnitIdTarget_ == value) return;
        UnitIdTarget_ = value;
        if (CalibrationFunction_ != null) 
          CalibrationFunction_.UnitId = UnitIdTarget_;
        if (UnitIdTargetChanged != null) UnitIdTargetChanged(this, EventArgs.Empty);
      }
    }

    /// <summary>
    /// Calibration target unit id change event handler.
    /// </summary>
    public event EventHandler UnitIdTargetChanged;
    #endregion

    #region Calibration Function Handling
    /// <summary>
    /// Calibration function.
    /// </summary>
    private CalibrationFunction CalibrationFunction_ = new CalibrationFunction();

    /// Unit id of calibration target.
    private IUnitId UnitIdTarget_ = CalibrationFunction.UnitIdDefault;
    #endregion

    #region Constructor

    /// <summary>
    /// Prevent instantiation.
    /// </summary>
    protected CalibrationEquation()
    {
    }

    #endregion    

    public virtual System.Windows.Forms.ToolStripItem[] ContextMenuStripItems()
    {
      return new System.Windows.Forms.ToolStripItem[0];
    }

  }

  /// <summary>
  /// Marks equation classes that support weighting.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class CalibrationEquationWeightSupportedAttribute : System.Attribute
  {
  }

  /// <summary>
  /// Calibration equation based on bitmap color analysis.
  /// </summary>
  public abstract class CalibrationEquationWeightedBitmap : CalibrationEquation
  {
    /// <summary>
    /// Core fit. R, G and B hold one value array per sample, and Weight and ValueTarget_SI hold one
    /// entry per sample.
    /// </summary>
    public abstract void Correlate(
      double[]     Weight,
      double[][]   R, double[][] G, double[][] B,
      double[]     ValueTarget_SI);

    /// <summary>
    /// Splits each bitmap into per-channel arrays of pixel values. A null mask array, or a null
    /// mask for one bitmap, takes every pixel.
    /// </summary>
    public static ArrayOfAnyType<ColorChannel,double[][]> 
      ConvertToRGB(IBitmapF[] BitmapColor, bool[][,] BitmapMask)
    {
      int      BitmapNum       = BitmapColor.LengthSafe();

      // An array of null masks means every bitmap is read in full.
      if (BitmapMask == null) BitmapMask    = new bool[BitmapNum][,];
      
      double[][]                    R           = new double[BitmapNum][];
      double[][]                    G           = new double[BitmapNum][];
      double[][]                    B           = new double[BitmapNum][];
      
      IBitmapF                      BitmapCol;
      bool[,]                       BitmapSel;
      ColorF                        Colour;
      double[]                      RI, GI, BI;
      List<double>                  RL          = new List<double>();
      List<double>                  GL          = new List<double>();
      List<double>                  BL          = new List<double>();
      int                           Ind;
      Size                          Kernel, KernelMax;
      ArrayOfAnyType<ColorChannel, double[][]> RGB;

      for (int BitmapKer = 0; BitmapKer < BitmapNum; BitmapKer++)
      { // convert color data
        BitmapCol = BitmapColor[BitmapKer];       
        BitmapSel = BitmapMask[BitmapKer];

        if (BitmapSel != null)
        { // convert selected data
          // Only the overlap of bitmap and mask is read, so a mask of a different size cannot
          // index out of range.
          KernelMax = BitmapCol.Size.Min(BitmapSel.IndexSize());
          for (int i = 0; i < KernelMax.Height; i++)
            for (int j = 0; j < KernelMax.Width; j++)
              if (BitmapSel[j, i])
              { Colour = BitmapCol[j, i];
                RL.Add(Colour.R);   GL.Add(Colour.G);   BL.Add(Colour.B);  }

          // The lists are shared between bitmaps and are emptied after each one.
          RI = RL.ToArray(); RL.Clear();
          GI = GL.ToArray(); GL.Clear();
          BI = BL.ToArray(); BL.Clear();
        }
        else
        { // convert all data
          Kernel = BitmapCol.Size;
          RI    = new double[Kernel.Height * Kernel.Width];
          GI    = new double[Kernel.Height * Kernel.Width];
          BI    = new double[Kernel.Height * Kernel.Width];
          Ind   = 0;
          for (int i = 0; i < Kernel.Height; i++)
            for (int j = 0; j < Kernel.Width; j++)
            {
              Colour = BitmapCol[j, i];  RI[Ind] = Colour.R;
              GI[Ind] = Colour.G; BI[Ind] = Colour.B; Ind++;
            }
        }

        R[BitmapKer] = RI;  G[BitmapKer] = GI;  B[BitmapKer] = BI;
      }
      RGB = new ArrayOfAnyType<ColorChannel, double[][]>();
      RGB[ColorChannel.Red  ] = R;
      RGB[ColorChannel.Green] = G;
      RGB[ColorChannel.Blue ] = B;
      return RGB;
    }

    public static ArrayOfAnyType<ColorChannel, double[][]>
      ConvertToRGB(IBitmapF BitmapColor, BitmapRegionSelector[] Frames)
    {
      // Regions marked Off are removed first, so the output has one entry per active region.
      Frames = Frames.Filter(BitmapRegionSelector.RegionTypes.Off);
      int                           BitmapNum     = Frames.LengthSafe();
      IBitmapF[]                    Bitmaps       = new IBitmapF[BitmapNum];
      bool[][,]                     MasksBitmap   = new bool[BitmapNum][,];
      bool[,]                       MaskBitmap;
      Size                          Size;
      BitmapRegionSelector          Frame;
      Func<float, float, bool>      MaskBitmapFct;

      for (int ids = 0; ids < BitmapNum; ids++)
      {
        Frame       = Frames[ids];
        Bitmaps[ids]= BitmapColor.Crop(Frame.Frame.ToRectangle());

        // Rectangular regions get no mask, and their whole crop is used.
        if (!Frame.Shape.IsRectangular())
        {
          Size            = Bitmaps[ids].Size; 
          MaskBitmap      = new bool[Size.Width, Size.Height];
          MasksBitmap[ids]= MaskBitmap;
          MaskBitmapFct   = Frame.InSelector;
          // Mask coordinates are relative to the cropped bitmap.
          for (int j = 0; j < Size.Height; j++)
            for (int i = 0; i < Size.Width; i++)
              MaskBitmap[i,j] = MaskBitmapFct(i, j);
        }
      }
      return ConvertToRGB(Bitmaps, MasksBitmap);
    }

    /// <summary>
    /// Calculate weighted correlation between image bit map and calibration target value
    /// stores correlation result in asociated weighted correlation data array.
    /// </summary>
    /// <param name="ValueTarget_SI">Bitmap associated SI-value [Gy].</param>
    /// <param name="BitmapColor">Color bitmaps.</param>
    /// <param name="BitmapMask">Masks of selected bitmap pixels (optional).</param>
    /// <param name="Weight">Weight of bitmaps.</param>
    public void Correlate(
      double[]     ValueTarget_SI,
      IBitmapF[]   BitmapColor, bool[][,] BitmapMask,
      double[]     Weight)
    {
      // Convert to linear channel representation.
      ArrayOfAnyType<ColorChannel, double[][]> RGB = CalibrationEquationWeightedBitmap.ConvertToRGB(BitmapColor, BitmapMask);
      Correlate(Weight,
        RGB[ColorChannel.Red  ], RGB[ColorChannel.Green], RGB[ColorChannel.Blue],
        ValueTarget_SI);
    }

    /// <summary>
    /// Calculate weighted correlation between image bit map and calibration target value
    /// stores correlation result in asociated weighted correlation data array.
    /// </summary>
    /// <param name="ValueTarget_SI">Bitmap associated SI-value [Gy].</param>
    /// <param name="BitmapColor">Color bitmap.</param>
    /// <param name="Frames">Selected regions of bitmap.</param>
    /// <param name="Weight">Weight of regions.</param>
     public void Correlate(
      double[]     ValueTarget_SI,
      IBitmapF     BitmapColor, 
      BitmapRegionSelector[] Frames,
      double[]     Weight)
    {
      // Convert to linear channel representation.
      ArrayOfAnyType<ColorChannel, double[][]> RGB = CalibrationEquationWeightedBitmap.ConvertToRGB(BitmapColor, Frames);
      Correlate(Weight,
        RGB[ColorChannel.Red  ], RGB[ColorChannel.Green], RGB[ColorChannel.Blue],
        ValueTarget_SI);
    } 

    /// <summary>
    /// Calculate weighted correlation between calibration points and calibration target value
    /// stores correlation result in asociated weighted correlation data array.
    /// </summary>
    /// <param name="CalibrationPoints">Target values, color values and weights of calibration points.</param>
    public override void Correlate(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints)
    {
      double[]                      ValueTarget_SI    = CalibrationPoints[CalibrationPointIndices.Target];
      int                           ValueTargetNum    = ValueTarget_SI.LengthSafe();
      
      double[]                      R                 = CalibrationPoints[CalibrationPointIndices.Red];
      double[]                      G                 = CalibrationPoints[CalibrationPointIndices.Green];
      double[]                      B                 = CalibrationPoints[CalibrationPointIndices.Blue];
      double[]                      Weight            = CalibrationPoints[CalibrationPointIndices.Weight];
      // Missing weights default to 1 for every point.
      if (Weight == null) Weight = new double[ValueTargetNum].AssignConst(1);
     
      // Each calibration point is one sample with a single colour value per channel.
      Correlate(Weight, R.Select(v => new double[] { v }).ToArray(), G.Select(v => new double[] { v }).ToArray(),
        B.Select(v => new double[] { v }).ToArray(), ValueTarget_SI);
    }
  }
  #endregion

  #endregion
}
