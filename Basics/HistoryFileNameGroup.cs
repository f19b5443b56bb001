namespace Basics {
    using System;
    using System.Drawing;
    using System.IO;
    using BasicsWinCtrl;

    /// <summary>
    /// The most recently used groups of files (files opened together), newest first; a group of the
    /// same files (compared without case) is kept once.
    /// </summary>
    public class HistoryFileNameGroup : IRecurSerializable {

        /// <summary>
        /// One group of files, shown in menus by name, icon and tool tip.
        /// </summary>
        public class FileNameEntry : UserInterfaceItem {

            private string[] FileNames_ = new string[0];

            public FileNameEntry() {
            }

            /// <summary>
            /// A group named after its first file and its size, for example "scan01.tif (+2 files)",
            /// with the list of files as tool tip and the icon of the first file.
            /// </summary>
            public FileNameEntry(string[] FileNames) {
                FileNames_ = FileNames == null ? new string[0] : FileNames.Clone() as string[];
                string first = FileNames_.Length > 0 ? Path.GetFileName(FileNames_[0]) : string.Empty;
                Name = FileNames_.Length > 1 ? first + " (+" + (FileNames_.Length - 1) + " file" + (FileNames_.Length - 1).IsPlural("s") + ")" : first;
                ToolTipText = string.Join("\n", FileNames_);
                Icon = FileIcon(FileNames_.Length > 0 ? FileNames_[0] : null);
            }

            /// <summary>
            /// The icon the system associates with the file; the application icon where the file is
            /// gone or the system has none.
            /// </summary>
            private static Icon FileIcon(string FileName) {
                try {
                    if (FileName != null && File.Exists(FileName))
                        return Icon.ExtractAssociatedIcon(FileName) ?? SystemIcons.Application;
                } catch (Exception) {
                    // No associated icon can be had here; the application icon stands in.
                }
                return SystemIcons.Application;
            }

            /// <summary>
            /// Gets the full paths of the files of the group.
            /// </summary>
            public string[] FileNames {
                get { return FileNames_.Clone() as string[]; }
            }

            public override object Clone() {
                FileNameEntry e = new FileNameEntry(FileNames_);
                e.CopyFrom(this);
                return e;
            }

            public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
                base.GetObjectData(prefix + "b", info, context);
                info.AddValue(prefix + "_0", FileNames_);
            }

            public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
                base.SetObjectData(prefix + "b", info, context);
                FileNames_ = info.GetValue(prefix + "_0", typeof(string[])) as string[] ?? new string[0];
            }
        }

        private readonly HistoryBuffer<FileNameEntry> Entries_ = new HistoryBuffer<FileNameEntry>();

        public HistoryFileNameGroup() {
            Entries_.IsSameObject = (e1, e2) => SameFiles(e1.FileNames, e2.FileNames);
        }

        private static bool SameFiles(string[] f1, string[] f2) {
            if (f1.Length != f2.Length)
                return false;
            for (int i = 0; i < f1.Length; i++)
                if (!string.Equals(f1[i], f2[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            return true;
        }

        public int Length {
            get { return Entries_.Length; }
        }

        /// <summary>
        /// Puts the group of files in front.
        /// </summary>
        public void Add(string[] FileNames) {
            if (FileNames.LengthSafe() == 0)
                return;
            Entries_.Add(new FileNameEntry(FileNames));
        }

        /// <summary>
        /// Gets the groups, newest first.
        /// </summary>
        public FileNameEntry[] ToArray() {
            return Entries_.Objects;
        }

        /// <summary>
        /// Gets the newest group with this name, or null.
        /// </summary>
        public FileNameEntry this[string Name] {
            get { return Entries_.Objects.First(ex => ex.Name == Name); }
        }

        #region IRecurSerializable Members

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            info.AddValue(prefix + "0", Entries_.LengthMax);
            info.AddValue(prefix + "1", Entries_.Objects);
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            Entries_.LengthMax = info.GetInt32(prefix + "0");
            Entries_.Objects = info.GetValue(prefix + "1", typeof(FileNameEntry[])) as FileNameEntry[];
        }

        #endregion
    }
}
