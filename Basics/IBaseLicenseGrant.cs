namespace Basics {
    using System;
    using System.ComponentModel;

    /// <summary>
    /// A licence grant that <see cref="BaseLicenseProvider"/> loads from a signed licence module.
    /// This library holds no implementation of it.
    /// </summary>
    public interface IBaseLicenseGrant {

        /// <summary>
        /// Gets the licence for <paramref name="type"/>, or null when the type is not granted.
        /// </summary>
        License GetGrant(LicenseContext context, Type type, object instance);
    }
}
