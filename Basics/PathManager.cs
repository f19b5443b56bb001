namespace Basics {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Finds the files of one kind of document. The folders searched, in this order, are those
    /// listed by the environment variable, the folder <see cref="Directory_EntryApplication"/>
    /// beside the program, and the shared folder <see cref="Directory_Shared"/> of all users and
    /// then of the current user.
    /// </summary>
    public class PathManager : IPathManager {

        private readonly List<string> ExtAlternative_ = new List<string>();
        private string Directory_ = null;

        /// <param name="Ext">File extension, with or without its leading dot.</param>
        /// <param name="Name_EnvironmentVariable">Name of the environment variable that lists folders.</param>
        /// <param name="Directory_EntryApplication">Folder name below the program's folder.</param>
        /// <param name="Directory_Shared">Folder name below the shared application data folder.</param>
        public PathManager(string Ext, string Name_EnvironmentVariable, string Directory_EntryApplication, string Directory_Shared) {
            this.Ext = (Ext == null || Ext.Length == 0) ? string.Empty : "." + Ext.TrimStart('.');
            Name_EnvironmentVarariable = Name_EnvironmentVariable;
            this.Directory_EntryApplication = Directory_EntryApplication ?? string.Empty;
            this.Directory_Shared = Directory_Shared ?? string.Empty;
            Filter = "(*" + this.Ext + ")|*" + this.Ext + "|All files (*.*)|*.*";
        }

        public string Name_EnvironmentVarariable { get; private set; }

        public string Directory_EntryApplication { get; private set; }

        public string Directory_Shared { get; private set; }

        public string Ext { get; private set; }

        public string Filter { get; set; }

        public string[] ExtAlternative {
            get { return ExtAlternative_.ToArray(); }
        }

        /// <summary>
        /// Adds the extension once and appends it to the filter in front of "All files".
        /// </summary>
        public void ExtAlternativeAdd(string Ext, string Description) {
            if (Ext == null || Ext.Trim('.').Length == 0 || ExtAlternative_.Contains(Ext))
                return;
            ExtAlternative_.Add(Ext);
            string e = "." + Ext.TrimStart('.');
            string f = Description + " (*" + e + ")|*" + e;
            int iAll = Filter.IndexOf("All files (*.*)");
            Filter = iAll > 0 ? Filter.Substring(0, iAll) + f + "|" + Filter.Substring(iAll) : f + "|" + Filter;
        }

        /// <summary>
        /// Gets the folders searched, in order; they need not exist.
        /// </summary>
        private string[] Locations {
            get {
                List<string> l = new List<string>();
                if (!string.IsNullOrEmpty(Name_EnvironmentVarariable))
                    l.AddRange(EnvironmentVariable.Value2Locations(EnvironmentVariable.Get(Name_EnvironmentVarariable)));
                Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                string dirApp = System.IO.Path.GetDirectoryName(new Uri(asm.CodeBase).AbsoluteOrFilePath());
                l.Add(System.IO.Path.Combine(dirApp, Directory_EntryApplication));
                l.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Directory_Shared));
                l.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Directory_Shared));
                return l.ToArray();
            }
        }

        /// <summary>
        /// The first existing folder searched. When none exists, the current user's shared folder
        /// is created, so documents can always be saved.
        /// </summary>
        public string DirectoryDefault {
            get {
                string[] locs = Locations;
                for (int i = 0; i < locs.Length; i++)
                    if (System.IO.Directory.Exists(locs[i]))
                        return locs[i];
                System.IO.Directory.CreateDirectory(locs[locs.Length - 1]);
                return locs[locs.Length - 1];
            }
        }

        public string Directory {
            get { return Directory_ ?? DirectoryDefault; }
            set { Directory_ = string.IsNullOrEmpty(value) ? null : value; }
        }

        public string Path(string FileName) {
            if (!System.IO.Path.HasExtension(FileName))
                FileName += Ext;
            if (System.IO.Path.IsPathRooted(FileName))
                return FileName;
            if (Directory_ == null) {
                string[] locs = Locations;
                for (int i = 0; i < locs.Length; i++) {
                    string fn = System.IO.Path.Combine(locs[i], FileName);
                    if (File.Exists(fn))
                        return fn;
                }
            }
            return System.IO.Path.Combine(Directory, FileName);
        }
    }
}
