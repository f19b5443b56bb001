namespace FilmQaWinCtrl {
    using System.ComponentModel;
    using Basics;
    // do not change this namespace, otherwise the licenseconfig.exe must also be changed

    // do not change the class name either, otherwise the licenseconfig.exe utility must also be changed
    [LicenseProvider(typeof(BaseLicenseProvider))]
    public class PhysicsQA_LicenseBlock {
        /// <summary>
        /// Empty constructor; the LicenseProvider attribute on the class is what ties it to
        /// BaseLicenseProvider, so the class needs no members.
        /// </summary>
        public PhysicsQA_LicenseBlock() {
        }
    }
}
