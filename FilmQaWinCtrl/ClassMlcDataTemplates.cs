/*
 * Defines fixed MLC templates as MlcData subclasses whose constructors only set the leaf pair
 * widths in meters. Their read-only attributes and display texts describe them to the user
 * interface, and MlcData.KnownReset creates these classes, together with others, to fill the
 * shared Known list.
 */
using System.Linq;
using System.ComponentModel;
using BasicsGlobal = Basics;
using NumericsGlobal = Numerics;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	#region MlcData_BrainLabM352
  [DisplayIcon("LeicaBrainLab")]
  [DisplayName("BrainLab m3-52 (6 x 5.5 mm + 6 x 4.5 mm + 14 x 3 mm)")]
  [Description("BrainLab m3-52 with 6 x 5.5 mm + 6 x 4.5 mm + 14 x 3 mm width leaf pairs.")]
  [ReadOnly(true)]
  public class MlcData_BrainLabM352 : MlcData
  {
    public MlcData_BrainLabM352()
    {
      // Widths run from one edge to the other: 3 x 5.5 mm, 3 x 4.5 mm, 14 x 3 mm, then the same
      // blocks mirrored. That gives the 26 pairs of the display name, 102 mm in total.
      LeafWidth_m =
        new double[3].AssignConst(0.0055)
        .Append(new double[3].AssignConst(0.0045))
        .Append(new double[14].AssignConst(3e-3))
        .Append(new double[3].AssignConst(0.0045))
        .Append(new double[3].AssignConst(0.0055));
    }	//	public MlcData_BrainLabM352()
  }	//	public class MlcData_BrainLabM352
	#endregion

	#region MlcData_Elekta80
  [DisplayIcon("ElektaCMS")]
  [DisplayName("Elekta 80 (40 x 1 cm)")]
  [Description("Elekta 80 with 40 leaf pairs with 1 cm width.")]
  [ReadOnly(true)]
  public class MlcData_Elekta80 : MlcData
  {
    public MlcData_Elekta80()
    {
      Assign(40, 1e-2);
    }	//	public MlcData_Elekta80()
  }	//	public class MlcData_Elekta80
	#endregion

	#region MlcData_Elekta160
  [DisplayIcon("ElektaCMS")]
  [DisplayName("Elekta 160 (80 x 5 mm)")]
  [Description("Elekta Agility 160 with 80 leaf pairs with 5 mm width.")]
  [ReadOnly(true)]
  public class MlcData_Elekta160 : MlcData
  {
    public MlcData_Elekta160()
    {
      Assign(80, 5e-3);
    }	//	public MlcData_Elekta160()
  }	//	public class MlcData_Elekta160
	#endregion
 
	#region MlcData_Siemens58
  [DisplayIcon("Siemens")]
  [DisplayName("Siemens 58 (2 x 6.5 cm + 27 x 1 cm)")]
  [Description("Siemens 58 with 2 x 6.5 cm + 27 x 1 cm width leaf pairs.")]
  [ReadOnly(true)]
  public class MlcData_Siemens58 : MlcData
  {
    public MlcData_Siemens58()
    {
      // One 6.5 cm pair at each end around 27 pairs of 1 cm gives 29 pairs, 40 cm in total.
      LeafWidth_m =
        new double[1].AssignConst(6.5e-2).Append(new double[27].AssignConst(1e-2).Append(new double[1].AssignConst(6.5e-2)));
    }	//	public MlcData_Siemens58()
  }	//	public class MlcData_Siemens58
	#endregion
}
