// Stand-in for Steema TeeChart (charting renderer): the marker drawn at each point of a series.
namespace Steema.TeeChart.Styles
{
    /// <summary>
    /// Marker drawn at each point of a line series. Nothing draws none; any other value, including
    /// the cast (PointerStyles)(-1) the program uses for "default", draws a small square.
    /// </summary>
    public enum PointerStyles
    {
        Nothing = 0,
    }
}
