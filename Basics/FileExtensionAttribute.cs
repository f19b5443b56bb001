namespace Basics {
    using System;

    /// <summary>
    /// Names the file extensions (without dot) that a reader or writer class handles.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class FileExtensionAttribute : Attribute {

        public FileExtensionAttribute(params string[] Extensions) {
            this.Extensions = Extensions ?? new string[0];
        }

        public string[] Extensions { get; private set; }

        /// <summary>
        /// Gets the extensions of <paramref name="Type"/>, or none.
        /// </summary>
        public static string[] GetExtensions(Type Type) {
            FileExtensionAttribute fea = Type == null ? null : GetCustomAttribute(Type, typeof(FileExtensionAttribute), true) as FileExtensionAttribute;
            return fea == null ? new string[0] : fea.Extensions.Clone() as string[];
        }
    }
}
