/*
 * Keeps recently used file names, newest first, on top of the generic history buffer, and saves or
 * restores its limit and names under the keys prefix_0 and prefix_1.
 */
namespace Basics {
    using System;

    /// <summary>
    /// The most recently used file names, newest first; a name is kept once, compared without case.
    /// </summary>
    public class HistoryFileName : HistoryBuffer<string>, IRecurSerializable {

        public HistoryFileName() {
            // "C:\A.txt" and "c:\a.TXT" count as one entry, so adding the second moves it to the
            // front with the new spelling.
            IsSameObject = (s1, s2) => string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        public string[] ToArray() {
            return Objects;
        }

        #region IRecurSerializable Members

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            info.AddValue(prefix + "0", LengthMax);
            info.AddValue(prefix + "1", Objects);
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            // The limit is restored first; otherwise a saved list of 20 names would be cut to the
            // current limit of 16.
            LengthMax = info.GetInt32(prefix + "0");
            Objects = info.GetValue(prefix + "1", typeof(string[])) as string[];
        }

        #endregion
    }
}
