namespace Basics {
    using System;

    /// <summary>
    /// An object that reports each modification of its data.
    /// </summary>
    public interface IModifiable {

        event EventHandler DataModified;
    }
}
