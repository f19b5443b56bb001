using System.Drawing;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Content size of a drawing control, and the control size that shows a given content size.
    /// </summary>
    public interface IGraphicsContent
    {
        Size ContentSize { get; }
        Size SizeFromContentSize(Size ContentSize);
    }
}
