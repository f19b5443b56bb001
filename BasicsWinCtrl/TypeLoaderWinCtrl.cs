using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Edits a list of registered types (tools, treatment objects, readers ...): types can be
    /// added from an assembly file, removed, and the list reset to the one it was given; the
    /// list can be saved to and opened from a file. Only types the owner's TypeAcceptor accepts
    /// join the list.
    /// </summary>
    public class TypeLoaderWinCtrl : BaseControl, IRecurSerializable
    {
        #region NamedType
        /// <summary>
        /// A type with the name and description it is shown with. Made from an object that
        /// carries an instantiation argument (IInstantiationArgument), it stands for that variant
        /// of the type: New makes it again and SameAsObject recognises it.
        /// </summary>
        public class NamedType : IRecurSerializable, ICloneable
        {
            public NamedType() { }
            public NamedType(Type Type)
                : this(Type.DisplayName(), Type)
            {
            }
            public NamedType(string DisplayName, Type Type)
            {
                Type_ = Type;
                this.DisplayName = DisplayName;
                Description = Type.Description();
            }
            /// <summary>
            /// The type of Object, and the object's instantiation argument and name where it has
            /// them.
            /// </summary>
            public NamedType(object Object)
                : this(Object.GetType())
            {
                InstantiationArgumentData = Object as IInstantiationArgument;
                if (Object is UserInterfaceItem uii)
                {
                    if (!string.IsNullOrEmpty(uii.Name)) DisplayName = uii.Name;
                    if (!string.IsNullOrEmpty(uii.ToolTipText)) Description = uii.ToolTipText;
                }
            }
            public NamedType(NamedType From)
            {
                if (From == null) return;
                Type_ = From.Type_;
                DisplayName = From.DisplayName;
                Description = From.Description;
                InstantiationArgumentData = From.InstantiationArgumentData;
            }

            private Type Type_;
            public Type Type => Type_;
            public string DisplayName { get; set; }
            public string Description { get; set; } = string.Empty;

            /// <summary>
            /// What makes the variant of the type this entry stands for, or null for the plain
            /// type.
            /// </summary>
            public IInstantiationArgument InstantiationArgumentData { get; private set; }

            public static NamedType[] FromTypes(params Type[] Types)
            {
                return (Types ?? new Type[0]).Select(tx => new NamedType(tx)).ToArray();
            }

            /// <summary>
            /// A new instance: of the instantiation argument's type with its argument, or of the
            /// plain type.
            /// </summary>
            public object New()
            {
                IInstantiationArgument ia = InstantiationArgumentData;
                if (ia == null) return Type_.New();
                Type t = ia.InstantiationArgumentType ?? Type_;
                return ia.InstantiationArgument == null ? t.New() : t.New(ia.InstantiationArgument);
            }

            /// <summary>
            /// True when Object is of this type and, for an entry with instantiation argument, of
            /// the same variant (Guid).
            /// </summary>
            public bool SameAsObject(object Object)
            {
                if (Object == null || Type_ == null || Object.GetType() != Type_) return false;
                if (InstantiationArgumentData == null) return !(Object is IInstantiationArgument iao) || iao.InstantiationArgumentGuid == Guid.Empty;
                return Object is IInstantiationArgument ia && ia.InstantiationArgumentGuid == InstantiationArgumentData.InstantiationArgumentGuid;
            }

            /// <summary>
            /// Takes name and description of the item.
            /// </summary>
            public void CopyFrom(UserInterfaceItem UserInterfaceItem)
            {
                if (UserInterfaceItem == null) return;
                DisplayName = UserInterfaceItem.Name;
                Description = UserInterfaceItem.ToolTipText;
            }
            /// <summary>
            /// The entry as item for UserInterfaceItemWinCtrl: name, description and the type's
            /// icon.
            /// </summary>
            public UserInterfaceItem ToUserInterfaceItem => new UserInterfaceItem() { Name = DisplayName, ToolTipText = Description, Icon = Type_.DisplayIcon(BaseControl.IconDefault) };

            public override string ToString() => DisplayName ?? string.Empty;
            public override bool Equals(object obj)
            {
                if (!(obj is NamedType nt)) return false;
                Guid g1 = InstantiationArgumentData?.InstantiationArgumentGuid ?? Guid.Empty;
                Guid g2 = nt.InstantiationArgumentData?.InstantiationArgumentGuid ?? Guid.Empty;
                return Type_ == nt.Type_ && g1 == g2;
            }
            public override int GetHashCode() => (Type_?.GetHashCode() ?? 0) ^ (InstantiationArgumentData?.InstantiationArgumentGuid.GetHashCode() ?? 0);

            public virtual object Clone() => new NamedType(this);

            private const int ClassVersion = 0;
            public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
            {
                prefix += "_";
                info.AddValue(prefix + 0, ClassVersion);
                info.AddValue(prefix + 1, Type_);
                info.AddValue(prefix + 2, DisplayName);
                info.AddValue(prefix + 3, Description);
                info.AddValue(prefix + 4, InstantiationArgumentData);
            }
            public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
            {
                prefix += "_";
                info.GetInt32(prefix + 0);
                Type_ = info.GetValue(prefix + 1, typeof(Type)) as Type;
                DisplayName = info.GetString(prefix + 2);
                Description = info.GetString(prefix + 3);
                InstantiationArgumentData = info.GetValue(prefix + 4, typeof(object)) as IInstantiationArgument;
            }
        }
        #endregion NamedType

        #region NamedTypeWithObj
        /// <summary>
        /// A NamedType with an instance of its type, made on first use.
        /// </summary>
        public class NamedTypeWithObj : NamedType
        {
            public NamedTypeWithObj() { }
            public NamedTypeWithObj(Type Type) : base(Type) { }
            public NamedTypeWithObj(NamedType From) : base(From) { }

            public static new NamedTypeWithObj[] FromTypes(params Type[] Types)
            {
                return (Types ?? new Type[0]).Select(tx => new NamedTypeWithObj(tx)).ToArray();
            }

            private object Object_;
            /// <summary>
            /// The object of the type, created on first use; assigning replaces it (an object of
            /// another type is refused).
            /// </summary>
            public object Object
            {
                get => Object_ ?? (Object_ = New());
                set
                {
                    if (value != null && Type != null && !Type.IsInstanceOfType(value)) throw new ArgumentException("Object of type '" + value.GetType().Name + "' is not a '" + Type.Name + "'.");
                    Object_ = value;
                }
            }
            public bool ObjectCreated => Object_ != null;

            public override object Clone() => new NamedTypeWithObj(this);
        }
        #endregion NamedTypeWithObj

        #region Constructor
        public TypeLoaderWinCtrl()
        {
            il_Types = new ImageList() { ColorDepth = ColorDepth.Depth32Bit, ImageSize = ComboBoxItemIconSize.ToSize() };
            lv_Types = new ListView() { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true, SmallImageList = il_Types, ShowItemToolTips = true };
            lv_Types.Columns.Add("Name", 200);
            lv_Types.Columns.Add("Type", 300);
            lv_Types.SelectedIndexChanged += (s, e) => UpdateEnable();
            bt_Add = new ButtonWinCtrl(Resources.Icons.PreDef.Plus) { ToolTip_Caption = "Add the types of an assembly" };
            bt_Remove = new ButtonWinCtrl(Resources.Icons.PreDef.DeleteRed) { ToolTip_Caption = "Remove the selected types" };
            bt_Reset = new ButtonWinCtrl(Resources.Icons.PreDef.Undo) { ToolTip_Caption = "Reset the list" };
            bt_Open = new ButtonWinCtrl(Resources.Icons.PreDef.FolderOpen) { ToolTip_Caption = "Open a type list" };
            bt_Save = new ButtonWinCtrl(Resources.Icons.PreDef.DiskSave) { ToolTip_Caption = "Save the type list" };
            bt_Add.Click += (s, e) => AddFromAssemblyWithDialog();
            bt_Remove.Click += (s, e) => Types_Remove(lv_Types.SelectedIndices.Cast<int>().ToArray());
            bt_Reset.Click += (s, e) => Types_Reset();
            bt_Open.Click += (s, e) => OpenWithDialog();
            bt_Save.Click += (s, e) => SaveWithDialog();
            ca_Buttons = new ControlArrayWinCtrl(Orientation.Horizontal, bt_Add, bt_Remove, bt_Reset, bt_Open, bt_Save) { dXYconst = true, SizeAutoAdapt = true };
            bcl_Types = new BaseControlLabelled(lv_Types, ca_Buttons) { Text = "Types", Dock = DockStyle.Fill };
            Controls.Add(bcl_Types);
            Size = new Size(520, 320);
            Disposed += (s, e) => il_Types.Dispose();
            UpdateEnable();
        }
        #endregion Constructor

        #region Controls
        private readonly ListView lv_Types;
        private readonly ImageList il_Types;
        private readonly ButtonWinCtrl bt_Add, bt_Remove, bt_Reset, bt_Open, bt_Save;
        private readonly ControlArrayWinCtrl ca_Buttons;
        private readonly BaseControlLabelled bcl_Types;

        private void UpdateList()
        {
            lv_Types.BeginUpdate();
            lv_Types.Items.Clear();
            il_Types.Images.Clear();
            foreach (NamedType ntx in Types_)
            {
                il_Types.Images.Add(ntx.Type.DisplayIcon(IconDefault).ToBitmap(ComboBoxItemIconSize));
                ListViewItem lvi = new ListViewItem(new[] { ntx.DisplayName, ntx.Type?.FullName ?? string.Empty }, il_Types.Images.Count - 1) { ToolTipText = ntx.Description, Tag = ntx };
                lv_Types.Items.Add(lvi);
            }
            lv_Types.EndUpdate();
            UpdateEnable();
        }
        private void UpdateEnable()
        {
            bt_Remove.Enabled = lv_Types.SelectedIndices.Count > 0;
            bt_Save.Enabled = SaveCollFileDialog != null;
            bt_Open.Enabled = OpenCollFileDialog != null;
        }
        #endregion Controls

        #region Types
        private NamedType[] Types_ = new NamedType[0];
        private NamedType[] TypesAssigned_ = new NamedType[0];
        /// <summary>
        /// The list. Assigning it also sets the list Reset returns to.
        /// </summary>
        public NamedType[] Types
        {
            get => (NamedType[])Types_.Clone();
            set
            {
                TypesAssigned_ = value == null ? new NamedType[0] : value.Where(ntx => ntx != null).ToArray();
                Types_ = (NamedType[])TypesAssigned_.Clone();
                UpdateList();
            }
        }

        /// <summary>
        /// Decides which types may join the list; without it every class may.
        /// </summary>
        public TypeAcceptor TypeAcceptor { get; set; }

        private bool Accepts(Type Type)
        {
            if (Type == null || Type.IsAbstract && !Type.IsInterface && Type.IsSealed) return false;
            return TypeAcceptor == null ? Type.IsClass && !Type.IsAbstract : TypeAcceptor(Type);
        }

        /// <summary>
        /// Adds the accepted types that are not listed yet and returns how many were added.
        /// </summary>
        public int Types_Add(params Type[] Types)
        {
            List<NamedType> l = new List<NamedType>(Types_);
            int added = 0;
            foreach (Type tx in Types ?? new Type[0])
            {
                if (!Accepts(tx) || l.Any(ntx => ntx.Type == tx && ntx.InstantiationArgumentData == null)) continue;
                l.Add(new NamedType(tx));
                added++;
            }
            if (added == 0) return 0;
            Types_ = l.ToArray();
            UpdateList();
            return added;
        }
        /// <summary>
        /// Adds the accepted public types of the assembly file; returns how many were added.
        /// </summary>
        public int Types_AddFromAssembly(string FileName)
        {
            Assembly asm = Assembly.LoadFrom(FileName);
            Type[] types;
            try { types = asm.GetExportedTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(tx => tx != null && tx.IsPublic).ToArray(); }
            return Types_Add(types);
        }
        public void Types_Remove(params int[] Indices)
        {
            if (Indices == null || Indices.Length == 0) return;
            Types_ = Types_.Where((ntx, ix) => !Indices.Contains(ix)).ToArray();
            UpdateList();
        }
        /// <summary>
        /// Back to the list last assigned.
        /// </summary>
        public void Types_Reset()
        {
            Types_ = (NamedType[])TypesAssigned_.Clone();
            UpdateList();
        }

        private string AssemblyDirectory_ = null;
        private void AddFromAssemblyWithDialog()
        {
            using (OpenFileDialog ofd = new OpenFileDialog() { Filter = "Assemblies (*.dll;*.exe)|*.dll;*.exe|All files (*.*)|*.*", InitialDirectory = AssemblyDirectory_ ?? Path.GetDirectoryName(Application.ExecutablePath) })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                AssemblyDirectory_ = Path.GetDirectoryName(ofd.FileName);
                try
                {
                    int n = Types_AddFromAssembly(ofd.FileName);
                    ProgressStatusRequest(n + " type" + (n == 1 ? string.Empty : "s") + " added from '" + Path.GetFileName(ofd.FileName) + "'.");
                }
                catch (Exception ex) { ExceptionRequest("TypeLoaderWinCtrl: Exception loading types from '" + ofd.FileName + "'.", ex); }
            }
        }
        #endregion Types

        #region Type list files
        /// <summary>
        /// Dialog to open a saved type list; without one the list cannot be opened.
        /// </summary>
        public OpenFileDialog OpenCollFileDialog { get => OpenCollFileDialog_; set { OpenCollFileDialog_ = value; UpdateEnable(); } }
        private OpenFileDialog OpenCollFileDialog_;
        /// <summary>
        /// Dialog to save the type list; without one the list cannot be saved.
        /// </summary>
        public SaveFileDialog SaveCollFileDialog { get => SaveCollFileDialog_; set { SaveCollFileDialog_ = value; UpdateEnable(); } }
        private SaveFileDialog SaveCollFileDialog_;

        private void OpenWithDialog()
        {
            if (OpenCollFileDialog_ == null || OpenCollFileDialog_.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                NamedType[] read = RecurSerializable.DeserializeFromFile(OpenCollFileDialog_.FileName) as NamedType[];
                if (read == null) throw new Exception("The file holds no type list.");
                Types_ = read.Where(ntx => ntx != null && Accepts(ntx.Type)).ToArray();
                UpdateList();
            }
            catch (Exception ex) { ExceptionRequest("TypeLoaderWinCtrl: Exception reading type list '" + OpenCollFileDialog_.FileName + "'.", ex); }
        }
        private void SaveWithDialog()
        {
            if (SaveCollFileDialog_ == null || SaveCollFileDialog_.ShowDialog(this) != DialogResult.OK) return;
            try { RecurSerializable.SerializeToFile(SaveCollFileDialog_.FileName, Types_); }
            catch (Exception ex) { ExceptionRequest("TypeLoaderWinCtrl: Exception writing type list '" + SaveCollFileDialog_.FileName + "'.", ex); }
        }
        #endregion Type list files

        #region IRecurSerializable
        private const int ClassVersion = 0;
        /// <summary>
        /// Keeps the folder types were last added from and the column widths.
        /// </summary>
        public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, AssemblyDirectory_);
            info.AddValue(prefix + 2, lv_Types.Columns.Cast<ColumnHeader>().Select(cx => cx.Width).ToArray());
        }
        public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            info.GetInt32(prefix + 0);
            AssemblyDirectory_ = info.GetString(prefix + 1);
            if (info.GetValue(prefix + 2, typeof(int[])) is int[] widths)
                for (int i = 0; i < Math.Min(widths.Length, lv_Types.Columns.Count); i++) lv_Types.Columns[i].Width = widths[i];
        }
        #endregion IRecurSerializable
    }
}
