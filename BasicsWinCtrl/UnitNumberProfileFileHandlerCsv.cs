using System.ComponentModel;
using System.IO;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Profile writer: the series of a profile chart as tab separated columns (x and y of each
    /// series in display units, as the chart's "Copy data" gives them).
    /// </summary>
    [FileExtension("csv", "txt")]
    [DisplayName("Profile data, tab separated")]
    public class UnitNumberProfileFileHandlerCsv : FileHandler<UnitNumberChartWinCtrl>
    {
        public UnitNumberProfileFileHandlerCsv() : base(null, (Chart, FileName) => File.WriteAllText(FileName, Chart.DataToCsv())) { }
    }
}
