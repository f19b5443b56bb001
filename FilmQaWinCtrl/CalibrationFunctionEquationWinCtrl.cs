using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BasicsWinCtrl;
using Basics;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Numerics;
using Resources;
using NamedType = BasicsWinCtrl.TypeLoaderWinCtrl.NamedType;

/// <summary>
/// API CalibrationPoints, calibration function, calibration quality stistics calibration.
/// </summary>
namespace FilmQaWinCtrl
{
    [LicenseProvider(typeof(BaseLicenseProvider))]
    public class CalibrationFunctionEquationWinCtrl : BaseControl, IRecurSerializable
    {
        private const int ClassVersion = 1;
        private const string txt_EquSelector_Label = "Calibration model equation";

        #region API: Monolythic controls that can be globally enabled/disabled
        public static bool TypeManagementPermission_CalibrationFunction = true;
        #endregion

        #region CalibrationMode: Enumeration of calibration approaches
        public enum CalibrationModes
        {
            AutoSelect = -1,

            SingleChannelNoWeight = 0,

            SingleChannelSeparatePixelTotalLeastSquare = 1,

            MultiChannelNoWeight = 2,
        }
        #endregion

        #region CalibrationMode: Presentation of pixel statistics after Color correction
        public struct ColorCorrectedStatistics
        {
            public ColorDbl ColAve;
            public ColorDbl ColCorrAve;
            public ColorDbl ValAve;
            public double ValTarget;
            public ColorDbl OffsetAve;
            public ColorDbl OffsetAbsAve;
            public int NumberOfPixels;
            public override string ToString()
            {
                return "ColAve=" + ColAve + ".ColCorrAve=" + ColCorrAve + ".NumberOfPixels=" + NumberOfPixels;
            }
        }
        #endregion

        #region CalibrationMode: Conversion to CCS
        public static ColorCorrectedStatistics[] ColorToColorCorrectedStatistics(BitmapColorMap ColorToDoseMap, CalibrationFunction CalibrationFunction, double[] Val_SI, IBitmapF[] BitmapColor, bool[][,] BitmapMask)
        {
            string procname = typeof(CalibrationFunctionEquationWinCtrl).Name+".ColorToColorCorrectedStatistics: ";
            if (BitmapColor.IsNullOrEmpty()) throw new Exception(procname + "BitmapColor cannot be null or empty.");
            if ((BitmapMask != null) && !(BitmapMask.Length == BitmapColor.Length)) throw new Exception(procname + "Array size mismatch, BitmapMask.Length = " + BitmapMask.Length + ", BitmapColor.Length = " + BitmapColor.Length + ".");
            if (ColorToDoseMap == null) throw new Exception(procname + "ColorToDoseMap cannot be null.");
            if (!CalibrationFunction.IsNotNullAndValid()) throw new Exception(procname + "CalibrationFunction is null or not valid.");

            Func<double, double> To_Red_Fct = CalibrationFunction.ToRed.Fct;
            Func<double, double> To_Green_Fct = CalibrationFunction.ToGreen.Fct;
            Func<double, double> To_Blue_Fct = CalibrationFunction.ToBlue.Fct;

            IRangeScalar C2D_Red_Rng = ColorToDoseMap.Range[ColorChannel.Red];
            IRangeScalar C2D_Green_Rng = ColorToDoseMap.Range[ColorChannel.Green];
            IRangeScalar C2D_Blue_Rng = ColorToDoseMap.Range[ColorChannel.Blue];

            double C2D_MapR_Offset = C2D_Red_Rng.Min;
            double C2D_MapR_Scale = C2D_Red_Rng.Width;
            double C2D_MapG_Offset = C2D_Green_Rng.Min;
            double C2D_MapG_Scale = C2D_Green_Rng.Width;
            double C2D_MapB_Offset = C2D_Blue_Rng.Min;
            double C2D_MapB_Scale = C2D_Blue_Rng.Width;

            ColorCorrectedStatistics[] res = new ColorCorrectedStatistics[BitmapColor.Length];
            for (int i = 0; i < BitmapColor.Length; i++)
            {
                IBitmapF bmp = BitmapColor[i];
                bool[,] msk = (BitmapMask != null) ? BitmapMask[i] : null;
                Size sz = bmp.SizeSafe();
                double tar = Val_SI[i];

                double sum_red = 0;
                double sum_green = 0;
                double sum_blue = 0;
                double sum_red_v = 0;
                double sum_green_v = 0;
                double sum_blue_v = 0;
                double sum_red_dif = 0;
                double sum_green_dif = 0;
                double sum_blue_dif = 0;
                double sum_red_col = 0;
                double sum_green_col = 0;
                double sum_blue_col = 0;
                double sum_red_dif_abs = 0;
                double sum_green_dif_abs = 0;
                double sum_blue_dif_abs = 0;
                int cnt = 0;

                for (int y = 0; y < sz.Height; y++)
                    for (int x = 0; x < sz.Width; x++)
                    {
                        if ((msk == null) || msk[x, y])
                        {
                            ColorF v = bmp[x, y];
                            ColorF v_conv = ColorToDoseMap.ColorFMap(v);

                            double val_red = C2D_MapR_Offset + C2D_MapR_Scale * v_conv.R;
                            double val_green = C2D_MapG_Offset + C2D_MapG_Scale * v_conv.G;
                            double val_blue = C2D_MapB_Offset + C2D_MapB_Scale * v_conv.B;

                            sum_red += val_red;
                            sum_green += val_green;
                            sum_blue += val_blue;

                            sum_red_dif += val_red - tar;
                            sum_green_dif += val_green - tar;
                            sum_blue_dif += val_blue - tar;

                            sum_red_dif_abs += Math.Abs(val_red - tar);
                            sum_green_dif_abs += Math.Abs(val_green - tar);
                            sum_blue_dif_abs += Math.Abs(val_blue - tar);

                            double val_red_v = To_Red_Fct(val_red);
                            double val_green_v = To_Green_Fct(val_green);
                            double val_blue_v = To_Blue_Fct(val_blue);

                            sum_red_v += val_red_v;
                            sum_green_v += val_green_v;
                            sum_blue_v += val_blue_v;

                            sum_red_col += v.R;
                            sum_green_col += v.G;
                            sum_blue_col += v.B;

                            cnt++;
                        }
                    }
                    
                double cf = cnt>0 ? 1.0 / cnt : 0.0;

                res[i] = new ColorCorrectedStatistics { ColAve = ColorDbl.FromArgb(sum_red_col * cf, sum_green_col * cf, sum_blue_col * cf), ColCorrAve = ColorDbl.FromArgb(sum_red_v * cf, sum_green_v  * cf, sum_blue_v * cf), ValTarget = tar, ValAve = ColorDbl.FromArgb(sum_red_v * cf, sum_green_v  * cf, sum_blue_v * cf), OffsetAbsAve = ColorDbl.FromArgb(sum_red_dif_abs * cf, sum_green_dif_abs * cf, sum_blue_dif_abs * cf), OffsetAve = ColorDbl.FromArgb(sum_red_dif * cf, sum_green_dif * cf, sum_blue_dif * cf), NumberOfPixels = cnt };
            }
            return res;
        }
        public ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPointsFromColorCorrectedStatistics(ColorCorrectedStatistics[] ccs)
        {
            int L = ccs.Length;

            double[] red = new double [L];
            double[] green = new double [L];
            double[] blue = new double [L];
            double[] tar = new double [L];
            for (int i = 0; i < L;i++)
            {
                red[i] = ccs[i].ColCorrAve.R;
                green[i] = ccs[i].ColCorrAve.G;
                blue[i] = ccs[i].ColCorrAve.B;
                tar[i] = ccs[i].ValTarget;
            }
            ArrayOfAnyType<CalibrationPointIndices, double[]> res = new ArrayOfAnyType<CalibrationPointIndices,double[]>();
            res[CalibrationPointIndices.Red] = red;
            res[CalibrationPointIndices.Green] = green;
            res[CalibrationPointIndices.Blue] = blue;
            res[CalibrationPointIndices.Target] = tar;
            return res;
        }
        #endregion

        #region Control parameters
        private static IconSize ComboBoxIconSize
        {
            get
            {
                return ComboBoxItemIconSize;
            }
        }
        #endregion

        #region CalibrationPoints:
        /// <summary>
        /// Selects the calibration points that are defined "enabled"
        /// </summary>
        public static ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPointsActive(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints, bool[] CalibrationPointEnable)
        {
            double[][] objarr = CalibrationPoints.ToObjectArray();

            int len = objarr.LengthMax();
            if (len == 0) return new ArrayOfAnyType<CalibrationPointIndices, double[]>();

            if (CalibrationPointEnable.LengthSafe() == 0) CalibrationPointEnable = (new bool[len]).AssignConst(true);
            else if (CalibrationPointEnable.Length < len) CalibrationPointEnable = CalibrationPointEnable.Append((new bool[len - CalibrationPointEnable.Length]).AssignConst(true));

            int[] ind = CalibrationPointEnable.FilterToIndices(dx => dx);

            ArrayOfAnyType<CalibrationPointIndices, double[]> res = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
            res.Assign(CalibrationPoints.ToIndexArray(), objarr.Convert((double[] dx) => dx.Filter(ind)));

            return res;
        }

        #endregion

        #region Management Form to fill Equation droplist

        #region TypeManagement: API
        private static BasicsWinCtrl.TypeLoaderDialog TypeDialog_ = null;
        public static BasicsWinCtrl.TypeLoaderDialog TypeDialog
        {
            get
            {
                if (TypeDialog_ == null)
                {
                    TypeDialog_ = new TypeLoaderDialog();
                    TypeDialog_.Icon = Icons.PreDef.FilmCalibrationDose;
                }
                TypeDialog_.Text = "Calibration Function Management";
                TypeDialog_.TypeLoaderWinCtrl.TypeAcceptor = delegate(System.Type tx)
                {
                    if (!typeof(CalibrationEquation).IsAssignableFrom(tx)) return false;
                    if (tx.IsInterface) return false; // Interface not instantiable.
                    if ((tx == typeof(CalibrationEquation)) || tx.AttributeAssigned<CalibrationFunctionExcludeAttribute>()) return false;
                    return true;
                };
                TypeDialog_.TypeLoaderWinCtrl.OpenCollFileDialog = FileDialogsFilmQa.CalibrationFunctionTypeCollFileSelectionDialog;
                TypeDialog_.TypeLoaderWinCtrl.SaveCollFileDialog = FileDialogsFilmQa.CalibrationFunctionTypeCollFileSaveDialog;
                return TypeDialog_;
            }
        }

        public static void TypeDialogEdit(Control Parent)
        {
            TypeLoaderDialog dialog = TypeDialog;
            TypeLoaderWinCtrl tlwc = dialog.TypeLoaderWinCtrl;
            tlwc.Types =CalibrationEquationTypes_Default;
            dialog.CopyFrom(Parent);
            {
                FormCollection fcol = Application.OpenForms;
                if (fcol.Count > 0) dialog.CenterToForm(fcol[0]);
                if (!(Parent is BaseControl)) dialog.CopyFrom(fcol[0]);
            }
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                if (Parent != null) Parent.Refresh();
                CalibrationEquationTypes_Default = dialog.TypeLoaderWinCtrl.Types;
                if (Parent is IProgressReporter) (Parent as IProgressReporter).ProgressStatusRequest((CalibrationEquationTypes_Default.LengthSafe()).ToLongString().CapitalizeFirst() + " calibration function type" + CalibrationEquationTypes_Default.LengthSafe().IsPlural("s") + " assigned.");
            }
        }
        #endregion

        #region CalibrationEquationTypes_Default: Static default list of types
        public static NamedType[] CalibrationEquationTypes_DefaultDefault
        {
            get
            {
                return (new System.Type[] { typeof(CalibrationEquation_ReciprocalLinear), typeof(CalibrationEquation_RationalLinear), typeof(CalibrationEquation_RationalQuadratic), typeof(CalibrationEquation_RationalCubic) }).Convert((System.Type tx) => new NamedType(tx));
            }
        }

        private static System.Type CalibrationEquationTypeDefault = typeof(CalibrationEquation_ReciprocalLinear); // Must appear in CalibrationEquationTypes_DefaultDefault
        public static bool AlwaysIncludeDefault = true;
        private static NamedType[] CalibrationEquationTypes_Default_ = CalibrationEquationTypes_DefaultDefault;
        public static NamedType[] CalibrationEquationTypes_Default
        {
            get
            {
                return CalibrationEquationTypes_Default_.CloneSmart();
            }
            set
            {
                if (value == null) value = new NamedType[0];
                if (AlwaysIncludeDefault) value = value.AddIfNotExists((nt1x, nt2x) => nt1x.Type == nt2x.Type, CalibrationEquationTypes_DefaultDefault);
                CalibrationEquationTypes_Default_ = value;
                if (CalibrationEquationTypes_Default_Changed != null) CalibrationEquationTypes_Default_Changed(typeof(CalibrationFunctionEquationWinCtrl), new EventArgs());
            }
        }
        public static event EventHandler CalibrationEquationTypes_Default_Changed;
        #endregion
        #endregion

        #region Members that contain the states
        CalibrationEquation CalibrationEquation_ = (CalibrationEquationTypeDefault.New() as CalibrationEquation);
        BasicsWinCtrl.BitmapManaged BitmapManaged_ = null;
        Basics.IUnitId UnitIdTarget_ = FilmQaWinCtrl.CalibrationFunction.UnitIdDefault;
        ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints_ = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
        bool[] CalibrationPointEnable_ = null;
        CalibrationModes CalibrationMode_ = CalibrationModes.SingleChannelNoWeight;
        bool CalibrationModeDisableIfNotApplicable = true;
        private bool ShowInvers_ = false;
        private ColorsRGB ShownColorChannels_ = ColorsRGB.all;
        private bool ShowParameters_ = true;
        private bool HeightAllRowsVisibleEnforced_ = true;
        private bool ReadOnly_ = false;
        private ItemAddingModes CalibrationEquationAddingMode_ = ItemAddingModes.ignore;
        private FilmQaWinCtrl.CalibrationQualityTableWinCtrl.CalibrationStatisticsArguments CalibrationStatisticsArgument = new CalibrationQualityTableWinCtrl.CalibrationStatisticsArguments(); // Record the statistic arguments used in calculating the current CalibrationFunction.
        List<object> CalibrationEquationIgnoreToAdd = new List<object>();
        #endregion

        #region Implementation of IRecurSerializable
        public static void GetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            bool t = TypeDialog_ == null;
            info.AddValue(prefix + 1, CalibrationEquationTypes_Default);
            info.AddValue(prefix + 2, AlwaysIncludeDefault);
            info.AddValue(prefix + 3, t);
            if (!t)
            {
                TypeDialog_.TypeLoaderWinCtrl.GetObjectData(prefix + 10, info, context);
                info.AddSize(prefix + 11, TypeDialog_.Size);
            }
        }
        public static void SetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            CalibrationEquationTypes_Default = info.GetValue(prefix + 1, typeof(NamedType[])) as NamedType[];
            AlwaysIncludeDefault = info.GetBoolean(prefix + 2);
            bool t = info.GetBoolean(prefix + 3);
            if (!t)
            {
                BasicsWinCtrl.TypeLoaderDialog dialog = TypeDialog;
                dialog.TypeLoaderWinCtrl.SetObjectData(prefix + 10, info, context);
                dialog.Size = info.GetSize(prefix + 11);
            }
        }
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";

            GetObjectDataStatic(prefix + 0, info, context);

            pog_ParamR.GetObjectData(prefix + 1, info, context);
            pog_ParamG.GetObjectData(prefix + 2, info, context);
            pog_ParamB.GetObjectData(prefix + 3, info, context);

            info.AddValue(prefix + 5, ClassVersion);

            info.AddValue(prefix + 6, ShowInvers);
            info.AddValue(prefix + 7, ShowParameters);
            info.AddValue(prefix + 8, (int)ShownColorChannels_);
            info.AddValue(prefix + 9, (int)CalibrationEquationAddingMode_);
            info.AddValue(prefix + 10, (int)CalibrationMode);
        }
        private bool SetObjectDataActive = false;
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            if (SetObjectDataActive) return;
            SetObjectDataActive = true;
            try
            {
                prefix = prefix + "_";
                SetObjectDataStatic(prefix + 0, info, context);

                pog_ParamR.SetObjectData(prefix + 1, info, context);
                pog_ParamG.SetObjectData(prefix + 2, info, context);
                pog_ParamB.SetObjectData(prefix + 3, info, context);

                int classversion = info.GetInt32(prefix + 5);

                ShowInvers = info.GetBoolean(prefix + 6);
                ShowParameters = info.GetBoolean(prefix + 7);
                ShownColorChannels = (ColorsRGB)info.GetInt32(prefix + 8);
                CalibrationEquationAddingMode = (ItemAddingModes)info.GetInt32(prefix + 9);
                CalibrationMode = (CalibrationModes)info.GetInt32(prefix + 10);
            }
            finally
            {
                SetObjectDataActive = false;
            }
            InvokeSmart(new EventHandler(UpdateData));
        }
        #endregion

        #region Constructors
        #region Control Elements
        BasicsWinCtrl.ParameterizedObjectGridWinCtrl pog_ParamR;
        BasicsWinCtrl.ParameterizedObjectGridWinCtrl pog_ParamG;
        BasicsWinCtrl.ParameterizedObjectGridWinCtrl pog_ParamB;
        BasicsWinCtrl.ControlArrayWinCtrl ca_Param;

        BasicsWinCtrl.ComboBoxImageWinCtrl cbi_EquSelector;
        BasicsWinCtrl.BaseControlLabelled bcl_EquSelector;
        BasicsWinCtrl.ButtonWinCtrl bt_ShownParameters;
        BasicsWinCtrl.ButtonWinCtrl bt_Settings;
        BasicsWinCtrl.ButtonWinCtrl bt_Update;
        BasicsWinCtrl.ButtonWinCtrl bt_CalibrationMode;
        BasicsWinCtrl.ControlArrayWinCtrl ca_Buttons;
        #endregion

        public CalibrationFunctionEquationWinCtrl()
            : base()
        {
            #region License Control
            if (LicenseManager.Validate(typeof(CalibrationFunctionEquationWinCtrl), this).LicenseKey != typeof(CalibrationFunctionEquationWinCtrl).GUID.ToString())
            {
                throw new Exception("License for '" + this.GetType().FullName + "' was not granted.");
            }
            #endregion

            #region Create parameter display
            {
                pog_ParamR = new ParameterizedObjectGridWinCtrl();
                pog_ParamR.SizeAutoAdapt = false;
                pog_ParamR.ReadOnly = true;
                pog_ParamR.ShowObjReference = false;

                pog_ParamG = new ParameterizedObjectGridWinCtrl();
                pog_ParamG.SizeAutoAdapt = false;
                pog_ParamG.ReadOnly = true;
                pog_ParamG.ShowObjReference = false;

                pog_ParamB = new ParameterizedObjectGridWinCtrl();
                pog_ParamB.SizeAutoAdapt = false;
                pog_ParamB.ReadOnly = true;
                pog_ParamB.ShowObjReference = false;

                ca_Param = new ControlArrayWinCtrl();
                ca_Param.Orientation = System.Windows.Forms.Orientation.Horizontal;
            }
            #endregion

            bt_ShownParameters = new BasicsWinCtrl.ButtonWinCtrl();
            bt_ShownParameters.ImagePadding = BaseControl.ButtonImagePadding;
            bt_ShownParameters.PushButtonMode = true;

            bt_Settings = new BasicsWinCtrl.ButtonWinCtrl();
            bt_Settings.ImagePadding = BaseControl.ButtonImagePadding;
            bt_Settings.PushButtonMode = true;

            bt_CalibrationMode = new BasicsWinCtrl.ButtonWinCtrl();
            bt_CalibrationMode.ImagePadding = BaseControl.ButtonImagePadding;
            bt_CalibrationMode.PushButtonMode = true;

            bt_Update = new BasicsWinCtrl.ButtonWinCtrl();
            bt_Update.ImagePadding = BaseControl.ButtonImagePadding;
            bt_Update.PushButtonMode = true;

            {
                ButtonWinCtrl[] bwc = new ButtonWinCtrl[] { bt_Update, bt_Settings, bt_ShownParameters };
                if (WorkerLicense.Valid<InternalOnly_LicenseBlock>()) bwc = bwc.Insert(1, bt_CalibrationMode);
                ca_Buttons = new ControlArrayWinCtrl(Orientation.Horizontal, bwc); // Will be added later
            }

            cbi_EquSelector = new BasicsWinCtrl.ComboBoxImageWinCtrl();
            cbi_EquSelector.ImagePadding = BaseControl.ComboBoxImagePadding;
            cbi_EquSelector.DropDownStyle = ComboBoxStyle.DropDownList;

            bcl_EquSelector = new BasicsWinCtrl.BaseControlLabelled(cbi_EquSelector, ca_Buttons);
            bcl_EquSelector.Text = txt_EquSelector_Label;
            bcl_EquSelector.LabelCounterWinCtrl_AssignLabelHeight = false;
            bcl_EquSelector.SizeAutoAdapt = true;

            Controls_Add(ca_Param);
            Controls_Add(bcl_EquSelector);

            Load += UpdateControl;
            SizeChanged += UpdateControl;
            FontChanged += UpdateControl;
            EnabledChanged += UpdateEnable;

            CalibrationEquationTypesChanged += this_CalibrationEquationTypesChanged;
            Disposed += (ss, ee) => CalibrationEquationTypesChanged -= this_CalibrationEquationTypesChanged;

            bt_ShownParameters.Click += new EventHandler(bt_ShownParameters_Click);
            bt_Settings.Click += new EventHandler(bt_Settings_Click);
            bt_CalibrationMode.Click += new EventHandler(bt_CalibrationMode_Click);
            bt_Update.Click += new EventHandler(bt_Update_Click);
            cbi_EquSelector.SelectedIndexChanged += new System.EventHandler(cbi_EquSelector_SelectedIndexChanged);
            bt_Settings.ContextMenuStrip = BaseControl.ContextMenuStripNew(bt_Settings_ContextMenuStrip_Opening);
            bt_ShownParameters.ContextMenuStrip = BaseControl.ContextMenuStripNew(bt_ShownParameters_ContextMenuStrip_Opening);
            bt_CalibrationMode.ContextMenuStrip = BaseControl.ContextMenuStripNew(bt_CalibrationMode_ContextMenuStrip_Opening);
            bt_Update.ContextMenuStrip = BaseControl.ContextMenuStripNew(bt_Update_ContextMenuStrip_Opening);
            cbi_EquSelector.ContextMenuStrip = BaseControl.ContextMenuStripNew(cbi_EquSelector_ContextMenuStrip_Opening);
            bcl_EquSelector.ContextMenuStrip = BaseControl.ContextMenuStripNew(bcl_EquSelector_ContextMenuStrip_Opening);

            pog_ParamR.ContextMenuStrip_Opening += pog_ParamX_ContextMenuStrip_Opening;
            pog_ParamG.ContextMenuStrip_Opening += pog_ParamX_ContextMenuStrip_Opening;
            pog_ParamB.ContextMenuStrip_Opening += pog_ParamX_ContextMenuStrip_Opening;

            CalibrationEquationTypes = null;
            UpdateButtons();
            cbi_EquSelector_SelectedIndexChanged(cbi_EquSelector, EventArgs.Empty);
            UpdateData();
            ca_Param_UpdateControl();
            UpdateControl();
        }

        #region CalibrationEquationTypes
        NamedType[] CalibrationEquationTypes
        {
            get
            {
                return CalibrationEquationTypes_Default;
            }
            set
            {
                if (value.LengthSafe() == 0) value = CalibrationEquationTypes_Default;
                CalibrationEquationTypes_Default = value;
            }
        }
        event EventHandler CalibrationEquationTypesChanged
        {
            add { CalibrationEquationTypes_Default_Changed += value; }
            remove { CalibrationEquationTypes_Default_Changed -= value; }
        }
        #endregion
        #endregion

        #region Properties
        public BasicsWinCtrl.BitmapManaged BitmapManaged
        {
            get
            {
                return BitmapManaged_;
            }
            set
            {
                BitmapManaged_ = value;
            }
        }

        #region CalibrationEquation
        /// <summary>
        /// Current Calibration object.
        /// </summary>
        public CalibrationEquation CalibrationEquation
        {
            get
            {
                return CalibrationEquation_;
            }
            set
            {
                if (CalibrationEquationActive) return;
                CalibrationEquationActive = true;   // If true, CalibrationEquation_ Changed will not be invoked.
                try
                {
                    if (CalibrationEquation_ != null)
                    {
                        ExceptionInvoker_Remove(CalibrationEquation_);
                        CalibrationEquation_.CalibrationFunctionChanged -= CalibrationEquation_CalibrationFunctionChanged;
                    }
                    if (value == null)
                    {
                        value = CalibrationEquationTypeDefault.New() as CalibrationEquation;
                    }

                    CalibrationEquation_ = value;

                    if (CalibrationEquation_ != null)
                    {
                        ExceptionInvoker_Add(CalibrationEquation_);
                        CalibrationEquation_.CalibrationFunctionChanged += CalibrationEquation_CalibrationFunctionChanged;
                        cbi_EquSelector.SelectedIndex = -1;
                        if (CalibrationEquationTypes.IndexOfFirst(ntx => ntx.SameAsObject(value)) < 0) CalibrationEquationTypesAddNewDialog(value);
                        else
                        {
                            cbi_EquSelector_SelectedIndex = ((ComboBox)cbi_EquSelector).Items.ToArray<StringWithObject<Image>>().IndexOfFirst(swox => (swox.Tag as NamedType).SameAsObject(value));
                            if (cbi_EquSelector_SelectedIndex < 0) cbi_EquSelector_SelectedIndex = 0;
                            cbi_EquSelector.SelectedIndex = cbi_EquSelector_SelectedIndex;
                        }

                        CalibrationEquation_Correlate();
                    }
                    else
                    {
                        cbi_EquSelector_SelectedIndex = ((ComboBox)cbi_EquSelector).Items.ToArray<StringWithObject<Image>>().IndexOfFirst(swox => (swox.Tag as NamedType).Type == CalibrationEquationTypeDefault);
                        if (cbi_EquSelector_SelectedIndex < 0) cbi_EquSelector_SelectedIndex = 0;
                        cbi_EquSelector.SelectedIndex = cbi_EquSelector_SelectedIndex;
                    }

                    UpdateToolTip();

                    if (CalibrationEquationChanged != null) CalibrationEquationChanged(this, new EventArgs());
                }
                catch (Exception ex)
                {
                    ExceptionRequest("CalibrationFunctionEquationWinCtrl.CalibrationEquation_set: Exception assigning calibration data.", ex);
                }
                finally
                {
                    CalibrationEquationActive = false;
                }
            }
        }
        public virtual event System.EventHandler CalibrationEquationChanged;

        private bool CalibrationEquationTypesAddNewDialog(CalibrationEquation CalibrationEquationNew)
        {
            if ((CalibrationEquationTypes.IndexOfFirst(ntx => ntx.SameAsObject(CalibrationEquationNew)) >= 0) || (CalibrationEquationAddingMode == ItemAddingModes.ignore)) return true; // Already in list or adding ignored.
            NamedType nt_New = new NamedType(CalibrationEquationNew);
            if (CalibrationEquationIgnoreToAdd_Contains(nt_New)) return false; // Rejected

            bool assigned = false;
            Action Assign = () =>
            {
                CalibrationEquationIgnoreToAdd_Remove(nt_New);
                CalibrationEquationTypes = CalibrationEquationTypes.Append(nt_New);
                assigned = true;
            };

            if (CalibrationEquationAddingMode == ItemAddingModes.add)
            {
                Assign();
                return true;
            }

            bool knownname = CalibrationEquationTypes.IndexOfFirst(ntx => (ntx.DisplayName.CompareToSafe(nt_New.DisplayName) == 0)) >= 0;
            BasicsWinCtrl.InputMultiButtonDialog dlg = new BasicsWinCtrl.InputMultiButtonDialog(null, "Calibration '" + nt_New.DisplayName + "' is a new calibration type and does no exists in list of known calibrations." + (knownname ? "\nAnother calibration type has the same name!" : string.Empty) + "\n\n" + (knownname?"Replace":"Add new calibration")+" "+" '" + nt_New.DisplayName+"' " +(knownname?"entry in":"to") +" list?", "Add", "Always add", "Ignore", "Always ignore");
            dlg.Width *= 2;
            dlg.Text = (knownname ? "Replace" : "Add") + " Calibration type";
            dlg.InputMultiButtonWinCtrl.ButtonClick += delegate(object ss, EventArgs ee)
            {
                switch ((ss as System.Windows.Forms.Button).Text)
                {
                    case "Add": Assign(); break;
                    case "Always ignore": CalibrationEquationIgnoreToAdd_Add(nt_New); CalibrationEquationAddingMode = ItemAddingModes.ignore; break;
                    case "Always add": Assign(); CalibrationEquationAddingMode = ItemAddingModes.add; break;
                    case "Ignore": CalibrationEquationIgnoreToAdd_Add(nt_New); break;
                }
                dlg.Close();
            };
            dlg.CopyFrom(this);
            dlg.CenterToForm(Form.ActiveForm);
            dlg.Icon = ((object)CalibrationEquationNew).GetType().DisplayIcon();
            dlg.ShowDialog();
            return assigned;
        }

        public void CalibrationPointsAssign(ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints, bool[] CalibrationPointEnable, BasicsWinCtrl.BitmapManaged BitmapManaged, BasicsWinCtrl.BitmapRegionSelector[] Frames)
        {
            try
            {
                CalibrationStatisticsArgument = new CalibrationQualityTableWinCtrl.CalibrationStatisticsArguments { BitmapManaged = BitmapManaged, Frames = Frames, DoseSi = (CalibrationPoints != null) ? CalibrationPoints[CalibrationPointIndices.Target] : null, CalibrationFunction = null };
                this.CalibrationPointEnable = (ArrayReadOnlyScalar<bool>)CalibrationPointEnable;
                this.CalibrationPoints = CalibrationPoints;
            }
            catch (Exception ex)
            {
                ExceptionRequest(this.GetType().Name + ".Assign: Exception assigning data.", ex);
            }
        }

        bool CalibrationEquationIgnoreToAdd_Contains(CalibrationEquation CalibrationEquationNew)
        {
            NamedType nt_New = new NamedType(CalibrationEquationNew);
            return CalibrationEquationIgnoreToAdd_Contains(nt_New);
        }
        bool CalibrationEquationIgnoreToAdd_Contains(NamedType nt_New)
        {
            if (nt_New.InstantiationArgumentData != null) return CalibrationEquationIgnoreToAdd.Contains(nt_New.InstantiationArgumentData.InstantiationArgumentGuid);
            else return CalibrationEquationIgnoreToAdd.Contains(nt_New.Type.FullName);
        }
        void CalibrationEquationIgnoreToAdd_Add(CalibrationEquation CalibrationEquationNew)
        {
            NamedType nt_New = new NamedType(CalibrationEquationNew);
            CalibrationEquationIgnoreToAdd_Add(nt_New);
        }
        void CalibrationEquationIgnoreToAdd_Add(NamedType nt_New)
        {
            if (nt_New.InstantiationArgumentData != null) CalibrationEquationIgnoreToAdd.Add(nt_New.InstantiationArgumentData.InstantiationArgumentGuid);
            else CalibrationEquationIgnoreToAdd.Add(nt_New.Type.FullName);
            ProgressStatusRequest("Calibration function type '" + nt_New.DisplayName + "' added to ignore list.");
        }
        void CalibrationEquationIgnoreToAdd_Remove(CalibrationEquation CalibrationEquationNew)
        {
            NamedType nt_New = new NamedType(CalibrationEquationNew);
            CalibrationEquationIgnoreToAdd_Remove(nt_New);
        }
        void CalibrationEquationIgnoreToAdd_Remove(NamedType nt_New)
        {
            if (nt_New.InstantiationArgumentData != null) CalibrationEquationIgnoreToAdd.Remove(nt_New.InstantiationArgumentData.InstantiationArgumentGuid);
            else CalibrationEquationIgnoreToAdd.Remove(nt_New.Type.FullName);
        }

        bool CalibrationEquation_Correlate()
        {
            CalibrationModes cm = CalibrationMode;
            if (cm == CalibrationModes.AutoSelect) cm = CalibrationModeAutoSelect;
            switch (cm)
            {
                case CalibrationModes.SingleChannelNoWeight: return CalibrationEquation_CorrelateSingleChannel();
                case CalibrationModes.SingleChannelSeparatePixelTotalLeastSquare: return CalibrationEquation_CorrelateSingleChannelSeparatePixel(); 
                case CalibrationModes.MultiChannelNoWeight: return CalibrationEquation_CorrelateMultiChannel(); 
            }
            ExceptionRequest("Unmanged calibration mode = '" + cm.DisplayName() + "'.");
            return false;
        }
        bool CalibrationEquationActive = false;
        bool CalibrationEquation_CorrelateSingleChannelActive = false;
        bool CalibrationEquation_CorrelateSingleChannel()
        {
            if (CalibrationEquation_CorrelateSingleChannelActive || ReadOnly) return false;
            try
            {
                CalibrationEquation_CorrelateSingleChannelActive = true;
                ArrayOfAnyType<CalibrationPointIndices, double[]> cp = CalibrationPointsActive(CalibrationPoints, ~CalibrationPointEnable);
                if (cp != null && cp[CalibrationPointIndices.Target] != null && CalibrationEquation != null)
                {
                    if (cp[CalibrationPointIndices.Target].Length >= CalibrationEquation.CalibrationMinNumOfPoints)
                    {
                        try
                        {
                            CalibrationEquation_.Correlate(cp);
                            return true;

                        }
                        catch (System.Exception ex)
                        {
                            ExceptionRequest("CalibrationFunctionEquationWinCtrl.CalibrationEquation_CorrelateSingleChannel: Exception correlating calibration data.", ex);
                        }
                    }
                    else
                    {
                        ProgressStatusRequest("Number of calibration points = " + cp[CalibrationPointIndices.Target].Length + " is below required minimum of " + CalibrationEquation.CalibrationMinNumOfPoints + " to correlate data.");
                    }
                }
                // Cant, delete data
                if (CalibrationEquation != null) CalibrationEquation.CalibrationFunctionReset();
            }
            catch (Exception ex)
            {
                ExceptionRequest("CalibrationFunctionEquationWinCtrl.CalibrationEquation_CorrelateSingleChannel: Exception correlating calibtration data.", ex);
            }
            finally
            {
                CalibrationEquation_CorrelateSingleChannelActive = false;
            }
            return false;
        }

        #endregion

        #region CalibrationMode
        /// <summary>
        /// Selected mode for calibration
        /// </summary>
        public CalibrationModes CalibrationMode
        {
            get
            {
                return CalibrationMode_;
            }
            set
            {
                if (CalibrationMode_ == value) return;
                CalibrationMode_ = value;
                UpdateButtons();
                if (CalibrationEquation_Correlate())  { }
                if (CalibrationModeChanged != null) CalibrationModeChanged(this, new EventArgs());
            }
        }
        public event System.EventHandler CalibrationModeChanged;

        /// <summary>
        /// CalibrationMode that best represents the situation
        /// </summary>
        public CalibrationModes CalibrationModeAutoSelect
        {
            get
            {
                CalibrationModes[] cm = new CalibrationModes[] { CalibrationModes.SingleChannelSeparatePixelTotalLeastSquare }; // Sorted list, first=most comprehensive

                for (int i = 0; i < cm.Length; i++)
                {
                    if (CalibrationModeApplicable(cm[i])) return cm[i];
                }
                return CalibrationModes.SingleChannelNoWeight; // Most basic
            }
        }
        // True if mode can be used in the current calibration situation
        public bool CalibrationModeApplicable(CalibrationModes Mode)
        {
            switch (Mode)
            {
                case CalibrationModes.AutoSelect: return true;
                case CalibrationModes.SingleChannelNoWeight: return true;
                case CalibrationModes.SingleChannelSeparatePixelTotalLeastSquare: return (CalibrationEquation is CalibrationEquationWeightedBitmap);
                case CalibrationModes.MultiChannelNoWeight: return (CalibrationEquation is CalibrationEquationWeightedBitmap);
            }
            return false;
        }
        #endregion

        #region CalibrationPoints
        /// <summary>
        /// Calibration measurement points
        /// </summary>
        public virtual ArrayOfAnyType<CalibrationPointIndices, double[]> CalibrationPoints
        {
            get
            {
                return CalibrationPoints_;
            }
            private set
            {
                if (value == null) value = new ArrayOfAnyType<CalibrationPointIndices, double[]>();
                CalibrationPoints_ = value;
                CalibrationEquation_Correlate();
                if (CalibrationPointsChanged != null) CalibrationPointsChanged(this, new EventArgs());
            }
        }
        public virtual event System.EventHandler CalibrationPointsChanged;
        #endregion

        #region CalibrationPointEnable
        /// <summary>
        /// Flags to indicate active CalibrationPoints
        /// </summary>
        public ArrayReadOnlyScalar<bool> CalibrationPointEnable
        {
            get
            {
                return CalibrationPointEnable_;
            }
            private set
            {
                CalibrationPointEnable_ = (value != null) ? ~value : null;
            }
        }
        #endregion

        #region CalibrationFunction
        /// <summary>
        /// Conversion between dose and color channel values.
        /// UnitIdTarget is applied to all function parameter
        /// </summary>
        public CalibrationFunction CalibrationFunction
        {
            get
            {
                return CalibrationStatisticsArgument.CalibrationFunction;
            }
            protected set
            {
                CalibrationStatisticsArgument.CalibrationFunction = value;
                if (CalibrationFunctionChanged != null) CalibrationFunctionChanged(this, new EventArgs());
            }
        }

        public virtual event System.EventHandler CalibrationFunctionChanged;
        #endregion

        #region UnitIdTarget
        /// <summary>
        /// Target unit for Calibration convertion
        /// </summary>
        public Basics.IUnitId UnitIdTarget
        {
            get
            {
                return UnitIdTarget_;
            }
            set
            {
                if (UnitIdTarget_ == value) return;
                UnitIdTarget_ = value;
                if (CalibrationEquation_!=null) CalibrationEquation_.UnitIdTarget = UnitIdTarget_;
                if (UnitIdTargetChanged != null) UnitIdTargetChanged(this, new EventArgs());

            }
        }
        public event System.EventHandler UnitIdTargetChanged;
        #endregion

 

        #region ShowInvers
        public bool ShowInvers
        {
            get
            {
                return ShowInvers_;
            }
            set
            {
                if (ShowInvers_ == value) return;
                ShowInvers_ = value;
                UpdateButtons();
                UpdateData();
                if (ShowInversChanged != null) ShowInversChanged(this, new EventArgs());
            }
        }

        public event System.EventHandler ShowInversChanged;
        #endregion

        #region ShownColorChannels
        public ColorsRGB ShownColorChannels
        {
            get
            {
                return ShownColorChannels_;
            }
            set
            {
                if (!value.IsRegularRGB()) value = ColorsRGB.all;
                if (ShownColorChannels_ == value) return;
                ShownColorChannels_ = value;
                UpdateButtons();
                UpdateData();
                ca_Param_UpdateControl();
                if (ShownColorChannelsChanged != null) ShownColorChannelsChanged(this, new EventArgs());
            }
        }

        public event System.EventHandler ShownColorChannelsChanged;
        #endregion

        #region ShowParameters
        public bool ShowParameters
        {
            get
            {
                return ShowParameters_;
            }
            set
            {
                if (ShowParameters_ == value) return;
                ShowParameters_ = value;
                UpdateControls_AddRemove();
                UpdateControl();
                UpdateButtons();
                if (ShowParametersChanged != null) ShowParametersChanged(this, new EventArgs());
            }
        }

        public event System.EventHandler ShowParametersChanged;
        #endregion

        #region ReadOnly
        public bool ReadOnly
        {
            get
            {
                return ReadOnly_;
            }
            set
            {
                if (ReadOnly_ == value) return;
                ReadOnly_ = value;
                UpdateEnable();
                if (ReadOnlyChanged != null) ReadOnlyChanged(this, new EventArgs());
            }
        }
        public event System.EventHandler ReadOnlyChanged;
        #endregion

        #region CalibrationEquationAddingMode
        public ItemAddingModes CalibrationEquationAddingMode
        {
            get
            {
                return CalibrationEquationAddingMode_;
            }
            set
            {
                if (CalibrationEquationAddingMode_ == value) return;
                CalibrationEquationAddingMode_ = value;
                if (CalibrationEquationAddingModeChanged != null) CalibrationEquationAddingModeChanged(this, new EventArgs());
            }
        }
        public event System.EventHandler CalibrationEquationAddingModeChanged;
        #endregion

        #region HeightAllRowsVisibleEnforced
        public bool HeightAllRowsVisibleEnforced
        {
            get
            {
                return HeightAllRowsVisibleEnforced_;
            }
            set
            {
                if (value == HeightAllRowsVisibleEnforced_) return;
                HeightAllRowsVisibleEnforced_ = value;
                if (HeightAllRowsVisibleEnforced) UpdateControl();
                if (HeightAllRowsVisibleEnforcedChanged != null) HeightAllRowsVisibleEnforcedChanged(this, new EventArgs());
            }
        }
        public event System.EventHandler HeightAllRowsVisibleEnforcedChanged;
        #endregion

        #region BaseControl implementation
        public int HeightAllRowsVisible()
        {
            return bcl_EquSelector.Height + dY+HeightAllRowsVisibleParametersOnly();
        }
        int HeightAllRowsVisibleParametersOnly() // Keep as displayed
        {
            int hmin = Math.Max(this.MinimumSize.Height, 25);
            return ShowParameters ? Math.Max(pog_ParamR.HeightAllRowsVisible() + 5, hmin) : 0;
        }
        #endregion
        #endregion

        #region Update Controls """"""""""""""""""""""""""""""""""""""""""""""""""
        bool UpdateControlActive = false;
        /// <summary>
        /// Updates the control size properties and location of contained elements.
        /// </summary>
        private void UpdateControl(object sender, EventArgs e)
        {
            UpdateControl();
        }
        private void UpdateControl()
        {
            if (UpdateControlActive) return;
            try
            {
                UpdateControlActive = true;

                // Correct ItemDim for changed font
                IconSize isz = ComboBoxIconSize;
                Padding cbi_EquSelector_ImagePadding = this.cbi_EquSelector.ImagePadding;
                int itemh = Math.Max(BaseControl.Graphics.MeasureString("ABjp", this.cbi_EquSelector.Font).Height.ToInt(), isz.ToInt() + cbi_EquSelector_ImagePadding.Vertical);
                if (itemh != (this.cbi_EquSelector.ItemHeight))
                {
                    this.cbi_EquSelector.ItemHeight = itemh;
                    UpdateEquSelector();
                }
                // Reset LabelBus to charcter extensions
                int labh = Math.Max(this.bcl_EquSelector.LabelHeight(this.bcl_EquSelector.Label.Text), IconSize.ButtonSmall.ToInt());
                Size bsz = new Size(labh, labh).Inflate(BaseControl.ButtonImagePadding);
                bt_ShownParameters.Size = bsz;
                bt_Settings.Size = bsz;
                ca_Buttons.Size = new Size((bsz.Width + dX) * ca_Buttons.ClientControls.Length - dX, bsz.Height);

                bcl_EquSelector.Size = new Size(ClientRectangle.Width, cbi_EquSelector.Height+bsz.Height+bcl_EquSelector.LabelCounterWinCtrl_dY);

                int ytop = ClientRectangle.Top;

                if (ShowParameters)
                {
                    int cah = ClientRectangle.Height - (bcl_EquSelector.Height + dY);
                    if (HeightAllRowsVisibleEnforced) cah = Math.Min(cah,HeightAllRowsVisibleParametersOnly()); // Max Height
                    ca_Param.Size = new Size(ClientRectangle.Width, cah);
                    ca_Param.Location = new Point(0, 0);
                    ytop = ca_Param.Bottom + dY;
                }

                bcl_EquSelector.Location = new Point(ClientRectangle.Left, ytop);

                if (SizeAutoAdapt) this.Height = bcl_EquSelector.Bottom;
            }
            catch (Exception ex)
            {
                ExceptionRequest(this.GetType().Name + ".UpdateControl: Exception updating controls size and locations.", ex);
            }
            finally
            {
                UpdateControlActive = false;
            }
        }
        private void UpdateControls_AddRemove()
        {
            if (ShowParameters)
            {
                if (!Controls.Contains(ca_Param))
                {
                    ControlsAssociated_Remove(ca_Param);
                    Controls_Add(ca_Param);
                }
            }
            else
            {
                Controls_Remove(ca_Param);
                ControlsAssociated_Add(ca_Param);
            }
        }

        private void ca_Param_UpdateControl()
        {
            ArrayList pog = new ArrayList();
            if (ShownColorChannels_.Contains(ColorChannel.Red)) pog.Add(pog_ParamR);
            if (ShownColorChannels_.Contains(ColorChannel.Green)) pog.Add(pog_ParamG);
            if (ShownColorChannels_.Contains(ColorChannel.Blue)) pog.Add(pog_ParamB);
            ca_Param.ClientControls = pog.ToArray<Control>();
        }
        #endregion

        #region Update Data """"""""""""""""""""""""""""""""""""""""""""""""""
        bool UpdateDataActive = false;
        private void UpdateData(object sender, EventArgs e)
        {
            UpdateData();
        }
        public void UpdateData()
        {
            if (UpdateDataActive) return;
            try
            {
                if (ShowInvers)
                {
                    pog_ParamR.Label.Text = "Parameters 'Dose vs Red'";
                    pog_ParamG.Label.Text = "Parameters 'Dose vs Green'";
                    pog_ParamB.Label.Text = "Parameters 'Dose vs Blue'";
                }
                else
                {
                    pog_ParamR.Label.Text = "Parameters 'Red vs Dose'";
                    pog_ParamG.Label.Text = "Parameters 'Green vs Dose'";
                    pog_ParamB.Label.Text = "Parameters 'Blue vs Dose'";
                }

                CalibrationFunction f = CalibrationEquation != null ? CalibrationEquation.CalibrationFunction : null;

                if (f != null)
                {
                    if (ShowInvers)
                    {
                        pog_ParamR.Data = f.FromRed as IParameterizedObject;
                        pog_ParamG.Data = f.FromGreen as IParameterizedObject;
                        pog_ParamB.Data = f.FromBlue as IParameterizedObject;
                    }
                    else
                    {
                        pog_ParamR.Data = f.ToRed as IParameterizedObject;
                        pog_ParamG.Data = f.ToGreen as IParameterizedObject;
                        pog_ParamB.Data = f.ToBlue as IParameterizedObject;
                    }

                }
                else // Clear
                {
                    pog_ParamR.Data = null;
                    pog_ParamG.Data = null;
                    pog_ParamB.Data = null;
                }

                CalibrationFunction = f;
            }
            catch (Exception ex)
            {
                ExceptionRequest("CalibrationFunctionEquationWinCtrl.UpdateData: Exception assigning equation data.", ex);
                CalibrationFunction = new CalibrationFunction();
            }
            finally
            {
                UpdateDataActive = false;
            }
        }
        #endregion

        #region Update Buttons """"""""""""""""""""""""""""""""""""""""""""""""""
        private void UpdateButtons(object sender, EventArgs e)
        {
            UpdateButtons();
        }
        private void UpdateButtons()
        {
            InvokeSmart(delegate(object ss, EventArgs ee)
                {
                    if (ShowParameters)
                    {
                        bt_ShownParameters.Images[false] = ShownColorChannels.ToBitmap(ComboBoxIconSize);
                        bt_ShownParameters.Images[true] = ShownColorChannels.ToBitmap(ComboBoxIconSize).TransformSaturation(0.7F);
                        bt_ShownParameters.ToolTip_Caption = "Color channels for that the equation parameters are shown\nSelected: " + ShownColorChannels.DisplayName() + "\nFunctions: " + "Color vs Dose".If(!ShowInvers) + "Dose vs Color".If(ShowInvers) + "\nClick to select color channels and parameter type.";
                    }
                    else
                    {
                        bt_ShownParameters.Images[false] = ColorsRGB.all.ToBitmap(ComboBoxIconSize).TransformSaturation(0.1F);
                        bt_ShownParameters.Images[true] = ColorsRGB.all.ToBitmap(ComboBoxIconSize).TransformSaturation(0.0F);
                        bt_ShownParameters.ToolTip_Caption = "Show equation parameters of the color channels\nSelected: Hide parameter\nClick to select whether equation parameters of the color channels are shown.";
                    }
                    bt_ShownParameters.Invalidate();
                    

                    bt_Settings.Image = Icons.PreDef.CalibrationEquationQuadratic.ToBitmap(ToolStripMenuItemIconSize).Overlay(Icons.PreDef.Settings2.ToBitmap(ToolStripMenuItemIconSize), 0.8F, System.Drawing.ContentAlignment.MiddleCenter);
                    bt_Settings.ToolTip_Caption = "Calibration function type management\nClick to assign calibration function types.";
                    bt_Settings.Invalidate();

                    bt_Update.Image = Icons.PreDef.New1Blue.ToBitmap(ComboBoxItemIconSize);
                    bt_Update.ToolTip_Caption = "Update calibration now";

                    bt_CalibrationMode.Image = CalibrationMode.ToIconBitmap(ToolStripBarIconSize);
                    bt_CalibrationMode.ToolTip_Caption = "Calibration mode\nClick to select calibration mode.\n\nSelected: " + CalibrationMode.DisplayName() + "\n  " + CalibrationMode.Description() ;

                    bcl_EquSelector.Text = txt_EquSelector_Label+" ("+CalibrationMode.DisplayName()+")";
                }
            );
        }
        #endregion

        #region Update EquSelector """"""""""""""""""""""""""""""""""""""""""""""""""
        private bool UpdateEquSelectorActive = false;

        private void UpdateEquSelector()
        {
            if (UpdateEquSelectorActive) return;
            try
            {
                UpdateEquSelectorActive = true;
                // Update content of dropdown list
                IconSize isz = new Size(cbi_EquSelector.ItemHeight,cbi_EquSelector.ItemHeight).ToIconSize();
                System.Type ceqt_def = CalibrationEquationTypeDefault;
                int ceqt_def_ind = -1;
                cbi_EquSelector.Items.Clear();
                for (int i = 0; i < CalibrationEquationTypes.Length; i++)
                {
                    cbi_EquSelector.Items.Add(new StringWithObject<Image>(CalibrationEquationTypes[i].DisplayName, CalibrationEquationTypes[i].Type.DisplayIcon().ToBitmap(isz)) { Tag = CalibrationEquationTypes[i] });
                    if (CalibrationEquationTypes[i].SameAsObject(CalibrationEquation)) ceqt_def_ind = cbi_EquSelector.Items.Count - 1;
                }
                if (CalibrationEquation == null && CalibrationEquationTypes.Length != 0) ceqt_def_ind = 0;
                cbi_EquSelector_SelectedIndex = ceqt_def_ind;
            }
            catch (Exception ex)
            {
                ExceptionRequest(this.GetType().Name + ".UpdateEquSelector: Exception updatimg selector data.", ex);
            }
            finally
            {
                UpdateEquSelectorActive = false;
            }
        }
        private void UpdateCalibrationEquationFromSelectedIndex()
        {
            int sel = cbi_EquSelector_SelectedIndex;
            if (sel < 0) return;

            string CalibrationEquationName = cbi_EquSelector.Items[sel].ToString();
            NamedType nt = CalibrationEquationTypes.First(ntx => (ntx.DisplayName == CalibrationEquationName));
            this.CalibrationEquation = nt.New() as CalibrationEquation;
        }
        private void UpdateToolTip()
        {
            int sel = cbi_EquSelector_SelectedIndex;
            if (sel < 0)
            {
                bcl_EquSelector.ToolTip_Caption = "N/A";
                return;
            }

            string CalibrationEquationName = cbi_EquSelector.Items[sel].ToString();
            NamedType nt = CalibrationEquationTypes.First(ntx => (ntx.DisplayName == CalibrationEquationName));

            string desc = nt.Type.Description();
            CalibrationFunction f = CalibrationFunction;
            IUnitCast iuc = UnitSystem[UnitIdTarget].Standard;
            bcl_EquSelector.ToolTip_Caption = "Equation used to correlate calibration data." +
                "\nAll model equations are invertible over the fitting range, i.e. both functions 'Color channel vs Dose' and 'Dose vs Color channel' are available." +
                "\nAll model equations are differentiable, i.e. changes in dose are continous and smooth" +
                "\nThe color channels Red, Green and Blue are fitted seperately." +
                "\n\nSelected: " + CalibrationEquationName +
                "\nRange: "+ (f.IsNotNullAndValid() ? "\n  R=" + (f.ToRed != null ? f.ToRed.Range.ToStringConverter(iuc) : "N/A") + "\n  G=" + (f.ToGreen != null ? f.ToGreen.Range.ToStringConverter(iuc) : "N/A") + "\n  B=" + (f.ToBlue != null ? f.ToBlue.Range.ToStringConverter(iuc) : "N/A") : "N/A") + ("\n" + desc).If(desc.Trim().Length>0);
        }
        #endregion

        #region UpdateEnable """"""""""""""""""""""""""""""""""""""""""""""""""
        private void UpdateEnable()
        {
            cbi_EquSelector.Enabled = this.Enabled && !ReadOnly;
        }
        private void UpdateEnable(object ss, EventArgs ee)
        {
            UpdateEnable();
        }
        #endregion

        #region cbi_EquSelector_SelectedIndex: Raplaced by cbi_EquSelector.SelectedIndex
        bool cbi_EquSelector_SelectedIndex_Active = false;
        private int cbi_EquSelector_SelectedIndex
        {
            get
            {
                return cbi_EquSelector.SelectedIndex;
            }
            set
            {
                if ((cbi_EquSelector.SelectedIndex == value) || cbi_EquSelector_SelectedIndex_Active) return;
                try
                {
                    cbi_EquSelector_SelectedIndex_Active = true;
                    cbi_EquSelector.SelectedIndex = value;
                }
                finally
                {
                    cbi_EquSelector_SelectedIndex_Active = false;
                }
            }
        }
        #endregion
        #region MenuItem functions 

        #region ShownParameters
        public int AddMenuItem_ShownParameters(System.Windows.Forms.ToolStripItemCollection tsic, int pos)
        {
            int tsic_cnt = tsic.Count;

            pos = Math.Max(0, Math.Min(tsic_cnt, pos));

            if (ShowParameters)
            {
                ColorsRGB[] cols = new ColorsRGB[] { BasicsWinCtrl.ColorsRGB.all, BasicsWinCtrl.ColorsRGB.red, BasicsWinCtrl.ColorsRGB.green, BasicsWinCtrl.ColorsRGB.blue, BasicsWinCtrl.ColorsRGB.redgreen, BasicsWinCtrl.ColorsRGB.redblue, BasicsWinCtrl.ColorsRGB.greenblue }; // Sorted

                tsic.Insert(pos++, BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(ShownColorChannels.ToIcon().ToBitmap(ToolStripMenuItemIconSize), ShownColorChannels.DisplayName(), cols.Convert(cx => (BaseControl.ToolStripMenuItemNew(cx.ToIcon().ToBitmap(BaseControl.ToolStripMenuItemIconSize), cx.DisplayName(), new System.EventHandler((object sss, System.EventArgs eee) => this.ShownColorChannels = cx), (cx == ShownColorChannels))))));

                tsic.SeparatorAdd(pos++);

                tsic.Insert(pos++, BasicsWinCtrl.BaseControl.ToolStripMenuItemNew("Dose vs Color", new System.EventHandler((object sss, System.EventArgs eee) => this.ShowInvers = !this.ShowInvers), ShowInvers));
            }

            AddMenuItem_ShowParameters(tsic, pos++);

            return tsic.Count - tsic_cnt;
        }
        #endregion

        #region ShowParameters
        public int AddMenuItem_ShowParameters(System.Windows.Forms.ToolStripItemCollection tsic, int pos)
        {
            int tsic_cnt = tsic.Count;

            pos = Math.Max(0, Math.Min(tsic_cnt, pos));

            tsic.Insert(pos++, BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Table.ToBitmap(ToolStripBarIconSize).Overlay(Resources.Icons.PreDef.OverlayColorDotsInLine.ToBitmap(ToolStripBarIconSize)), "Show calibration function parameters", new System.EventHandler((object sss, System.EventArgs eee) => this.ShowParameters = !this.ShowParameters), ShowParameters));

            tsic.Insert(pos++, BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DocDouble.ToBitmap(ToolStripBarIconSize), "Copy calibration function parameters",

                                 delegate(object sss, System.EventArgs eee)
                                 {
                                     if (CalibrationFunction.IsNotNullAndValid())
                                     {
                                         Clipboard.SetDataObject("To Red: " + CalibrationFunction.ToRed.GetType().DisplayName() + "\n"+ BasicsWinCtrl.DataGridWinCtrl.CsvFromDataTable((CalibrationFunction.ToRed as IParameterizedObject).ToDataTable())
                                             + "\nFrom Red: " + CalibrationFunction.FromRed.GetType().DisplayName() + "\n" + BasicsWinCtrl.DataGridWinCtrl.CsvFromDataTable((CalibrationFunction.FromRed as IParameterizedObject).ToDataTable())
                                             + "\n\nTo Green: " + CalibrationFunction.ToGreen.GetType().DisplayName() + "\n"+ BasicsWinCtrl.DataGridWinCtrl.CsvFromDataTable((CalibrationFunction.ToGreen as IParameterizedObject).ToDataTable())
                                             + "\nFrom Green: " + CalibrationFunction.FromGreen.GetType().DisplayName() + "\n" + BasicsWinCtrl.DataGridWinCtrl.CsvFromDataTable((CalibrationFunction.FromGreen as IParameterizedObject).ToDataTable())
                                             + "\n\nTo Blue: " + CalibrationFunction.ToBlue.GetType().DisplayName() + "\n" + BasicsWinCtrl.DataGridWinCtrl.CsvFromDataTable((CalibrationFunction.ToBlue as IParameterizedObject).ToDataTable())
                                             + "\nFrom Blue: " + CalibrationFunction.FromBlue.GetType().DisplayName() + "\n" + BasicsWinCtrl.DataGridWinCtrl.CsvFromDataTable((CalibrationFunction.FromBlue as IParameterizedObject).ToDataTable()), true);
                                     }
                                     else ExceptionRequest("Calibration function is not valid, unable to copy parameters.");
                                 }));
            return tsic.Count - tsic_cnt;
        }
        #endregion

        #region CalibrationMode
        public int AddMenuItem_CalibrationMode(System.Windows.Forms.ToolStripItemCollection tsic, int pos, bool ExpandItems)
        {
            int tsic_cnt = tsic.Count;

            pos = Math.Max(0, Math.Min(tsic_cnt, pos));

            CalibrationModes[] ccm = new CalibrationModes[] { CalibrationModes.AutoSelect, CalibrationModes.SingleChannelNoWeight, CalibrationModes.SingleChannelSeparatePixelTotalLeastSquare }; // Sorted

            System.Drawing.Bitmap cm_bmp = CalibrationMode.ToIconBitmap(ToolStripBarIconSize);
            string cm_txt = "Calibration mode";
            ToolStripMenuItem cm = BaseControl.ToolStripMenuItemNew(cm_bmp, cm_txt, ccm.Convert(cmx => BaseControl.ToolStripMenuItemNew(cmx.ToIconBitmap(ToolStripBarIconSize), cmx.DisplayName().CapitalizeFirst(), new System.EventHandler((object sss, System.EventArgs eee) => CalibrationMode = cmx), CalibrationMode == cmx, !CalibrationModeDisableIfNotApplicable || CalibrationModeApplicable(cmx), cmx.Description())).ToArray());

            cm.DropDownItems.SeparatorAdd();

            cm.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Disable non-applicable modes", new System.EventHandler((object ss, System.EventArgs ee) => CalibrationModeDisableIfNotApplicable = !CalibrationModeDisableIfNotApplicable), CalibrationModeDisableIfNotApplicable));

            if (ExpandItems) tsic.InsertRange(pos, cm.DropDownItems.RemoveAll());
            else tsic.Insert(pos, cm);
            return tsic.Count - tsic_cnt;
        }
        #endregion
        #endregion

        #region Menu functions 

        #region bcl_EquSelector
        private void bcl_EquSelector_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();
            AddMenuItem_ShowParameters(tsic, 0);
            e.Cancel = (tsic.Count == 0);
        }
        #endregion

        #region bt_ShownParameters
        private void bt_ShownParameters_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();

            AddMenuItem_ShownParameters(tsic, 0);

            e.Cancel = (tsic.Count == 0);
        }
        #endregion

        #region bt_Settings
        private void bt_Settings_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();

            ITreatmentCaseRef ptc = this.FindParentOfType<ITreatmentCaseRef>();
            TreatmentObject_FilmCalibration tof = ptc != null ? ptc.TreatmentCase.SelectedTreatmentObject as TreatmentObject_FilmCalibration : null;
            if (ptc == null) ExceptionRequest("CalibrationFunctionEquationWinCtrl.bt_Settings_ContextMenuStrip_Opening: Unable to find ITreatmentCaseRef parent, unable to provide export items.");
            else if (tof != null)
            {
                tsic.AddRange(tof.ToolStripMenuItem_SaveFixedCalibration());
                tsic.SeparatorAdd();
            }

            tsic.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.CalibrationEquationQuadratic.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.Settings2.ToBitmap(ToolStripMenuItemIconSize), 0.7F, System.Drawing.ContentAlignment.MiddleCenter), "Calibration function type management", (sss, eee) => TypeDialogEdit(this)));

            tsic.SeparatorAdd();

            if (tof != null)
            {                
                tsic.AddRange(tof.ToolStripMenuItem_AddAsUniversalCalibration());

                tsic.AddRange(tof.ToolStripMenuItem_AddCalibrationAsColorMap());
              }
            int sel = cbi_EquSelector_SelectedIndex;
            if (sel >= 0)
            {
                string CalibrationEquationName = cbi_EquSelector.Items[sel].ToString();
                NamedType nt_Edit = CalibrationEquationTypes.First(ntx => (ntx.DisplayName == CalibrationEquationName));

                tsic.Add(BaseControl.ToolStripMenuItemNew(nt_Edit.Type.DisplayIcon().ToBitmap(ToolStripMenuItemIconSize), "Edit calibration function name", delegate(object ss, EventArgs ee)
                    {
                        InputDialog dlg = TreatmentObject_FilmCalibration.CalibrationFunctionNameDialog(nt_Edit);
                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            UserInterfaceItem uii = (dlg.InputWinCtrl.ClientControl as UserInterfaceItemWinCtrl).UserInterfaceItem;
                            string nt_Edit_Name = uii.Name;
                            bool replace = false;
                            NamedType[] nts = CalibrationEquationTypes;
                            if (nts.Remove(nt_Edit).IndexOfFirst(ntx => (nt_Edit_Name.CompareTo(ntx.DisplayName) == 0)) >= 0)
                            {
                                DialogResult ovr = MessageBox.Show("Calibration type with name '" + nt_Edit_Name + "' already exists in list.\nOverride  '" + nt_Edit_Name + "'?", "Override Calibration type", System.Windows.Forms.MessageBoxButtons.YesNo);
                                if (ovr != DialogResult.Yes) return;
                                CalibrationEquationTypes = nts.Remove(ntx => (!nt_Edit.Equals(ntx) && (nt_Edit_Name.CompareToSafe(ntx.DisplayName) == 0)));
                                replace = true;
                            }
                            nt_Edit.CopyFrom(uii);
                            UpdateEquSelector();
                            ProgressStatusRequest("Calibration function type '" + uii.Name + "' edited" + (replace ? " and replaced" : string.Empty) + ".");
                        }
                    }, false, true, "Edit name and description of the selected calibration function.\nSelected: " + nt_Edit.DisplayName + "\nDescription: " + nt_Edit.Description));
            }

            if ((CalibrationEquation != null) && (CalibrationEquationTypes.IndexOfFirst(ntx => ntx.SameAsObject(CalibrationEquation))<0))
            {
                tsic.Add(BaseControl.ToolStripMenuItemNew(((object)CalibrationEquation).GetType().DisplayIcon().ToBitmap(ToolStripBarIconSize).Overlay(Icons.PreDef.OverlayPlus.ToBitmap(ToolStripBarIconSize)), "Add '" + CalibrationEquation.Name + "'", (ss, ee) =>CalibrationEquationTypesAddNewDialog(CalibrationEquation), false, true, "'"+CalibrationEquation.Name+"' is not yet added to the list of known calibration function,\nso that this type of function can be used for other calibrations\nClick to add calibration function."));
            }

            ToolStripMenuItem tsmi_add = BaseControl.ToolStripMenuItemNew(CalibrationEquationAddingMode.ToIconBitmap(ToolStripMenuItemIconSize), "Add unknown calibration functions types");
            tsmi_add.ToolTipText = "Mode how to add new functions if the list of known calibration functions does not include the currently used calibration function.\n\nSelected: " + CalibrationEquationAddingMode.DisplayName();
            tsic.Add(tsmi_add);
            ((Enum.GetValues(typeof(ItemAddingModes)) as ItemAddingModes[]).Convert(iamx => BaseControl.ToolStripMenuItemNew(iamx.ToIconBitmap(ToolStripMenuItemIconSize), iamx.DisplayName().CapitalizeFirst(), new System.EventHandler((object ss, System.EventArgs ee) => CalibrationEquationAddingMode = iamx), CalibrationEquationAddingMode == iamx, true, iamx.Description()))).AddTo(tsmi_add);

            tsic.SeparatorAdd();

            tsic.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Undo.ToBitmap(ToolStripMenuItemIconSize), "Reset calibration function list to default", (ss, ee) => CalibrationEquationTypes_Default = CalibrationEquationTypes_DefaultDefault, false, ! CalibrationEquationTypes_Default.SameAs(CalibrationEquationTypes_DefaultDefault)));

            NamedType[] CalibrationEquationTypes_Universal = CalibrationEquationTypes_Default.Filter(ntx => ((ntx.InstantiationArgumentData != null) && CalibrationEquationTypes_DefaultDefault.IndexOf(ntx) < 0));
            if (CalibrationEquationTypes_Universal.Length != 0) tsic.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.CalibrationEquationScaledCompositeGeneral.ToBitmap(ToolStripMenuItemIconSize).TransformSaturation(0.0F).Overlay(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize)), "Remove universal calibration functions from list (" + (CalibrationEquationTypes_Universal.Length != 0 ? CalibrationEquationTypes_Universal.Length.ToString() : "none") + ")", (ss, ee) => CalibrationEquationTypes_Default = CalibrationEquationTypes_Default.Remove(CalibrationEquationTypes_Universal)));

            tsic.SeparatorAdd();

            tsic.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.CalibrationEquationWithPoints.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.Radiation.ToBitmap(ToolStripMenuItemIconSize), 0.5F, ContentAlignment.BottomLeft), "Dose sequence calculator", (ss, ee) =>
                {
                    FilmQaWinCtrl.CalibrationDoseSequenceDialog dlg = FilmQaWinCtrl.CalibrationDoseSequenceDialog.Dialog(this);
                    dlg.ShowDialog();
                }
                ));
            e.Cancel = tsic.Count == 0;
        }
        #endregion

        #region bt_CalibrationMode
        private void bt_CalibrationMode_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();

            AddMenuItem_CalibrationMode(tsic, tsic.Count, true);

            e.Cancel = (tsic.Count == 0);
        }
        #endregion

        #region bt_Update
        private void bt_Update_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();

            e.Cancel = (tsic.Count == 0);
        }
        #endregion

        #region pog_ParamX
        private void pog_ParamX_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            if (ContextMenuStrip_Parameter_Opening != null) ContextMenuStrip_Parameter_Opening(sender, e);
        }
        #endregion

        #region cbi_EquSelector
        public CancelEventHandler ContextMenuStrip_Opening; 
        private void cbi_EquSelector_ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
            tsic.Clear();

            AddMenuItem_ShowParameters(tsic, 0);

            if (ContextMenuStrip_Opening != null) ContextMenuStrip_Opening(sender, e);
        }
        #endregion

        #endregion

        #region Button events """"""""""""""""""""""""""""""""""""""""""""""""""
        public System.ComponentModel.CancelEventHandler ContextMenuStrip_Parameter_Opening;

        #region bt_ShownParameters
        private void bt_ShownParameters_Click(object sender, EventArgs e)
        {
            bt_ShownParameters.ContextMenuStrip.Show(System.Windows.Forms.Control.MousePosition.Add(BaseControl.ContextMenuStripOffset));
        }
        #endregion

        #region bt_Settings
        private void bt_Settings_Click(object sender, EventArgs e)
        {
            bt_Settings.ContextMenuStrip.Show(System.Windows.Forms.Control.MousePosition.Add(BaseControl.ContextMenuStripOffset));
        }
        #endregion

        #region bt_Update
        private void bt_Update_Click(object sender, EventArgs e)
        {
            if (CalibrationEquation_Correlate()) ProgressStatusRequest("Calibration data correlated.");
        }
        #endregion

        #region bt_CalibrationMode
        private void bt_CalibrationMode_Click(object sender, EventArgs e)
        {
            bt_CalibrationMode.ContextMenuStrip.Show(System.Windows.Forms.Control.MousePosition.Add(BaseControl.ContextMenuStripOffset));
        }
        #endregion
        #endregion

        #region Label and EquSelector events """"""""""""""""""""""""""""""""""""""""""""""""""
        private void cbi_EquSelector_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!cbi_EquSelector_SelectedIndex_Active && !CalibrationEquationActive) UpdateCalibrationEquationFromSelectedIndex();
            UpdateToolTip();
        }
        #endregion

        #region CalibrationEquation events """"""""""""""""""""""""""""""""""""""""""""""""""
        private void CalibrationEquation_CalibrationFunctionChanged(object sender, EventArgs e)
        {
            UpdateData();
        }
        #endregion

        #region CalibrationEquationTypes events """"""""""""""""""""""""""""""""""""""""""""""""""
        private void this_CalibrationEquationTypesChanged (object sender, EventArgs e)
        {
            UpdateEquSelector();
        }
        #endregion

        #region Restricted helper functions
        private BasicsWinCtrl.BitmapRegionSelector[] FramesCalibration
        {
            get
            {
                if (BitmapManaged.IsNullOrEmpty()) return null;
                return BitmapManaged.Frames.Filter(brsx => brsx.Enabled && (brsx.RegionType == BasicsWinCtrl.BitmapRegionSelector.RegionTypes.Calibration));
            }
        }
        private bool CalibrationEquation_CorrelateMultiChannelActive = false;

        private bool CalibrationEquation_CorrelateMultiChannel()
        {
            if (CalibrationEquation_CorrelateMultiChannelActive || ReadOnly) return false;
            try
            {
                CalibrationEquation_CorrelateMultiChannelActive = true;
                ArrayOfAnyType<CalibrationPointIndices, double[]> cp = CalibrationPointsActive(CalibrationPoints, ~CalibrationPointEnable);
                BasicsWinCtrl.BitmapRegionSelector[] brs = FramesCalibration;
                CalibrationEquation cal = ((IRecurSerializable)this.CalibrationEquation).Clone() as CalibrationEquation;

                if (cp != null && cp[CalibrationPointIndices.Target] != null && cal != null && brs != null)
                {
                    if (cp[CalibrationPointIndices.Target].Length >= cal.CalibrationMinNumOfPoints)
                    {
                        try
                        {
                            if (!cal.CalibrationFunction.IsNotNullAndValid()) cal.Correlate(cp); // Initial values given by simple least squares. Needed for convergece of iterative 2-channel approach.

                            CalibrationFunction calmultichannel = null;
                            BitmapColorMap colormap = null;

                            {
                                double[] mval = brs.Convert(brsx => brsx.UnitValue);
                                IBitmapF mbmp = BitmapManaged.BitmapF;
                                Rectangle mrec = BitmapManaged.Rectangle;
                                IBitmapF[] mfrm = brs.Convert(brsx => mbmp.Crop(brsx.Frame.ToRectangle().Restrict(mrec)));
                                bool[][,] mpix = brs.Convert(brsx =>
                                {
                                    Rectangle rec = brsx.Frame.ToRectangle();
                                    bool[,] pix = new bool[rec.Width, rec.Height];
                                    if (brsx.Shape.IsRectangular()) pix.AssignConst(true); else Basics.ClassExtensions.Assign(pix, (xx, yy) => brsx.InSelector(xx, yy, rec));
                                    return pix;
                                });

                                int cnt = 0;
                                while (true)
                                {
                                    calmultichannel = cal.CalibrationFunction;
                                    colormap = new BitmapColorMapFromCalibrationFunction_TripleChannelDensity(calmultichannel);
                                    ColorCorrectedStatistics[] ccs = ColorToColorCorrectedStatistics(colormap, calmultichannel, mval, mfrm, mpix);
                                    ArrayOfAnyType<CalibrationPointIndices, double[]> precor = CalibrationPointsFromColorCorrectedStatistics(ccs);
                                    cal.Correlate(precor);
                                    cnt++;
                                    if (cnt > 1) // termination condition
                                    {
                                        ((IRecurSerializable)CalibrationEquation).CopyFrom(cal); // Assign final result
                                        return true;
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            ExceptionRequest(this.GetType().Name + ".CalibrationEquation_CorrelateMultiChannel: Exception correlating calibration data.", ex);
                        }
                    }
                    else
                    {
                        ProgressStatusRequest("Number of calibration points = " + cp[CalibrationPointIndices.Target].Length + " is below required minimum of " + cal.CalibrationMinNumOfPoints + " to correlate data.");
                    }
                }
                if (cal != null) cal.CalibrationFunctionReset();  // Cant, delete data
            }
            catch (Exception ex)
            {
                ExceptionRequest("CalibrationFunctionEquationWinCtrl.CalibrationEquation_CorrelateMultiChannel: Exception correlating calibtration data.", ex);
            }
            finally
            {
                CalibrationEquation_CorrelateMultiChannelActive = false;
            }
            return false;
        }

        private bool CalibrationEquation_CorrelateSingleChannelSeparatePixelActive = false;
        private bool CalibrationEquation_CorrelateSingleChannelSeparatePixel()
        {
            if (CalibrationEquation_CorrelateSingleChannelSeparatePixelActive) return false;
            CalibrationEquation_CorrelateSingleChannelSeparatePixelActive = true;
            try
            {
                BasicsWinCtrl.BitmapRegionSelector[] brs = FramesCalibration;
                CalibrationEquationWeightedBitmap cal = this.CalibrationEquation as CalibrationEquationWeightedBitmap;
                ArrayOfAnyType<CalibrationPointIndices, double[]> cp = CalibrationPointsActive(CalibrationPoints, ~CalibrationPointEnable);
                if (cp != null && cp[CalibrationPointIndices.Target] != null && cal != null && brs != null)
                {
                    double[] mval = brs.Convert(brsx => brsx.UnitValue);
                    IBitmapF mbmp = BitmapManaged.BitmapF;
                    Rectangle mrec = BitmapManaged.Rectangle;
                    IBitmapF[] mfrm = brs.Convert(brsx => mbmp.Crop(brsx.Frame.ToRectangle().Restrict(mrec)));
                    bool[][,] mpix = brs.Convert(brsx =>
                    {
                        Rectangle rec = brsx.Frame.ToRectangle();
                        bool[,] pix = null;
                        if (!brsx.Shape.IsRectangular())
                        {
                            pix = new bool[rec.Width, rec.Height];
                            Basics.ClassExtensions.Assign(pix, (xx, yy) => brsx.InSelector(xx, yy, rec));
                        }
                        return pix;
                    });
                    double[] weight = cp[CalibrationPointIndices.Weight];
                    if ((weight != null) && (weight.Length != mval.Length))
                    {
                        // should not be reached
                    }
                    weight = null; // Ignore weight in this mode

                    if (mval.Length >= cal.CalibrationMinNumOfPoints)
                    {
                        try
                        {
                            cal.Correlate(mval, mfrm, mpix, weight);
                                return true;
                        }
                        catch (System.Exception ex)
                        {
                            ExceptionRequest(this.GetType().Name + ".CalibrationEquation_CorrelateSingleChannelSeparatePixel: Exception correlating calibration data.", ex);
                        }
                    }
                    else
                    {
                        ProgressStatusRequest("Number of calibration points = " + mval.Length + " is below required minimum of " + cal.CalibrationMinNumOfPoints + " to correlate data.");
                    }
                }
                // Cant, delete data
                if (cal != null) cal.CalibrationFunctionReset();
            }
            finally
            {
                CalibrationEquation_CorrelateSingleChannelSeparatePixelActive = false;
            }

            return false;
        }
        #endregion
    }
}
