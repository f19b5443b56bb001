using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// An object that offers its own context menu items; sender is the item that opens them, or
    /// null when the items go straight into a menu.
    /// </summary>
    public interface IContextMenuStripItemsRef
    {
        ToolStripItem[] ContextMenuStripItems(ToolStripItem sender = null);
    }
}
