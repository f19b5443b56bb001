using System;
using System.Drawing;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Names the icon a class, enum value or property is shown with. The name is the bare resource
    /// name of Resources.Icons; DrawingFormsExtensions.DisplayIcon reads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public class DisplayIconAttribute : Attribute
    {
        #region Constructor
        public DisplayIconAttribute(string IconName)
        {
            IconName_ = IconName;
        }
        #endregion Constructor

        #region Properties
        private readonly string IconName_;

        /// <summary>
        /// A fresh Icon read from the resources on every call, so the caller owns it.
        /// </summary>
        public Icon Icon => Resources.Icons.Get(IconName_);
        #endregion Properties
    }
}
