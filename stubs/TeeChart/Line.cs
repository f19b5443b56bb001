// Stand-in for Steema TeeChart (charting renderer): a line series holding the points handed to it.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Steema.TeeChart.Styles
{
    public class Line
    {
        public string Title { get; set; }
        public Color Color { get; set; } = Color.Black;
        public float Width { get; set; } = 1;
        public DashStyle DashStyle { get; set; } = DashStyle.Solid;
        /// <summary>Draws the connecting line; false shows the markers only.</summary>
        public bool LineVisible { get; set; } = true;
        public PointerStyles PointerStyle { get; set; } = PointerStyles.Nothing;
        public bool ShowInLegend { get; set; } = true;
        public List<double> XValues { get; } = new List<double>();
        public List<double> YValues { get; } = new List<double>();

        public Line(string Title)
        {
            this.Title = Title;
        }

        public int Count { get { return XValues.Count; } }

        public void Add(double X, double Y)
        {
            XValues.Add(X);
            YValues.Add(Y);
        }
    }
}
