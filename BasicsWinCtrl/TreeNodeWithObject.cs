using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A tree node that carries the object it shows.
    /// </summary>
    public class TreeNodeWithObject<T> : TreeNode
    {
        public TreeNodeWithObject(string Text, T Object, int ImageIndex)
            : base(Text, ImageIndex, ImageIndex)
        {
            this.Object = Object;
        }
        public T Object { get; set; }
    }
}
