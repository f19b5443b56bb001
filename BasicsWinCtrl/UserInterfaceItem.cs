using System;
using System.Drawing;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Something the user sees by name, icon and tool tip, e.g. a calibration function or an MLC
    /// design. Changing one of them marks the item changed (DataChanged, DataModified) and raises
    /// ParameterModified. Name, description and icon are serialized (the icon by its image).
    /// </summary>
    public class UserInterfaceItem : ObjectBaseChangeableModifiableExceptionRequester, IRecurSerializable, ICloneable
    {
        #region Constructor
        public UserInterfaceItem()
        {
            Name_ = NameDefault;
        }
        public UserInterfaceItem(UserInterfaceItem From)
            : base(From)
        {
            if (From == null) return;
            Name_ = From.Name_;
            ToolTipText_ = From.ToolTipText_;
            Icon_ = From.Icon_;
        }
        #endregion Constructor

        #region Properties
        /// <summary>
        /// The name a new item gets.
        /// </summary>
        public virtual string NameDefault => GetType().Name;

        private string Name_;
        public string Name
        {
            get => Name_;
            set { if (Name_ == value) return; Name_ = value; OnParameterModified(); }
        }
        private string ToolTipText_ = string.Empty;
        /// <summary>
        /// The description shown as tool tip.
        /// </summary>
        public string ToolTipText
        {
            get => ToolTipText_;
            set { if (ToolTipText_ == value) return; ToolTipText_ = value ?? string.Empty; OnParameterModified(); }
        }
        private Icon Icon_;
        public Icon Icon
        {
            get => Icon_;
            set { if (Icon_ == value) return; Icon_ = value; OnParameterModified(); }
        }

        /// <summary>
        /// Raised when name, description or icon change.
        /// </summary>
        public event EventHandler ParameterModified;
        protected void OnParameterModified()
        {
            DataChanged = true;
            ParameterModified?.Invoke(this, EventArgs.Empty);
        }

        public override string ToString() => Name ?? string.Empty;
        #endregion Properties

        #region Copy
        /// <summary>
        /// Takes name, description and icon of From.
        /// </summary>
        public virtual void CopyFrom(UserInterfaceItem From)
        {
            if (From == null) return;
            Name = From.Name;
            ToolTipText = From.ToolTipText;
            Icon = From.Icon;
        }
        public virtual object Clone() => new UserInterfaceItem(this);
        #endregion Copy

        #region IRecurSerializable
        private const int ClassVersion = 0;
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_UII";
            info.AddValue(prefix + 0, ClassVersion);
            info.AddValue(prefix + 1, Name_);
            info.AddValue(prefix + 2, ToolTipText_);
            byte[] icon = null;
            if (Icon_ != null)
            {
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    Icon_.Save(ms);
                    icon = ms.ToArray();
                }
            }
            info.AddValue(prefix + 3, icon);
        }
        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_UII";
            info.GetInt32(prefix + 0);
            Name_ = info.GetString(prefix + 1);
            ToolTipText_ = info.GetString(prefix + 2) ?? string.Empty;
            byte[] icon = info.GetValue(prefix + 3, typeof(byte[])) as byte[];
            if (icon != null && icon.Length > 0)
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(icon)) Icon_ = new Icon(ms);
        }
        #endregion IRecurSerializable
    }
}
