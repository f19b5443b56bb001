/*
 * Groups fixed strings under a nested class so callers read them by name; as const fields, their
 * values are compiled into each caller.
 */
namespace Resources
{
    public static class Constants
    {
        #region Include
        public static class Strings
        {
            public const string UpdateURL = "http://www.updates.example/version.xml";
            public const string ServicesInfoURL = "https://www.updates.example/services/info.php";
            public const string ServicesUploadURL = "https://www.updates.example/services/upload.php";
            public const string Hello = "Hello";
        }
        #endregion Include
    }
}
