// Stand-in for Steema TeeChart (charting renderer): a chart axis with title and range.
namespace Steema.TeeChart
{
    public class Axis
    {
        public string Title { get; set; } = string.Empty;
        /// <summary>True takes the range from the series; false uses Minimum and Maximum.</summary>
        public bool Automatic { get; set; } = true;
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1;
        public bool Visible { get; set; } = true;

        public void SetMinMax(double Minimum, double Maximum)
        {
            Automatic = false;
            this.Minimum = Minimum;
            this.Maximum = Maximum;
        }
    }
}
