/*
 * Fuses two images picked from the set, channel by channel, and shows the result. The constructor
 * builds a bar with an A picker, an operation picker, a B picker and a weight box. A change in any
 * of them, or a new image set, calls UpdateResult, which looks up the picked images and passes
 * them to the static Combine. Combine reads both images as range-scaled float quantities, resizes
 * B to A's size when the sizes differ, applies the operation to each channel, and gives each
 * output channel a range from its finite minimum and maximum. While Pause is set, updates are
 * skipped; clearing it recomputes once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Image fusion: combines two images of the set pixel by pixel (sum, difference, ratio or
  /// weighted mean of their quantities in the image infos' ranges) and shows the result, which
  /// takes the first image's size and range.
  /// </summary>
  public class BitmapManagedArithmeticWinCtrl : BaseControlBitmapManagedArrayRef, IPausable, IRecurSerializable
  {
    /// <summary>
    /// WeightedMean is 0, so it is the first entry in cb_Operation and the fallback when nothing is
    /// selected; the value is serialized as an int.
    /// </summary>
    public enum Operations { WeightedMean = 0, Sum, Difference, Ratio }

    private readonly ComboBox cb_A = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly ComboBox cb_B = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly ComboBox cb_Operation = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    /// <summary>
    /// Weight of A in WeightedMean, and B gets 1 minus it; SetObjectData clamps restored values to
    /// this 0..1 range.
    /// </summary>
    private readonly NumericUpDown nu_Weight = new NumericUpDown { Minimum = 0, Maximum = 1, DecimalPlaces = 2, Increment = 0.05m, Value = 0.5m, Width = 60 };
    private readonly ImageWinCtrl View = new ImageWinCtrl { Dock = DockStyle.Fill, AutoFitMode = BitmapManagedTool_AutoFitModes.Fit };

    public BitmapManagedArithmeticWinCtrl()
    {
      FlowLayoutPanel Bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30 };
      Bar.Controls.AddRange(new Control[] { cb_A, cb_Operation, cb_B, nu_Weight });
      foreach (Operations o in Enum.GetValues(typeof(Operations))) cb_Operation.Items.Add(o);
      cb_Operation.SelectedIndex = 0;
      Controls.Add(View);
      Controls.Add(Bar);
      EventHandler U = (s, e) => UpdateResult();
      // The handlers are attached only after the initial operation is selected, so building the
      // control computes nothing.
      cb_A.SelectedIndexChanged += U; cb_B.SelectedIndexChanged += U; cb_Operation.SelectedIndexChanged += U; nu_Weight.ValueChanged += U;
      BitmapManagedArrayChange += (s, e) =>
      {
        foreach (ComboBox c in new[] { cb_A, cb_B })
        {
          c.Items.Clear();
          // Null slots are listed as "empty" rather than skipped, so a combo index always equals
          // the array position that UpdateResult reads.
          foreach (BitmapManaged b in ~BitmapManagedArray) c.Items.Add(b != null ? b.Name : "empty");
        }
        if (cb_A.Items.Count > 0) cb_A.SelectedIndex = 0;
        // B defaults to the second image when there is one, so the first view combines two
        // different images.
        if (cb_B.Items.Count > 1) cb_B.SelectedIndex = 1; else if (cb_B.Items.Count > 0) cb_B.SelectedIndex = 0;
        // This explicit call covers an empty set, where no selection is made and so no change
        // event fires.
        UpdateResult();
      };
    }

    /// <summary>The fused image of the last update, null if there is none.</summary>
    public BitmapManaged Result { get; private set; }

    public Operations Operation
    {
      get { return cb_Operation.SelectedItem is Operations ? (Operations)cb_Operation.SelectedItem : Operations.WeightedMean; }
      set { cb_Operation.SelectedItem = value; }
    }

    /// <summary>The pixel by pixel combination of the quantities of A and B, in A's range (B resampled to A's size).</summary>
    public static BitmapManaged Combine(BitmapManaged A, BitmapManaged B, Operations Operation, double WeightA)
    {
      if (A.IsNullOrEmpty() || B.IsNullOrEmpty()) return null;
      IBitmapF FA = A.BitmapFScaledToSI();
      // B is resampled only when its size differs, so FB[x, y] lines up with FA[x, y] across all
      // of A's pixels.
      IBitmapF FB = (B.Size == A.Size ? B : B.BitmapManagedUserSize(A.Size)).BitmapFScaledToSI();
      BitmapFloatRGB R = new BitmapFloatRGB(FA.Size, FA.Resolution);
      // Ratio gives NaN for a zero divisor. For WeightedMean with WeightA 0.25, a = 2 and b = 6,
      // the result is 0.5 + 4.5 = 5.
      Func<float, float, float> Op = (a, b) =>
        Operation == Operations.Sum ? a + b : Operation == Operations.Difference ? a - b : Operation == Operations.Ratio ? (b != 0 ? a / b : float.NaN) : (float)(WeightA * a + (1 - WeightA) * b);
      ArrayOfAnyType<ColorChannel, IRangeScalar> Range = new ArrayOfAnyType<ColorChannel, IRangeScalar>();
      // The extremes are seeded so that the first finite value of each channel replaces them.
      double[] min = { double.MaxValue, double.MaxValue, double.MaxValue }, max = { double.MinValue, double.MinValue, double.MinValue };
      for (int y = 0; y < R.Size.Height; y++)
        for (int x = 0; x < R.Size.Width; x++)
        {
          ColorF a = FA[x, y], b = FB[x, y];
          ColorF c = ColorF.FromArgb(Op(a.R, b.R), Op(a.G, b.G), Op(a.B, b.B));
          R[x, y] = c;
          float[] v = { c.R, c.G, c.B };
          // NaN and infinite results are stored in R but kept out of the channel's range.
          for (int i = 0; i < 3; i++) if (!float.IsNaN(v[i]) && !float.IsInfinity(v[i])) { min[i] = Math.Min(min[i], v[i]); max[i] = Math.Max(max[i], v[i]); }
        }
      ColorChannel[] C = { ColorChannel.R, ColorChannel.G, ColorChannel.B };
      // A channel with no finite values, or a constant one (max equal to min, e.g. all 3), falls
      // back to 0..1.
      for (int i = 0; i < 3; i++) Range[C[i]] = max[i] > min[i] ? new RangeScalar(min[i], max[i]) : RangeScalar.Zero2One;
      BitmapManaged M = new BitmapManaged(A.Name + " " + Operation + " " + B.Name);
      M.Bitmap64 = R.ToBitmap48RGB(Range);
      M.ImageContext.ImageInfo.Range = Range;
      // The unit ids are copied from A, because the result is expressed in A's quantities.
      M.ImageContext.ImageInfo.UnitId = new ArrayOfAnyType<ColorChannel, IUnitId>(A.ImageContext.ImageInfo.UnitId.ToIndexArray(), A.ImageContext.ImageInfo.UnitId.ToObjectArray());
      return M;
    }

    private void UpdateResult()
    {
      // While paused, Result and the view keep their last values until Pause is cleared.
      if (Pause_) return;
      BitmapManaged[] A = ~BitmapManagedArray;
      // The bounds checks cover index -1, which occurs while the lists are cleared and refilled.
      BitmapManaged a = cb_A.SelectedIndex >= 0 && cb_A.SelectedIndex < A.Length ? A[cb_A.SelectedIndex] : null;
      BitmapManaged b = cb_B.SelectedIndex >= 0 && cb_B.SelectedIndex < A.Length ? A[cb_B.SelectedIndex] : null;
      Result = Combine(a, b, Operation, (double)nu_Weight.Value);
      View.Image = Result != null ? Result.Bitmap : null;
    }

    private bool Pause_;
    public bool Pause
    {
      get { return Pause_; }
      set { if (Pause_ == value) return; Pause_ = value; if (!value) UpdateResult(); PauseChanged?.Invoke(this, EventArgs.Empty); }
    }
    public event EventHandler PauseChanged;

    public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", (int)Operation);
      info.AddValue(prefix + "2", (double)nu_Weight.Value);
    }

    public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      Operation = (Operations)info.GetInt32(prefix + "1");
      // The value is clamped to 0..1 before it is assigned, since NumericUpDown rejects a value
      // outside its Minimum and Maximum.
      nu_Weight.Value = (decimal)Math.Max(0, Math.Min(1, info.GetDouble(prefix + "2")));
    }
  }
}
