// Stand-in for Steema TeeChart (charting renderer): draws a chart's axes, series and legend with
// System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Steema.TeeChart.Styles;

namespace Steema.TeeChart.Drawing
{
    public class ChartGraphics
    {
        private const int Margin = 6, Tick = 4, Marker = 3, LegendSwatch = 14;
        private readonly Graphics G;
        private readonly Font Font;
        private readonly Color ForeColor;

        public ChartGraphics(Graphics Graphics, Font Font, Color ForeColor)
        {
            G = Graphics;
            this.Font = Font;
            this.ForeColor = ForeColor;
        }

        /// <summary>The area left for the plot once header, axis labels and legend have their room.</summary>
        public Rectangle PlotArea(Rectangle Bounds, string Header, string TitleX, string TitleY, IEnumerable<string> LegendTitles)
        {
            int h = Font.Height;
            int Left = Bounds.Left + Margin + (string.IsNullOrEmpty(TitleY) ? 0 : h + Margin) + (int)G.MeasureString("-0.000E+00", Font).Width;
            int Top = Bounds.Top + Margin + (string.IsNullOrEmpty(Header) ? 0 : h + Margin);
            int Bottom = Bounds.Bottom - Margin - h - Tick - (string.IsNullOrEmpty(TitleX) ? 0 : h + Margin);
            int Right = Bounds.Right - Margin;
            if (LegendTitles != null && LegendTitles.Any())
                Right -= LegendSwatch + Margin + (int)LegendTitles.Max(tx => G.MeasureString(tx, Font).Width) + Margin;
            return new Rectangle(Left, Top, Math.Max(1, Right - Left), Math.Max(1, Bottom - Top));
        }

        public void Header(Rectangle Bounds, string Header)
        {
            if (string.IsNullOrEmpty(Header)) return;
            using (var Brush = new SolidBrush(ForeColor))
            using (var Format = new StringFormat() { Alignment = StringAlignment.Center })
                G.DrawString(Header, Font, Brush, new RectangleF(Bounds.Left, Bounds.Top + Margin, Bounds.Width, Font.Height), Format);
        }

        /// <summary>Frame, five ticks with values on each axis, and the axis titles.</summary>
        public void Axes(Rectangle Plot, double x0, double x1, double y0, double y1, Axis Bottom, Axis Left)
        {
            using (var Pen = new Pen(ForeColor))
            using (var Grid = new Pen(Color.FromArgb(48, ForeColor)))
            using (var Brush = new SolidBrush(ForeColor))
            {
                G.DrawRectangle(Pen, Plot);
                for (int i = 0; i <= 4; i++)
                {
                    if (Bottom.Visible)
                    {
                        float px = Plot.Left + i * Plot.Width / 4f;
                        G.DrawLine(Grid, px, Plot.Top, px, Plot.Bottom);
                        G.DrawLine(Pen, px, Plot.Bottom, px, Plot.Bottom + Tick);
                        string s = Label(x0 + i * (x1 - x0) / 4);
                        float w = G.MeasureString(s, Font).Width;
                        G.DrawString(s, Font, Brush, px - w / 2, Plot.Bottom + Tick);
                    }
                    if (Left.Visible)
                    {
                        float py = Plot.Bottom - i * Plot.Height / 4f;
                        G.DrawLine(Grid, Plot.Left, py, Plot.Right, py);
                        G.DrawLine(Pen, Plot.Left - Tick, py, Plot.Left, py);
                        string s = Label(y0 + i * (y1 - y0) / 4);
                        SizeF sz = G.MeasureString(s, Font);
                        G.DrawString(s, Font, Brush, Plot.Left - Tick - sz.Width, py - sz.Height / 2);
                    }
                }
                if (Bottom.Visible && !string.IsNullOrEmpty(Bottom.Title))
                {
                    float w = G.MeasureString(Bottom.Title, Font).Width;
                    G.DrawString(Bottom.Title, Font, Brush, Plot.Left + (Plot.Width - w) / 2, Plot.Bottom + Tick + Font.Height + Margin);
                }
                if (Left.Visible && !string.IsNullOrEmpty(Left.Title))
                {
                    var State = G.Save();
                    float w = G.MeasureString(Left.Title, Font).Width;
                    G.TranslateTransform(Margin, Plot.Top + (Plot.Height + w) / 2);
                    G.RotateTransform(-90);
                    G.DrawString(Left.Title, Font, Brush, 0, 0);
                    G.Restore(State);
                }
            }
        }

        /// <summary>The series' points joined by lines in its colour, width and dash, with its markers.</summary>
        public void Series(Rectangle Plot, double x0, double x1, double y0, double y1, Line Line)
        {
            var Points = new List<PointF>();
            for (int i = 0; i < Line.Count; i++)
            {
                double x = Line.XValues[i], y = Line.YValues[i];
                if (double.IsNaN(x) || double.IsNaN(y) || double.IsInfinity(x) || double.IsInfinity(y)) continue;
                Points.Add(new PointF((float)(Plot.Left + (x - x0) / (x1 - x0) * Plot.Width), (float)(Plot.Bottom - (y - y0) / (y1 - y0) * Plot.Height)));
            }
            using (var Pen = new Pen(Line.Color, Line.Width) { DashStyle = Line.DashStyle })
            using (var Brush = new SolidBrush(Line.Color))
            {
                if (Line.LineVisible && Points.Count > 1)
                    G.DrawLines(Pen, Points.ToArray());
                if (Line.PointerStyle != PointerStyles.Nothing || !Line.LineVisible)
                    foreach (PointF px in Points)
                        G.FillRectangle(Brush, px.X - Marker, px.Y - Marker, 2 * Marker, 2 * Marker);
            }
        }

        public void Legend(Rectangle Plot, IList<Line> Lines)
        {
            using (var Brush = new SolidBrush(ForeColor))
                for (int i = 0; i < Lines.Count; i++)
                {
                    float y = Plot.Top + i * (Font.Height + 2);
                    using (var Pen = new Pen(Lines[i].Color, Math.Max(2, Lines[i].Width)) { DashStyle = Lines[i].DashStyle })
                        G.DrawLine(Pen, Plot.Right + Margin, y + Font.Height / 2f, Plot.Right + Margin + LegendSwatch, y + Font.Height / 2f);
                    G.DrawString(Lines[i].Title ?? string.Empty, Font, Brush, Plot.Right + 2 * Margin + LegendSwatch, y);
                }
        }

        private static string Label(double Value)
        {
            double a = Math.Abs(Value);
            return (a != 0 && (a < 1e-3 || a >= 1e5) ? Value.ToString("0.00E+00", CultureInfo.CurrentCulture) : Value.ToString("0.###", CultureInfo.CurrentCulture));
        }
    }
}
