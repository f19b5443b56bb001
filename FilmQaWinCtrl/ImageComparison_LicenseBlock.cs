using System.ComponentModel;

using Basics;
using FilmQaWinCtrl;

namespace FilmQaWinCtrl
{   [LicenseProvider(typeof(BaseLicenseProvider))]
    public class ImageComparison_LicenseBlock
    {
    }
}
