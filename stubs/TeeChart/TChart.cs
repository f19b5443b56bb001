// Stand-in for Steema TeeChart (charting renderer): the chart control. It holds the line series
// handed to it and draws them, with axes, header and legend, using System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Steema.TeeChart.Drawing;
using Steema.TeeChart.Styles;

namespace Steema.TeeChart
{
    public class TChart : Control
    {
        public List<Line> Series { get; } = new List<Line>();
        public Axis AxisBottom { get; } = new Axis();
        public Axis AxisLeft { get; } = new Axis();
        public string Header { get; set; } = string.Empty;
        public bool LegendVisible { get; set; } = true;

        public TChart()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Draw(e.Graphics, ClientRectangle);
        }

        /// <summary>Draws the chart into any graphics, e.g. a bitmap or a printed page.</summary>
        public void Draw(Graphics Graphics, Rectangle Bounds)
        {
            using (var Back = new SolidBrush(BackColor))
                Graphics.FillRectangle(Back, Bounds);

            var Shown = Series.Where(sx => sx.Count > 0).ToList();
            double x0, x1, y0, y1;
            Range(AxisBottom, Shown.SelectMany(sx => sx.XValues), out x0, out x1);
            Range(AxisLeft, Shown.SelectMany(sx => sx.YValues), out y0, out y1);

            var Painter = new ChartGraphics(Graphics, Font, ForeColor);
            Rectangle Plot = Painter.PlotArea(Bounds, Header, AxisBottom.Title, AxisLeft.Title, LegendVisible ? Shown.Where(sx => sx.ShowInLegend).Select(sx => sx.Title ?? string.Empty) : null);
            Painter.Header(Bounds, Header);
            Painter.Axes(Plot, x0, x1, y0, y1, AxisBottom, AxisLeft);
            using (Graphics.ClipRegion(Plot))
                foreach (Line sx in Shown)
                    Painter.Series(Plot, x0, x1, y0, y1, sx);
            if (LegendVisible)
                Painter.Legend(Plot, Shown.Where(sx => sx.ShowInLegend).ToList());
        }

        /// <summary>The axis range: fixed, or the span of the values (a unit span around a single value).</summary>
        private static void Range(Axis Axis, IEnumerable<double> Values, out double Min, out double Max)
        {
            if (!Axis.Automatic)
            {
                Min = Axis.Minimum;
                Max = Axis.Maximum;
            }
            else
            {
                var Finite = Values.Where(vx => !double.IsNaN(vx) && !double.IsInfinity(vx)).ToList();
                Min = Finite.Count > 0 ? Finite.Min() : 0;
                Max = Finite.Count > 0 ? Finite.Max() : 1;
            }
            if (!(Max > Min))
            {
                Min -= 0.5;
                Max = Min + 1;
            }
        }
    }

    internal static class GraphicsClip
    {
        /// <summary>Clips the graphics to a rectangle until the returned object is disposed.</summary>
        public static IDisposable ClipRegion(this Graphics Graphics, Rectangle Clip)
        {
            var State = Graphics.Save();
            Graphics.SetClip(Clip);
            return new Restore(() => Graphics.Restore(State));
        }

        private class Restore : IDisposable
        {
            private readonly Action Action;
            public Restore(Action Action) { this.Action = Action; }
            public void Dispose() { Action(); }
        }
    }
}
