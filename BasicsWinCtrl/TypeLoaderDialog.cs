using System.Drawing;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A dialog around a TypeLoaderWinCtrl; the owner assigns the list before ShowDialog and takes
    /// TypeLoaderWinCtrl.Types back on OK.
    /// </summary>
    public class TypeLoaderDialog : InputDialog
    {
        public TypeLoaderDialog()
            : base(new TypeLoaderWinCtrl(), "Add types from an assembly, remove them or reset the list.")
        {
            TypeLoaderWinCtrl_ = InputWinCtrl.ClientControl as TypeLoaderWinCtrl;
            InputWinCtrl.ButtonReset_Visisble = true;
            InputWinCtrl.ButtonReset_Click += (s, e) => TypeLoaderWinCtrl_.Types_Reset();
            Size = new Size(600, 400);
        }

        private readonly TypeLoaderWinCtrl TypeLoaderWinCtrl_;
        public TypeLoaderWinCtrl TypeLoaderWinCtrl => TypeLoaderWinCtrl_;
    }
}
