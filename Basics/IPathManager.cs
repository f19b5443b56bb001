namespace Basics {

    /// <summary>
    /// Finds the folder and files of one kind of document (one file extension).
    /// </summary>
    public interface IPathManager {

        /// <summary>
        /// Gets the file extension with its leading dot, for example ".Calib".
        /// </summary>
        string Ext { get; }

        /// <summary>
        /// Gets the further extensions accepted for this kind of file, each with its leading dot.
        /// </summary>
        string[] ExtAlternative { get; }

        /// <summary>
        /// Accepts a further extension, described in the file dialog filter by <paramref name="Description"/>.
        /// </summary>
        void ExtAlternativeAdd(string Ext, string Description);

        /// <summary>
        /// Gets the file dialog filter.
        /// </summary>
        string Filter { get; }

        /// <summary>
        /// Gets or sets the folder in use; until one is set, <see cref="DirectoryDefault"/>.
        /// </summary>
        string Directory { get; set; }

        /// <summary>
        /// Gets the first existing folder of those this manager searches.
        /// </summary>
        string DirectoryDefault { get; }

        /// <summary>
        /// Gets the full path of a file: a bare name gets the extension and the folder where such a
        /// file exists, or else the folder in use.
        /// </summary>
        string Path(string FileName);
    }
}
