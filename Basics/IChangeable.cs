namespace Basics {
    using System;

    /// <summary>
    /// An object that knows whether its data changed since it was last saved or loaded.
    /// </summary>
    public interface IChangeable {

        bool DataChanged { get; set; }

        /// <summary>
        /// Raised when <see cref="DataChanged"/> takes another value.
        /// </summary>
        event EventHandler DataChangedChanged;
    }
}
