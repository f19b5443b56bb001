/*
 * Loads bitmap images embedded as manifest resources in the assembly that defines Icons. Get turns
 * a short name into a full resource name with a fixed prefix and the .bmp suffix, then decodes the
 * stream. The PreDef properties call Get with fixed names. Only the assembly is cached, so every
 * call decodes a new Image that the caller owns.
 */
namespace Resources
{
    using System.Drawing;
    using System.Reflection;

    public static class Images
    {
        #region Internal vars
        /// <summary>
        /// Backing field for ResourceAssembly; it stays null until the first lookup.
        /// </summary>
        private static Assembly ResourceAssembly_;
        private const string suffix = ".bmp";
        #endregion Internal vars

        #region Properties
        private static Assembly ResourceAssembly
        {
            get
            {
                // Resolved on first use and reused by every later Get.
                if (ResourceAssembly_ == null)
                    ResourceAssembly_ = typeof(Icons).Assembly;
                return ResourceAssembly_;
            }
        }
        #endregion Properties

        #region Public Methods
        public static Image Get(string Name)
        {
            // For example, Get("LogoCancer") looks up "Resources.Images.LogoCancer.bmp". The name
            // must match exactly; if no resource has it, the stream is null and FromStream fails.
            return Image.FromStream(ResourceAssembly.GetManifestResourceStream("Resources.Images." + Name + suffix));
        }
        #endregion Public Methods

        #region Predefined
        public class PreDef {

            /// <summary>
            /// Each read decodes a fresh Image, so repeated reads return distinct objects.
            /// </summary>
            public static Image GafChromicBannerPro2015
            {
                get
                {
                    return Images.Get("GafChromicBannerPro2015");
                }
            }

            public static Image GafChromicBannerPro2016
            {
                get
                {
                    return Images.Get("GafChromicBannerPro2016");
                }
            }

            public static Image GafChromicBannerPro2017
            {
                get
                {
                    return Images.Get("GafChromicBannerPro2017");
                }
            }

            public static Image GafchromicBannerProV7noCE
            {
                get
                {
                    return Images.Get("GafchromicBannerProV7noCE");
                }
            }

            public static Image GafChromicBannerXR2015
            {
                get
                {
                    return Images.Get("GafChromicBannerXR2015");
                }
            }

            public static Image GafChromicBannerXR2016
            {
                get
                {
                    return Images.Get("GafChromicBannerXR2016");
                }
            }

            public static Image GafChromicBannerXR2017
            {
                get
                {
                    return Images.Get("GafChromicBannerXR2017");
                }
            }

            public static Image LogoCancer
            {
                get
                {
                    return Images.Get("LogoCancer");
                }
            }
        }
        #endregion Predefined
    }
}
