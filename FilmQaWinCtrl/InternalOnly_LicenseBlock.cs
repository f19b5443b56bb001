using System.ComponentModel;
using System.Windows.Forms;

using Basics;
using Numerics;
using FilmQaWinCtrl;

namespace FilmQaWinCtrl
{   [LicenseProvider(typeof(BaseLicenseProvider))]
    public class InternalOnly_LicenseBlock
    {
    }
}
