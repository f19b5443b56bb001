/*
 * Defines fixed leaf layouts for several multileaf collimators as read-only MlcData subclasses,
 * plus a shared "no assumption" instance. It also defines a dialog that lists MlcData sets as
 * checkboxes. Assigning the MlcData array fills the list with every entry checked. MlcDataChecked
 * then returns the entries the user left checked.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;

using Basics;
using BasicsWinCtrl;

using System.Windows.Forms;
using System.Drawing;

namespace FilmQaWinCtrl
{
    [DisplayIcon("Varian")]
    [DisplayName("Millenium 52 (26 x 1 cm)")]
    [Description("Varian Millenium 52 with 26 leaf pairs with 1 cm width.")]
    [ReadOnly(true)]
    public class MlcData_VarianMillenium52 : MlcData
    {
        public MlcData_VarianMillenium52() : base()
        {
            Assign(NumberOfLeafPairs: 26, LeafWidth_m: 0.01);
        }
    }

    [DisplayIcon("Varian")]
    [DisplayName("Millenium 80 (40 x 1 cm)")]
    [Description("Varian Millenium 80 with 40 leaf pairs with 1 cm width.")]
    [ReadOnly(true)]
    public class MlcData_VarianMillenium80 : MlcData
    {
        public MlcData_VarianMillenium80() : base()
        {
            Assign(NumberOfLeafPairs: 40, LeafWidth_m: 0.01);
        }
    }

    [DisplayIcon("Varian")]
    [DisplayName("Millenium 120 (20 x 1 cm + 40 x 5 mm)")]
    [Description("Varian Millenium 120 with 20 x 1 cm + 40 x 0.5 cm width leaf pairs.")]
    [ReadOnly(true)]
    public class MlcData_VarianMillenium120 : MlcData
    {
        public MlcData_VarianMillenium120() : base()
        {
            // 10 + 40 + 10 gives 60 leaf pairs: 1 cm at each edge and 0.5 cm in the centre, so the
            // 20 outer pairs match the display name.
            LeafWidth_m = new double[10].AssignConst(0.01).Append(new double[40].AssignConst(0.005).Append(new double[10].AssignConst(0.01)));
        }
    }

    [DisplayIcon("Varian")]
    [DisplayName("TrueBeam STx HD120 (28 x 5 mm + 32 x 2.5 mm)")]
    [Description("Varian TrueBeam STx HD120 with 28 x 5 mm + 32 x 2.5 mm width leaf pairs.")]
    [ReadOnly(true)]
    public class MlcData_VarianTrueBeamSTxHD120 : MlcData
    {
        public MlcData_VarianTrueBeamSTxHD120() : base()
        {
            // 14 + 32 + 14 gives 60 leaf pairs: 28 outer pairs at 5 mm and 32 central pairs at 2.5
            // mm.
            LeafWidth_m = new double[14].AssignConst(0.005).Append(new double[32].AssignConst(0.0025).Append(new double[14].AssignConst(0.005)));
        }
    }

    [DisplayIcon("MLCNone")]
    [DisplayName("No assumtion")]
    [Description("No assumptions are made about the MLC configuration.")]
    [ReadOnly(true)]
    public class MlcData_None : MlcData
    {
        private static MlcData_None New_;
        /// <summary>
        /// Lazily creates one shared instance and hides the base New. Outside code cannot call the
        /// private constructor, so it must use New.
        /// </summary>
        public new static MlcData_None New { get { if (New_ == null) New_ = new MlcData_None(); return New_; } }
        private MlcData_None() : base() { }
        public override object Clone()
        {
            // Clone returns a fresh instance rather than the shared New instance.
            return new MlcData_None();
        }
    }

    public class MlcDataSelectionDialog : InputDialog, IMlcDataArrayRef
    {
        private CheckBoxListWinCtrl cbl_List;
        private MlcData[] MlcData_;
        public MlcDataSelectionDialog() : base(new CheckBoxListWinCtrl())
        {
            // Gets back the list control that was passed to the base constructor, so the field
            // refers to the control the dialog hosts.
            cbl_List = InputWinCtrl.ClientControl as CheckBoxListWinCtrl;
            cbl_List.HeightAutoAdapt = false;
            cbl_List.OfferFlagSingleSelectionMode = true;
            cbl_List.Label.Text = "MLC data";

            Text = "MLC selection";

            InputWinCtrl.ToolTip.SetToolTip(cbl_List.Label, "Deselect the MLC data sets to be removed.");
        }
        public MlcDataSelectionDialog(MlcData[] MlcData) : this()
        {
            this.MlcData = MlcData; string[] label_list = cbl_List.Labels.Convert(ox => ox.ToString());
            // Sizes the dialog to 1.1 times the widest label plus the space the dialog uses
            // outside the list. For example, a widest label of 200 and an extra width of 40 give
            // 260. Height is found the same way from the height needed to show all items.
            Size = new Size((CheckBoxListWinCtrl.Graphics.MeasureStringMax(label_list, cbl_List.Font).Width * 1.1F + (Width - cbl_List.Width)).ToInt(),
                            (cbl_List.Height_AllItemsVisible * 1.1F + (Height - cbl_List.Height)).ToInt());
        }

        public CheckBoxListWinCtrl CheckBoxListWinCtrl { get { return cbl_List; } }

        public MlcData[] MlcData
        {
            get { return MlcData_; }
            set
            {
                // The check is by reference, so assigning the same array again keeps the user's
                // checkbox states and raises no event.
                if (MlcData_ == value) return;
                // Every flag starts as true. The user unchecks the sets to remove.
                MlcData_ = value; cbl_List.Labels = MlcData.Convert(mlcdx => new StringWithObject(mlcdx.Name, mlcdx)); cbl_List.Flags = new bool[MlcData.Length].AssignConst(true);
                if (MlcDataChanged != null) MlcDataChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler MlcDataChanged;
        public MlcData[] MlcDataChecked
        {
            // Relies on the labels having been built in the same order as MlcData_, so checked
            // list indices map onto array positions.
            get { return MlcData_.Filter(cbl_List.FlagsCheckedIndexArray); }
        }
    }
}
