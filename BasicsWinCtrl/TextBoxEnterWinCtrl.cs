using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A single line text box in which Enter confirms the input: the text is validated as when
    /// the box is left, and selected, without the system beep of a plain TextBox.
    /// </summary>
    public class TextBoxEnterWinCtrl : TextBox
    {
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Return)
            {
                e.Handled = true;
                OnValidating(new System.ComponentModel.CancelEventArgs());
                OnValidated(System.EventArgs.Empty);
                SelectAll();
            }
            base.OnKeyPress(e);
        }
    }
}
