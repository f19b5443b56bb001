namespace Basics {
    using System;

    /// <summary>
    /// The name the user sees for an interface, for example the kind of treatment object a
    /// dependence asks for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface, Inherited = false, AllowMultiple = false)]
    public class DisplayNameInterfaceAttribute : Attribute {

        public DisplayNameInterfaceAttribute(string DisplayName) {
            this.DisplayName = DisplayName;
        }

        public string DisplayName { get; private set; }
    }
}
