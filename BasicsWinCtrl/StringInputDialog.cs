using System.Windows.Forms;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Asks for one line of text; StringInput holds the text after OK.
    /// </summary>
    public class StringInputDialog : InputDialog
    {
        public StringInputDialog(string StringInput, string Description, string Label)
            : base(new BaseControlLabelled(new TextBox() { Text = StringInput ?? string.Empty }, Label) { SizeAutoAdapt = true }, Description)
        {
            tb_Input = (InputWinCtrl.ClientControl as BaseControlLabelled).ClientControl as TextBox;
            Width = 400;
        }

        private readonly TextBox tb_Input;
        public string StringInput { get => tb_Input.Text; set => tb_Input.Text = value ?? string.Empty; }
    }
}
