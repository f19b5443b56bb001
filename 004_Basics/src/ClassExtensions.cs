namespace Basics {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Extension methods on framework types (arrays, strings, collections, ...) used throughout the
    /// parts.
    /// </summary>
    public static class ClassExtensions {

        #region arrays

        /// <summary>
        /// Gets the length of an array, 0 for null.
        /// </summary>
        public static int LengthSafe<T>(this T[] a) {
            return a == null ? 0 : a.Length;
        }

        /// <summary>
        /// Gets the index of the first element equal to <paramref name="Item"/>, or -1.
        /// </summary>
        public static int IndexOf<T>(this T[] a, T Item) {
            return a == null ? -1 : Array.IndexOf(a, Item);
        }

        /// <summary>
        /// Gets the index of the first element that matches, or -1.
        /// </summary>
        public static int IndexOfFirst<T>(this T[] a, Func<T, bool> Match) {
            if (a == null)
                return -1;
            for (int i = 0; i < a.Length; i++)
                if (Match(a[i]))
                    return i;
            return -1;
        }

        /// <summary>
        /// Maps every element; null gives null.
        /// </summary>
        public static R[] Convert<T, R>(this T[] a, Func<T, R> Converter) {
            if (a == null)
                return null;
            R[] r = new R[a.Length];
            for (int i = 0; i < a.Length; i++)
                r[i] = Converter(a[i]);
            return r;
        }

        /// <summary>
        /// Maps every element to an array and joins these arrays in order; null arrays add nothing.
        /// </summary>
        public static R[] Collect<T, R>(this T[] a, Func<T, R[]> Collector) {
            List<R> l = new List<R>();
            if (a != null)
                for (int i = 0; i < a.Length; i++) {
                    R[] ri = Collector(a[i]);
                    if (ri != null)
                        l.AddRange(ri);
                }
            return l.ToArray();
        }

        /// <summary>
        /// Adds up the counts that <paramref name="Counter"/> gives for the elements; for example the
        /// total number of values of all keys from the number of values of each key.
        /// </summary>
        public static int Count<T>(this T[] a, Func<T, int> Counter) {
            int n = 0;
            if (a != null)
                for (int i = 0; i < a.Length; i++)
                    n += Counter(a[i]);
            return n;
        }

        /// <summary>
        /// Gets a copy without the elements equal to <paramref name="Item"/>.
        /// </summary>
        public static T[] Remove<T>(this T[] a, T Item) {
            if (a == null)
                return null;
            List<T> l = new List<T>(a.Length);
            for (int i = 0; i < a.Length; i++)
                if (!EqualityComparer<T>.Default.Equals(a[i], Item))
                    l.Add(a[i]);
            return l.ToArray();
        }

        /// <summary>
        /// Joins the strings, separated by <paramref name="Hyphen"/>.
        /// </summary>
        public static string Concat(this string[] a, string Hyphen) {
            return a == null ? string.Empty : string.Join(Hyphen ?? string.Empty, a);
        }

        public static string Concat(this string[] a, char Hyphen) {
            return a == null ? string.Empty : string.Join(Hyphen.ToString(), a);
        }

        /// <summary>
        /// Lists the messages of the exceptions and of their inner exceptions, each beginning with
        /// <paramref name="Hyphen"/>.
        /// </summary>
        public static string ToString(this Exception[] a, string Hyphen) {
            StringBuilder sb = new StringBuilder();
            if (a != null)
                for (int i = 0; i < a.Length; i++)
                    for (Exception ex = a[i]; ex != null; ex = ex.InnerException)
                        sb.Append(Hyphen).Append(ex.Message);
            return sb.ToString();
        }

        #endregion

        #region collections

        public static T[] ToArray<T>(this ArrayList l) {
            return l == null ? null : l.ToArray(typeof(T)) as T[];
        }

        #endregion

        #region strings

        /// <summary>
        /// True for null, empty and blank strings.
        /// </summary>
        public static bool IsNullOrTrimmedEmpty(this string s) {
            return s == null || s.Trim().Length == 0;
        }

        #endregion

        #region Uri

        /// <summary>
        /// Gets the local path of a file URI, for example the code base of an assembly, and the
        /// absolute URI otherwise.
        /// </summary>
        public static string AbsoluteOrFilePath(this Uri uri) {
            return uri.IsFile ? uri.LocalPath : uri.AbsoluteUri;
        }

        #endregion
    }
}
