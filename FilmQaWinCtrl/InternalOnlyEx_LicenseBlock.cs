/*
 * Declares an empty class whose only content is a LicenseProvider attribute naming
 * Basics.BaseLicenseProvider.
 */
using System.ComponentModel;
using System.Drawing.Design;
using BasicsGlobal=Basics;
using NumericsGlobal=Numerics;
using Basics;
using BasicsWinCtrl;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
  [LicenseProvider(typeof(Basics.BaseLicenseProvider))]
  public class InternalOnlyEx_LicenseBlock
  {
  }
}
