/*
 * Does the same lookup as Images, but for .png resources. Get appends .png to the shared
 * Resources.Images. prefix, so a PNG and a BMP with the same base name stay distinct, and each
 * call decodes a new Image.
 */
namespace Resources
{
    using System.Drawing;
    using System.Reflection;

    public static class pngImages
    {
        #region Internal vars
        private static Assembly ResourceAssembly_;
        private const string suffix = ".png";
        #endregion Internal vars

        #region Properties
        private static Assembly ResourceAssembly
        {
            get
            {
                if (ResourceAssembly_ == null)
                    ResourceAssembly_ = typeof(Icons).Assembly;
                return ResourceAssembly_;
            }
        }
        #endregion Properties

        #region Public Methods
        public static Image Get(string Name)
        {
            return Image.FromStream(ResourceAssembly.GetManifestResourceStream("Resources.Images." + Name + suffix));
        }
        #endregion Public Methods

        #region Predefined
        public class PreDef
        {

            public static Image dorbeliaLogo
            {
                get
                {
                    return pngImages.Get("dorbeliaLogo");
                }
            }

            public static Image gafchromicLogo
            {
                // The resource name differs in case from the property name, and lookup uses the
                // exact string, so the embedded file must be named
                // Resources.Images.GAFChromicLogo.png.
                get
                {
                    return pngImages.Get("GAFChromicLogo");
                }
            }
        }
        #endregion Predefined
    }
}
