namespace Basics {
    using System.ComponentModel;

    /// <summary>
    /// Asks whether a licensed block of functions may be used.
    /// </summary>
    public static class WorkerLicense {

        /// <summary>
        /// True if the licence provider of the block class <typeparamref name="T"/> (its
        /// LicenseProvider attribute) grants a licence for it; this class grants nothing itself.
        /// </summary>
        public static bool Valid<T>() {
            return LicenseManager.IsValid(typeof(T));
        }
    }
}
