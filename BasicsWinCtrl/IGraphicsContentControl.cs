using System.Drawing;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A control that draws its content into a bitmap, e.g. for a report page.
    /// </summary>
    public interface IGraphicsContentControl
    {
        void DrawContentToBitmap(Bitmap Bitmap, Rectangle BitmapTargetBound);
    }
}
