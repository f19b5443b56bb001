using System;
using System.Linq;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Registry of the profile writer types (IFileHandler of UnitNumberChartWinCtrl: classes that
    /// write the profiles of a chart to files), offered by the charts' "Save data as ...". The
    /// program ships the tab separated writer; further writers are added from assemblies with
    /// TypeDialogEdit (a TypeLoaderDialog).
    /// </summary>
    public static class UnitNumberProfileFileHandlerColl
    {
        /// <summary>
        /// The writer types the program starts with.
        /// </summary>
        public static Type[] HandlerTypesDefault => new Type[] { typeof(UnitNumberProfileFileHandlerCsv) };

        private static ArrayReadOnlyScalar<Type> HandlerTypes_ = HandlerTypesDefault;
        /// <summary>
        /// The registered writer types; assigning raises HandlerTypesChanged.
        /// </summary>
        public static ArrayReadOnlyScalar<Type> HandlerTypes
        {
            get => HandlerTypes_;
            set
            {
                HandlerTypes_ = value ?? (ArrayReadOnlyScalar<Type>)HandlerTypesDefault;
                HandlerTypesChanged?.Invoke(null, EventArgs.Empty);
            }
        }
        public static event EventHandler HandlerTypesChanged;

        /// <summary>
        /// The user may edit the list of writer types (the menu item is shown).
        /// </summary>
        public static bool TypeManagementPermission_ProfileWriter { get; set; } = true;

        /// <summary>
        /// A writer is a non-abstract class that can be created without arguments.
        /// </summary>
        public static bool TypeAcceptor(Type Type)
        {
            return Type != null && Type.IsClass && !Type.IsAbstract && Type.GetConstructor(Type.EmptyTypes) != null;
        }

        private static TypeLoaderDialog TypeDialog_ = null;
        public static TypeLoaderDialog TypeDialog
        {
            get
            {
                if (TypeDialog_ == null || TypeDialog_.IsDisposed)
                {
                    TypeDialog_ = new TypeLoaderDialog();
                    TypeDialog_.Icon = Resources.Icons.PreDef.ProfileWriter;
                }
                TypeDialog_.Text = "Profile Writer Management";
                TypeDialog_.TypeLoaderWinCtrl.TypeAcceptor = TypeAcceptor;
                return TypeDialog_;
            }
        }

        /// <summary>
        /// Lets the user edit the list of writer types; OK assigns the edited list.
        /// </summary>
        public static void TypeDialogEdit(Control Parent)
        {
            TypeLoaderDialog dlg = TypeDialog;
            dlg.TypeLoaderWinCtrl.Types = TypeLoaderWinCtrl.NamedType.FromTypes((~HandlerTypes_) ?? new Type[0]);
            if (Parent != null) dlg.CopyFrom(Parent);
            var fc = Application.OpenForms;
            if (fc.Count > 0) dlg.CenterToForm(fc[0]);
            if (dlg.ShowDialog() != DialogResult.OK) return;
            HandlerTypes = dlg.TypeLoaderWinCtrl.Types.Select(ntx => ntx.Type).Where(tx => tx != null).Distinct().ToArray();
            Parent?.Refresh();
        }
    }
}
