namespace Basics {
    using System.ComponentModel;

    /// <summary>
    /// The licence that a grant hands to <see cref="BaseLicenseProvider"/>; it carries the key the
    /// provider and the licensed classes compare.
    /// </summary>
    public class BaseLicense : License {

        private readonly string LicenseKey_;

        public BaseLicense(string LicenseKey) {
            LicenseKey_ = LicenseKey;
        }

        public override string LicenseKey {
            get { return LicenseKey_; }
        }

        /// <summary>
        /// The licence holds no resources, so there is nothing to release.
        /// </summary>
        public override void Dispose() {
        }
    }
}
