using System.Drawing;

namespace BasicsWinCtrl
{
    /// <summary>
    /// An entry of a ComboBoxImageWinCtrl: image, text and the object it stands for.
    /// </summary>
    public class ComboBoxImageItem
    {
        public ComboBoxImageItem() { }
        public ComboBoxImageItem(Image Image, string Text, object Tag)
        {
            this.Image = Image;
            this.Text = Text;
            this.Tag = Tag;
        }
        public Image Image { get; set; }
        public string Text { get; set; }
        public object Tag { get; set; }
        public override string ToString() => Text ?? string.Empty;
    }
}
