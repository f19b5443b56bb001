namespace Basics {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// Extension methods on framework types (arrays, strings, numbers, types, ...) and on ranges,
    /// used throughout the parts. Methods that only read an array take an
    /// <see cref="IReadOnlyList{T}"/>, so they serve arrays and <see cref="ArrayReadOnlyScalar{T}"/> alike.
    /// </summary>
    public static class ClassExtensions {

        #region arrays: reading

        /// <summary>
        /// Gets the length of an array, 0 for null.
        /// </summary>
        public static int LengthSafe<T>(this IReadOnlyList<T> a) {
            return a == null ? 0 : a.Count;
        }

        public static bool IsNullOrEmpty<T>(this IReadOnlyList<T> a) {
            return a == null || a.Count == 0;
        }

        public static bool IsNotNullOrEmpty<T>(this IReadOnlyList<T> a) {
            return a != null && a.Count > 0;
        }

        /// <summary>
        /// True if <paramref name="Index"/> is a position of the array.
        /// </summary>
        public static bool IndexValid<T>(this IReadOnlyList<T> a, int Index) {
            return a != null && Index >= 0 && Index < a.Count;
        }

        public static bool IndexNotValid<T>(this IReadOnlyList<T> a, int Index) {
            return !a.IndexValid(Index);
        }

        /// <summary>
        /// Gets the element at <paramref name="Index"/>, or the default for a null array or an
        /// invalid index.
        /// </summary>
        public static T GetSafe<T>(this IReadOnlyList<T> a, int Index) {
            return a.IndexValid(Index) ? a[Index] : default(T);
        }

        /// <summary>
        /// Gets the index of the first element equal to <paramref name="Item"/>, or -1.
        /// </summary>
        public static int IndexOf<T>(this IReadOnlyList<T> a, T Item) {
            if (a != null)
                for (int i = 0; i < a.Count; i++)
                    if (EqualityComparer<T>.Default.Equals(a[i], Item))
                        return i;
            return -1;
        }

        /// <summary>
        /// Gets the index of the first element that matches, or -1.
        /// </summary>
        public static int IndexOfFirst<T>(this IReadOnlyList<T> a, Func<T, bool> Match) {
            if (a != null)
                for (int i = 0; i < a.Count; i++)
                    if (Match(a[i]))
                        return i;
            return -1;
        }

        /// <summary>
        /// Gets the index of the first element at or after <paramref name="Start"/> that matches, or -1.
        /// </summary>
        public static int IndexOfFirst<T>(this IReadOnlyList<T> a, int Start, Func<T, bool> Match) {
            if (a != null)
                for (int i = Math.Max(0, Start); i < a.Count; i++)
                    if (Match(a[i]))
                        return i;
            return -1;
        }

        /// <summary>
        /// Gets the index of the last element that matches, or -1.
        /// </summary>
        public static int IndexOfLast<T>(this IReadOnlyList<T> a, Func<T, bool> Match) {
            return a == null ? -1 : a.IndexOfLast(a.Count - 1, Match);
        }

        /// <summary>
        /// Gets the index of the last element at or before <paramref name="Start"/> that matches, or -1.
        /// </summary>
        public static int IndexOfLast<T>(this IReadOnlyList<T> a, int Start, Func<T, bool> Match) {
            if (a != null)
                for (int i = Math.Min(Start, a.Count - 1); i >= 0; i--)
                    if (Match(a[i]))
                        return i;
            return -1;
        }

        /// <summary>
        /// Gets the index of the element with the largest value of <paramref name="Value"/>, or -1
        /// for an empty array.
        /// </summary>
        public static int IndexOfMaximum<T>(this IReadOnlyList<T> a, Func<T, double> Value) {
            int iMax = -1;
            double vMax = double.NegativeInfinity;
            for (int i = 0; i < a.LengthSafe(); i++) {
                double v = Value(a[i]);
                if (iMax < 0 || v > vMax) {
                    iMax = i;
                    vMax = v;
                }
            }
            return iMax;
        }

        /// <summary>
        /// Gets the element with the largest value of <paramref name="Value"/>; the default for an
        /// empty array.
        /// </summary>
        public static T Maximum<T>(this IReadOnlyList<T> a, Func<T, double> Value) {
            int i = a.IndexOfMaximum(Value);
            return i < 0 ? default(T) : a[i];
        }

        /// <summary>
        /// Gets the largest value of <paramref name="Value"/> over the elements; NaN for an empty array.
        /// </summary>
        public static double MaximumValue<T>(this IReadOnlyList<T> a, Func<T, double> Value) {
            int i = a.IndexOfMaximum(Value);
            return i < 0 ? double.NaN : Value(a[i]);
        }

        /// <summary>
        /// Gets the largest integer value of <paramref name="Value"/> over the elements (a count or a
        /// size, for example); 0 for an empty array.
        /// </summary>
        public static int MaximumValue<T>(this IReadOnlyList<T> a, Func<T, int> Value) {
            int m = 0;
            for (int i = 0; i < a.LengthSafe(); i++)
                m = i == 0 ? Value(a[i]) : Math.Max(m, Value(a[i]));
            return m;
        }

        /// <summary>
        /// Gets the first element, or the default for a null or empty array.
        /// </summary>
        public static T First<T>(this IReadOnlyList<T> a) {
            return a.LengthSafe() > 0 ? a[0] : default(T);
        }

        /// <summary>
        /// Gets the first element that matches, or the default if none does.
        /// </summary>
        public static T First<T>(this IReadOnlyList<T> a, Func<T, bool> Match) {
            int i = a.IndexOfFirst(Match);
            return i < 0 ? default(T) : a[i];
        }

        /// <summary>
        /// Gets the element that <paramref name="Compare"/> sorts first (the earliest of equal ones),
        /// or the default for a null or empty array.
        /// </summary>
        public static T First<T>(this IReadOnlyList<T> a, Comparison<T> Compare) {
            if (a.LengthSafe() == 0)
                return default(T);
            T r = a[0];
            for (int i = 1; i < a.Count; i++)
                if (Compare(a[i], r) < 0)
                    r = a[i];
            return r;
        }

        /// <summary>
        /// Gets the last element, or the default for a null or empty array.
        /// </summary>
        public static T Last<T>(this IReadOnlyList<T> a) {
            return a.LengthSafe() > 0 ? a[a.Count - 1] : default(T);
        }

        /// <summary>
        /// Gets the first element that is not null, or <paramref name="Default"/> if there is none.
        /// </summary>
        public static T FirstNoneNull<T>(this IReadOnlyList<T> a, T Default = default(T)) where T : class {
            for (int i = 0; i < a.LengthSafe(); i++)
                if (a[i] != null)
                    return a[i];
            return Default;
        }

        /// <summary>
        /// Maps every element; null gives null. (For arrays this overload is preferred over the one
        /// with index, also where a method group fits both.)
        /// </summary>
        public static R[] Convert<T, R>(this T[] a, Func<T, R> Converter) {
            return ((IReadOnlyList<T>)a).Convert(Converter);
        }

        /// <summary>
        /// Maps every element; null gives null.
        /// </summary>
        public static R[] Convert<T, R>(this IReadOnlyList<T> a, Func<T, R> Converter) {
            if (a == null)
                return null;
            R[] r = new R[a.Count];
            for (int i = 0; i < r.Length; i++)
                r[i] = Converter(a[i]);
            return r;
        }

        /// <summary>
        /// Maps every element together with its index; null gives null.
        /// </summary>
        public static R[] Convert<T, R>(this IReadOnlyList<T> a, Func<T, int, R> Converter) {
            if (a == null)
                return null;
            R[] r = new R[a.Count];
            for (int i = 0; i < r.Length; i++)
                r[i] = Converter(a[i], i);
            return r;
        }

        /// <summary>
        /// Gets the elements that match, in order.
        /// </summary>
        public static T[] Filter<T>(this IReadOnlyList<T> a, Func<T, bool> Match) {
            List<T> l = new List<T>();
            for (int i = 0; i < a.LengthSafe(); i++)
                if (Match(a[i]))
                    l.Add(a[i]);
            return l.ToArray();
        }

        /// <summary>
        /// Gets the elements that match together with their index, in order.
        /// </summary>
        public static T[] Filter<T>(this IReadOnlyList<T> a, Func<T, int, bool> Match) {
            List<T> l = new List<T>();
            for (int i = 0; i < a.LengthSafe(); i++)
                if (Match(a[i], i))
                    l.Add(a[i]);
            return l.ToArray();
        }

        /// <summary>
        /// Gets the elements at the given positions, in the order of <paramref name="Indices"/>.
        /// </summary>
        public static T[] Filter<T>(this IReadOnlyList<T> a, int[] Indices) {
            if (Indices == null)
                return new T[0];
            T[] r = new T[Indices.Length];
            for (int i = 0; i < r.Length; i++)
                r[i] = a[Indices[i]];
            return r;
        }

        /// <summary>
        /// Gets the positions of the elements that match.
        /// </summary>
        public static int[] FilterToIndices<T>(this IReadOnlyList<T> a, Func<T, bool> Match) {
            List<int> l = new List<int>();
            for (int i = 0; i < a.LengthSafe(); i++)
                if (Match(a[i]))
                    l.Add(i);
            return l.ToArray();
        }

        /// <summary>
        /// Maps every element to an array and joins these arrays in order; null arrays add nothing.
        /// </summary>
        public static R[] Collect<T, R>(this IReadOnlyList<T> a, Func<T, R[]> Collector) {
            List<R> l = new List<R>();
            for (int i = 0; i < a.LengthSafe(); i++) {
                R[] ri = Collector(a[i]);
                if (ri != null)
                    l.AddRange(ri);
            }
            return l.ToArray();
        }

        /// <summary>
        /// Joins the arrays in order; null arrays add nothing.
        /// </summary>
        public static T[] Merge<T>(this IReadOnlyList<T[]> a) {
            return a.Collect(ax => ax);
        }

        /// <summary>
        /// Adds up the counts that <paramref name="Counter"/> gives for the elements; for example the
        /// total number of values of all keys from the number of values of each key.
        /// </summary>
        public static int Count<T>(this IReadOnlyList<T> a, Func<T, int> Counter) {
            int n = 0;
            for (int i = 0; i < a.LengthSafe(); i++)
                n += Counter(a[i]);
            return n;
        }

        /// <summary>
        /// Gets the number of elements that match.
        /// </summary>
        public static int Count<T>(this IReadOnlyList<T> a, Func<T, bool> Match) {
            int n = 0;
            for (int i = 0; i < a.LengthSafe(); i++)
                if (Match(a[i]))
                    n++;
            return n;
        }

        /// <summary>
        /// Combines the elements from first to last: f(f(a0, a1), a2) ...; the default for a null or
        /// empty array, the element itself for one element.
        /// </summary>
        public static T Accumulate<T>(this IReadOnlyList<T> a, Func<T, T, T> f) {
            if (a.LengthSafe() == 0)
                return default(T);
            T r = a[0];
            for (int i = 1; i < a.Count; i++)
                r = f(r, a[i]);
            return r;
        }

        /// <summary>
        /// Gets the elements in reverse order.
        /// </summary>
        public static T[] Reverse<T>(this IReadOnlyList<T> a) {
            int n = a.LengthSafe();
            T[] r = new T[n];
            for (int i = 0; i < n; i++)
                r[i] = a[n - 1 - i];
            return r;
        }

        /// <summary>
        /// Runs <paramref name="Action"/> on every element, in order.
        /// </summary>
        public static void Iterate<T>(this IReadOnlyList<T> a, Action<T> Action) {
            for (int i = 0; i < a.LengthSafe(); i++)
                Action(a[i]);
        }

        /// <summary>
        /// Runs <paramref name="Action"/> on every element and its index, in order.
        /// </summary>
        public static void Iterate<T>(this IReadOnlyList<T> a, Action<T, int> Action) {
            for (int i = 0; i < a.LengthSafe(); i++)
                Action(a[i], i);
        }

        /// <summary>
        /// True if both arrays are null, or have equal length and equal elements.
        /// </summary>
        public static bool SameAs<T>(this IReadOnlyList<T> a, IReadOnlyList<T> b) {
            if (a == null || b == null)
                return a == null && b == null;
            if (a.Count != b.Count)
                return false;
            for (int i = 0; i < a.Count; i++)
                if (!EqualityComparer<T>.Default.Equals(a[i], b[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// Gets the elements in order, each kept only if no earlier kept element equals it.
        /// </summary>
        public static T[] RemoveDoublets<T>(this IReadOnlyList<T> a) {
            return a.RemoveDoublets((x, y) => EqualityComparer<T>.Default.Equals(x, y));
        }

        /// <summary>
        /// Gets the elements in order, each kept only if no earlier kept element is the same by
        /// <paramref name="IsSame"/>.
        /// </summary>
        public static T[] RemoveDoublets<T>(this IReadOnlyList<T> a, Func<T, T, bool> IsSame) {
            List<T> l = new List<T>();
            for (int i = 0; i < a.LengthSafe(); i++)
                if (l.FindIndex(x => IsSame(x, a[i])) < 0)
                    l.Add(a[i]);
            return l.ToArray();
        }

        /// <summary>
        /// Gets the elements from <paramref name="Start"/> on.
        /// </summary>
        public static T[] Section<T>(this IReadOnlyList<T> a, int Start) {
            return a.Section(Start, a.LengthSafe() - Start);
        }

        /// <summary>
        /// Gets <paramref name="Length"/> elements from <paramref name="Start"/> on, fewer at the end.
        /// </summary>
        public static T[] Section<T>(this IReadOnlyList<T> a, int Start, int Length) {
            int n = Math.Max(0, Math.Min(Length, a.LengthSafe() - Start));
            T[] r = new T[n];
            for (int i = 0; i < n; i++)
                r[i] = a[Start + i];
            return r;
        }

        /// <summary>
        /// Gets the elements at the positions of the range, ends included.
        /// </summary>
        public static T[] Section<T>(this IReadOnlyList<T> a, RangeScalar<int> Range) {
            return Range == null ? new T[0] : a.Section(Range.Min, Range.Length());
        }

        /// <summary>
        /// Splits the array into consecutive pieces of the given lengths.
        /// </summary>
        public static T[][] Split<T>(this IReadOnlyList<T> a, int[] Lengths) {
            if (Lengths == null)
                return new T[0][];
            T[][] r = new T[Lengths.Length][];
            int k = 0;
            for (int i = 0; i < Lengths.Length; i++) {
                r[i] = a.Section(k, Lengths[i]);
                k += Lengths[i];
            }
            return r;
        }

        /// <summary>
        /// Splits the array into consecutive pieces of <paramref name="PartLength"/> elements, at
        /// most <paramref name="NumberOfParts"/> of them (a negative number: as many as the array
        /// fills). A shorter last piece is kept unless <paramref name="DropIncomplete"/> is set.
        /// </summary>
        public static T[][] Split<T>(this IReadOnlyList<T> a, int NumberOfParts, int PartLength, bool DropIncomplete = false) {
            if (PartLength <= 0)
                throw new ArgumentOutOfRangeException("PartLength", "Split: The part length must be positive, " + PartLength + " given.");
            int n = a.LengthSafe();
            int parts = DropIncomplete ? n / PartLength : (n + PartLength - 1) / PartLength;
            if (NumberOfParts >= 0)
                parts = Math.Min(parts, NumberOfParts);
            T[][] r = new T[parts][];
            for (int i = 0; i < parts; i++)
                r[i] = a.Section(i * PartLength, PartLength);
            return r;
        }

        /// <summary>
        /// Gets a new array of the elements followed by <paramref name="Items"/>.
        /// </summary>
        public static T[] Append<T>(this IReadOnlyList<T> a, params T[] Items) {
            List<T> l = new List<T>();
            if (a != null)
                l.AddRange(a);
            if (Items != null)
                l.AddRange(Items);
            return l.ToArray();
        }

        /// <summary>
        /// Gets a new array with <paramref name="Items"/> inserted at <paramref name="Index"/>.
        /// </summary>
        public static T[] Insert<T>(this IReadOnlyList<T> a, int Index, params T[] Items) {
            List<T> l = new List<T>();
            if (a != null)
                l.AddRange(a);
            l.InsertRange(Math.Max(0, Math.Min(Index, l.Count)), Items ?? new T[0]);
            return l.ToArray();
        }

        /// <summary>
        /// Gets a new array with <paramref name="Items"/> inserted at <paramref name="Index"/>, as
        /// <see cref="Insert"/> does.
        /// </summary>
        public static T[] InsertRange<T>(this IReadOnlyList<T> a, int Index, params T[] Items) {
            return a.Insert(Index, Items);
        }

        /// <summary>
        /// As <see cref="Insert"/>, but an item already in the array is not inserted again.
        /// </summary>
        public static T[] InsertIfNotExists<T>(this IReadOnlyList<T> a, int Index, T Item) {
            return a.IndexOf(Item) >= 0 ? a.Append() : a.Insert(Index, Item);
        }

        /// <summary>
        /// Gets a new array with the items appended that are not in it yet.
        /// </summary>
        public static T[] AddIfNotExists<T>(this IReadOnlyList<T> a, params T[] Items) {
            return a.AddIfNotExists((x, y) => EqualityComparer<T>.Default.Equals(x, y), Items);
        }

        /// <summary>
        /// Gets a new array with the items appended for which no element is the same by <paramref name="IsSame"/>.
        /// </summary>
        public static T[] AddIfNotExists<T>(this IReadOnlyList<T> a, Func<T, T, bool> IsSame, params T[] Items) {
            List<T> l = new List<T>();
            if (a != null)
                l.AddRange(a);
            if (Items != null)
                foreach (T t in Items)
                    if (l.FindIndex(x => IsSame(x, t)) < 0)
                        l.Add(t);
            return l.ToArray();
        }

        /// <summary>
        /// Gets a copy without the elements equal to one of <paramref name="Items"/>.
        /// </summary>
        public static T[] Remove<T>(this IReadOnlyList<T> a, params T[] Items) {
            if (a == null)
                return null;
            return a.Filter(x => Items.IndexOf(x) < 0);
        }

        /// <summary>
        /// Gets a copy without the elements that match.
        /// </summary>
        public static T[] Remove<T>(this IReadOnlyList<T> a, Func<T, bool> Match) {
            if (a == null)
                return null;
            return a.Filter(x => !Match(x));
        }

        /// <summary>
        /// Gets a copy without the element at <paramref name="Index"/>.
        /// </summary>
        public static T[] RemoveAt<T>(this IReadOnlyList<T> a, int Index) {
            if (a.IndexNotValid(Index))
                throw new ArgumentOutOfRangeException("Index", "RemoveAt: Index " + Index + " is outside the array of length " + a.LengthSafe() + ".");
            return a.Section(0, Index).Append(a.Section(Index + 1));
        }

        /// <summary>
        /// Gets a copy without the leading elements equal to <paramref name="Value"/>.
        /// </summary>
        public static T[] TrimStart<T>(this IReadOnlyList<T> a, T Value) {
            int i = 0;
            while (i < a.LengthSafe() && EqualityComparer<T>.Default.Equals(a[i], Value))
                i++;
            return a.Section(i);
        }

        /// <summary>
        /// Gets a copy without the trailing elements equal to <paramref name="Value"/>.
        /// </summary>
        public static T[] TrimEnd<T>(this IReadOnlyList<T> a, T Value) {
            int n = a.LengthSafe();
            while (n > 0 && EqualityComparer<T>.Default.Equals(a[n - 1], Value))
                n--;
            return a.Section(0, n);
        }

        /// <summary>
        /// Gets the element positions in the order that <paramref name="Compare"/> sorts the first
        /// <paramref name="Length"/> elements.
        /// </summary>
        public static int[] SortIndex<T>(this IReadOnlyList<T> a, int Length, Comparison<T> Compare) {
            int[] ix = new int[Math.Min(Length, a.LengthSafe())];
            for (int i = 0; i < ix.Length; i++)
                ix[i] = i;
            // A stable order: equal elements keep their positions.
            Array.Sort(ix, (i1, i2) => { int c = Compare(a[i1], a[i2]); return c != 0 ? c : i1.CompareTo(i2); });
            return ix;
        }

        /// <summary>
        /// Gets the elements in the order of <paramref name="Index"/>, as given by <see cref="SortIndex"/>.
        /// </summary>
        public static T[] SortFromIndex<T>(this IReadOnlyList<T> a, int[] Index) {
            return a.Filter(Index);
        }

        /// <summary>
        /// The reverse of <see cref="SortFromIndex"/>: puts element i at position Index[i], so that
        /// sorted values go back to the positions of the elements they were sorted from.
        /// </summary>
        public static T[] SortFromIndexRevers<T>(this IReadOnlyList<T> a, int[] Index) {
            if (a.LengthSafe() != Index.LengthSafe())
                throw new ArgumentException("SortFromIndexRevers: Array size mismatch, array length = " + a.LengthSafe() + ", index length = " + Index.LengthSafe() + ".");
            T[] r = new T[a.LengthSafe()];
            for (int i = 0; i < r.Length; i++)
                r[Index[i]] = a[i];
            return r;
        }

        /// <summary>
        /// Gets a copy sorted by <paramref name="Compare"/>; equal elements keep their order.
        /// </summary>
        public static T[] Sort<T>(this IReadOnlyList<T> a, Comparison<T> Compare) {
            if (a == null)
                return null;
            T[] r = a.ToArray();
            SortStable(r, r.Length, Compare);
            return r;
        }

        /// <summary>
        /// Gets a copy sorted by <paramref name="Compare"/>, in the reverse order if <paramref name="Reverse"/> is set.
        /// </summary>
        public static T[] Sort<T>(this IReadOnlyList<T> a, Comparison<T> Compare, bool Reverse) {
            return a.Sort(Reverse ? (x, y) => Compare(y, x) : Compare);
        }

        /// <summary>
        /// Sorts the first <paramref name="Length"/> elements in place; equal elements keep their
        /// order. The comparison need not be a strict order: the sort always ends.
        /// </summary>
        public static void Sort<T>(this T[] a, int Length, Comparison<T> Compare) {
            if (a != null)
                SortStable(a, Math.Min(Length, a.Length), Compare);
        }

        /// <summary>
        /// Sorts the numbers in place, ascending or, with <paramref name="Descending"/>, descending.
        /// </summary>
        public static void Sort(this double[] a, bool Descending) {
            if (a != null)
                SortStable(a, a.Length, Descending ? ((x, y) => y.CompareTo(x)) : (x, y) => x.CompareTo(y));
        }

        /// <summary>
        /// Merge sort of a[0 .. Length - 1]: stable, and it needs nothing of the comparison beyond
        /// its sign, so an inconsistent comparison gives some order instead of an exception.
        /// </summary>
        private static void SortStable<T>(T[] a, int Length, Comparison<T> Compare) {
            T[] b = new T[Length];
            for (int width = 1; width < Length; width *= 2) {
                for (int lo = 0; lo < Length; lo += 2 * width) {
                    int mid = Math.Min(lo + width, Length), hi = Math.Min(lo + 2 * width, Length);
                    int i = lo, j = mid, k = lo;
                    while (i < mid && j < hi)
                        b[k++] = Compare(a[j], a[i]) < 0 ? a[j++] : a[i++];
                    while (i < mid)
                        b[k++] = a[i++];
                    while (j < hi)
                        b[k++] = a[j++];
                }
                Array.Copy(b, a, Length);
            }
        }

        /// <summary>
        /// Gets a copy of the array in which each cloneable element is cloned.
        /// </summary>
        public static T[] CloneArray<T>(this IReadOnlyList<T> a) {
            return a.Convert(x => x.CloneSmart());
        }

        /// <summary>
        /// Gets a copy of the array in which each cloneable element is cloned; null for null.
        /// </summary>
        public static T[] CloneSmart<T>(this T[] a) {
            return a.CloneArray();
        }

        /// <summary>
        /// Gets a clone of a cloneable object, the object itself otherwise, and null for null.
        /// </summary>
        public static T CloneSmart<T>(this T Obj) {
            if (Obj is ICloneable)
                return (T)(Obj as ICloneable).Clone();
            return Obj;
        }

        /// <summary>
        /// Gets a copy of the elements as an array.
        /// </summary>
        public static T[] ToArray<T>(this IReadOnlyList<T> a) {
            return a.Section(0, a.LengthSafe());
        }

        /// <summary>
        /// Disposes each disposable element.
        /// </summary>
        public static void Dispose<T>(this IReadOnlyList<T> a) {
            for (int i = 0; i < a.LengthSafe(); i++)
                if (a[i] is IDisposable)
                    (a[i] as IDisposable).Dispose();
        }

        /// <summary>
        /// Gets one text with object per element.
        /// </summary>
        public static StringWithObject<T>[] ToStringWithObject<T>(this IReadOnlyList<T> a, ToStringConverter<T> Converter) {
            return a.Convert(x => new StringWithObject<T>(Converter(x), x));
        }


        /// <summary>
        /// Joins the strings, separated by <paramref name="Hyphen"/>.
        /// </summary>
        public static string Concat(this IReadOnlyList<string> a, string Hyphen) {
            return a == null ? string.Empty : string.Join(Hyphen ?? string.Empty, a);
        }

        public static string Concat(this IReadOnlyList<string> a, char Hyphen) {
            return a.Concat(Hyphen.ToString());
        }

        /// <summary>
        /// Joins the strings without separator.
        /// </summary>
        public static string Concat(this IReadOnlyList<string> a) {
            return a.Concat(string.Empty);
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

        #region arrays: writing

        /// <summary>
        /// Sets every element to <paramref name="Value"/> and returns the array.
        /// </summary>
        public static T[] AssignConst<T>(this T[] a, T Value) {
            for (int i = 0; i < a.LengthSafe(); i++)
                a[i] = Value;
            return a;
        }

        /// <summary>
        /// Sets every element to the value for its index and returns the array.
        /// </summary>
        public static T[] Assign<T>(this T[] a, Func<int, T> Value) {
            for (int i = 0; i < a.LengthSafe(); i++)
                a[i] = Value(i);
            return a;
        }

        /// <summary>
        /// Sets every element to the value for its two indices and returns the array.
        /// </summary>
        public static T[,] Assign<T>(this T[,] a, Func<int, int, T> Value) {
            for (int i = 0; i < a.GetLength(0); i++)
                for (int j = 0; j < a.GetLength(1); j++)
                    a[i, j] = Value(i, j);
            return a;
        }

        /// <summary>
        /// Sets every element to <paramref name="Value"/> and returns the array.
        /// </summary>
        public static T[,] AssignConst<T>(this T[,] a, T Value) {
            return a.Assign((i, j) => Value);
        }

        #endregion

        #region arrays of arrays

        public static int LengthMax<T>(this IReadOnlyList<T[]> a) {
            int n = 0;
            for (int i = 0; i < a.LengthSafe(); i++)
                n = Math.Max(n, a[i].LengthSafe());
            return n;
        }

        public static int LengthMin<T>(this IReadOnlyList<T[]> a) {
            if (a.LengthSafe() == 0)
                return 0;
            int n = int.MaxValue;
            for (int i = 0; i < a.Count; i++)
                n = Math.Min(n, a[i].LengthSafe());
            return n;
        }

        /// <summary>
        /// Gets the number of elements of all inner arrays together.
        /// </summary>
        public static int LengthTotal<T>(this IReadOnlyList<T[]> a) {
            int n = 0;
            for (int i = 0; i < a.LengthSafe(); i++)
                n += a[i].LengthSafe();
            return n;
        }

        /// <summary>
        /// Pads every inner array with <paramref name="Fill"/> to the length of the longest.
        /// </summary>
        public static T[][] ToEquiLength<T>(this IReadOnlyList<T[]> a, T Fill) {
            int n = a.LengthMax();
            return a.Convert(ax => ax.Append(new T[n - ax.LengthSafe()].AssignConst(Fill)));
        }

        /// <summary>
        /// Swaps rows and columns; missing elements of shorter rows become <paramref name="Fill"/>.
        /// </summary>
        public static T[][] ToColumnRowSwap<T>(this IReadOnlyList<T[]> a, T Fill) {
            int n = a.LengthMax();
            T[][] r = new T[n][];
            for (int j = 0; j < n; j++) {
                r[j] = new T[a.Count];
                for (int i = 0; i < a.Count; i++)
                    r[j][i] = j < a[i].LengthSafe() ? a[i][j] : Fill;
            }
            return r;
        }

        #endregion

        #region numeric arrays

        public static int Max(this IReadOnlyList<int> a) {
            int m = int.MinValue;
            for (int i = 0; i < a.LengthSafe(); i++)
                m = Math.Max(m, a[i]);
            return m;
        }

        public static int Min(this IReadOnlyList<int> a) {
            int m = int.MaxValue;
            for (int i = 0; i < a.LengthSafe(); i++)
                m = Math.Min(m, a[i]);
            return m;
        }

        /// <summary>
        /// Gets the largest element, NaN for an empty array.
        /// </summary>
        public static float Max(this IReadOnlyList<float> a) {
            return a.LengthSafe() == 0 ? float.NaN : a[0].Max(a);
        }

        /// <summary>
        /// Gets the smallest element, NaN for an empty array.
        /// </summary>
        public static float Min(this IReadOnlyList<float> a) {
            return a.LengthSafe() == 0 ? float.NaN : a[0].Min(a);
        }

        /// <summary>
        /// True if any element is NaN.
        /// </summary>
        public static bool IsNaN(this IReadOnlyList<double> a) {
            for (int i = 0; i < a.LengthSafe(); i++)
                if (double.IsNaN(a[i]))
                    return true;
            return false;
        }

        /// <summary>
        /// Compares element by element; a shorter array that equals the start of a longer one
        /// sorts first.
        /// </summary>
        public static int CompareTo(this IReadOnlyList<double> a, IReadOnlyList<double> b) {
            int n = Math.Min(a.LengthSafe(), b.LengthSafe());
            for (int i = 0; i < n; i++) {
                int c = a[i].CompareTo(b[i]);
                if (c != 0)
                    return c;
            }
            return a.LengthSafe().CompareTo(b.LengthSafe());
        }

        /// <summary>
        /// Gets the range from the smallest to the largest element, NaN left out; null if there is
        /// no number.
        /// </summary>
        public static RangeScalar ToRange(this IReadOnlyList<double> a) {
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            for (int i = 0; i < a.LengthSafe(); i++) {
                if (double.IsNaN(a[i]))
                    continue;
                min = Math.Min(min, a[i]);
                max = Math.Max(max, a[i]);
            }
            return min <= max ? new RangeScalar(min, max) : null;
        }

        /// <summary>
        /// Gets the range of <paramref name="Fct"/> over the elements.
        /// </summary>
        public static RangeScalar ToRange(this IReadOnlyList<double> a, Func<double, double> Fct) {
            return a.Convert(Fct).ToRange();
        }

        /// <summary>
        /// Gets the range from the smallest to the largest element, NaN left out.
        /// </summary>
        public static RangeScalar<float> Range(this IReadOnlyList<float> a) {
            float min = float.PositiveInfinity, max = float.NegativeInfinity;
            for (int i = 0; i < a.LengthSafe(); i++) {
                if (float.IsNaN(a[i]))
                    continue;
                min = Math.Min(min, a[i]);
                max = Math.Max(max, a[i]);
            }
            return min <= max ? new RangeScalar<float>(min, max) : new RangeScalar<float>(float.NaN, float.NaN);
        }

        /// <summary>
        /// Reads the bytes as little-endian 16-bit values, two bytes each.
        /// </summary>
        public static ushort[] ToUInt16Array(this byte[] a) {
            ushort[] r = new ushort[a.LengthSafe() / 2];
            for (int i = 0; i < r.Length; i++)
                r[i] = BitConverter.ToUInt16(a, 2 * i);
            return r;
        }

        #endregion

        #region numbers

        public static int Min(this int a, int b) {
            return Math.Min(a, b);
        }

        public static int Max(this int a, int b) {
            return Math.Max(a, b);
        }

        public static double Min(this double a, double b) {
            return Math.Min(a, b);
        }

        public static double Max(this double a, double b) {
            return Math.Max(a, b);
        }

        public static float Min(this float a, float b) {
            return Math.Min(a, b);
        }

        public static float Max(this float a, float b) {
            return Math.Max(a, b);
        }

        /// <summary>
        /// Gets the largest of <paramref name="a"/> and <paramref name="b"/>.
        /// </summary>
        public static int Max(this int a, params int[] b) {
            for (int i = 0; i < b.LengthSafe(); i++)
                a = Math.Max(a, b[i]);
            return a;
        }

        /// <summary>
        /// Gets the smallest of <paramref name="a"/> and <paramref name="b"/>.
        /// </summary>
        public static int Min(this int a, params int[] b) {
            for (int i = 0; i < b.LengthSafe(); i++)
                a = Math.Min(a, b[i]);
            return a;
        }

        /// <summary>
        /// Gets the largest of <paramref name="a"/> and <paramref name="b"/>.
        /// </summary>
        public static float Max(this float a, params float[] b) {
            return a.Max((IReadOnlyList<float>)b);
        }

        public static bool IsZero(this int a) {
            return a == 0;
        }

        public static float ToFloat(this double a) {
            return (float)a;
        }

        /// <summary>
        /// Rounds up to the next integer.
        /// </summary>
        public static int ToIntMax(this float a) {
            return (int)Math.Ceiling(a);
        }

        public static int ToIntMax(this double a) {
            return (int)Math.Ceiling(a);
        }

        /// <summary>
        /// Rounds to the nearest integer.
        /// </summary>
        public static int ToInt(this float a) {
            return (int)Math.Round(a);
        }

        public static int ToInt(this double a) {
            return (int)Math.Round(a);
        }

        /// <summary>
        /// Gets the smallest of <paramref name="a"/> and the elements of <paramref name="b"/>.
        /// </summary>
        public static float Min(this float a, IReadOnlyList<float> b) {
            for (int i = 0; i < b.LengthSafe(); i++)
                a = Math.Min(a, b[i]);
            return a;
        }

        /// <summary>
        /// Gets the largest of <paramref name="a"/> and the elements of <paramref name="b"/>.
        /// </summary>
        public static float Max(this float a, IReadOnlyList<float> b) {
            for (int i = 0; i < b.LengthSafe(); i++)
                a = Math.Max(a, b[i]);
            return a;
        }

        public static bool IsNaN(this float a) {
            return float.IsNaN(a);
        }

        public static bool IsFinite(this double a) {
            return !double.IsNaN(a) && !double.IsInfinity(a);
        }

        public static bool IsNearZero(this double a) {
            return Math.Abs(a) < 1e-10;
        }

        public static bool IsNearZero(this float a) {
            return Math.Abs(a) < 1e-6f;
        }

        /// <summary>
        /// Gets the number of decimal digits, for example 3 for 120 and 1 for 0.
        /// </summary>
        public static int NumberOfDigits(this int a) {
            return Math.Abs((long)a).ToString(CultureInfo.InvariantCulture).Length;
        }

        private static readonly string[] NumberWords = new string[] {
            "no", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve"
        };

        /// <summary>
        /// Writes small counts as words ("no", "one" ... "twelve") and larger ones in digits.
        /// </summary>
        public static string ToLongString(this int a) {
            return (a >= 0 && a < NumberWords.Length) ? NumberWords[a] : a.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Gets <paramref name="PluralSuffix"/> unless the count is one.
        /// </summary>
        public static string IsPlural(this int a, string PluralSuffix) {
            return a == 1 ? string.Empty : PluralSuffix;
        }

        /// <summary>
        /// Writes the number as a value in the unit's standard cast, for example "2.0 Gy".
        /// </summary>
        public static string UnitStringFromSI(this double SI, IUnit Unit) {
            return Basics.Unit.UnitStringFromSI(SI, Unit);
        }

        /// <summary>
        /// Writes an enumeration value as its number, independent of culture.
        /// </summary>
        public static string ToInvString(this Enum e) {
            return System.Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        #endregion

        #region strings

        public static bool IsNullOrEmpty(this string s) {
            return string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// True for null, empty and blank strings.
        /// </summary>
        public static bool IsNullOrTrimmedEmpty(this string s) {
            return s == null || s.Trim().Length == 0;
        }

        /// <summary>
        /// Compares two strings, null sorting first, as string.Compare does.
        /// </summary>
        public static int CompareToSafe(this string s, string Other) {
            return string.Compare(s, Other, StringComparison.CurrentCulture);
        }

        public static bool IsNotNull<T>(this T Obj) where T : class {
            return Obj != null;
        }

        /// <summary>
        /// Gets the string if <paramref name="Condition"/> holds, the empty string otherwise.
        /// </summary>
        public static string If(this string s, bool Condition) {
            return Condition ? s : string.Empty;
        }

        /// <summary>
        /// Gets the object if <paramref name="Condition"/> holds, null otherwise.
        /// </summary>
        public static T If<T>(this T Obj, bool Condition) where T : class {
            return Condition ? Obj : null;
        }

        /// <summary>
        /// Gets <paramref name="Default"/> for a null or blank string, the string otherwise.
        /// </summary>
        public static string DefaultIfEmpty(this string s, string Default) {
            return s.IsNullOrTrimmedEmpty() ? Default : s;
        }

        public static string CapitalizeFirst(this string s) {
            if (string.IsNullOrEmpty(s))
                return s;
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Capitalizes the first letter of every word.
        /// </summary>
        public static string CapitalizeAllFirst(this string s) {
            if (string.IsNullOrEmpty(s))
                return s;
            char[] c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++)
                if (i == 0 || char.IsWhiteSpace(c[i - 1]))
                    c[i] = char.ToUpper(c[i]);
            return new string(c);
        }

        /// <summary>
        /// Shortens the string to <paramref name="LengthMax"/> characters, ending with
        /// <paramref name="Ellipsis"/> where it is cut.
        /// </summary>
        public static string Restrict(this string s, int LengthMax, string Ellipsis) {
            if (s == null || s.Length <= LengthMax)
                return s;
            Ellipsis = Ellipsis ?? string.Empty;
            return s.Substring(0, Math.Max(0, LengthMax - Ellipsis.Length)) + Ellipsis;
        }

        /// <summary>
        /// Makes a string usable as a file path: characters not allowed in paths, and in the file
        /// name part also those not allowed in file names, become '_'.
        /// </summary>
        public static string ToPathString(this string s) {
            if (s == null)
                return null;
            char[] invPath = Path.GetInvalidPathChars();
            char[] invName = Path.GetInvalidFileNameChars();
            int iName = Math.Max(s.LastIndexOf('\\'), s.LastIndexOf('/')) + 1;
            if (iName == 2 && s.Length >= 2 && s[1] == ':')
                iName = 2;
            char[] c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++) {
                if (Array.IndexOf(invPath, c[i]) >= 0 || (i >= iName && Array.IndexOf(invName, c[i]) >= 0))
                    c[i] = '_';
            }
            return new string(c);
        }

        /// <summary>
        /// Reads text rows into columns: each row is split at <paramref name="Separator"/> and field
        /// j is read with <paramref name="Parser"/>[j] (the last parser serves further columns).
        /// A blank row (as the line end after the last row leaves) is left out. A field that does
        /// not read gives <paramref name="Default"/>; with <paramref name="SkipUnreadableRows"/>,
        /// a row of which no field reads is left out.
        /// </summary>
        public static T[][] CsvToColumnArray<T>(this IReadOnlyList<string> Rows, TryParser<T>[] Parser, string Separator, bool SkipUnreadableRows = false, T Default = default(T)) {
            List<T[]> rows = new List<T[]>();
            for (int i = 0; i < Rows.LengthSafe(); i++) {
                if (string.IsNullOrWhiteSpace(Rows[i]))
                    continue;
                string[] f = Rows[i].Split(new string[] { Separator }, StringSplitOptions.None);
                T[] r = new T[f.Length];
                bool any = false;
                for (int j = 0; j < f.Length; j++) {
                    T v;
                    if (Parser[Math.Min(j, Parser.Length - 1)](f[j].Trim(), out v)) {
                        r[j] = v;
                        any = true;
                    } else
                        r[j] = Default;
                }
                if (any || !SkipUnreadableRows)
                    rows.Add(r);
            }
            return rows.ToColumnRowSwap(Default);
        }

        public static T[][] CsvToColumnArray<T>(this IReadOnlyList<string> Rows, TryParser<T> Parser, string Separator, bool SkipUnreadableRows = false, T Default = default(T)) {
            return Rows.CsvToColumnArray(new TryParser<T>[] { Parser }, Separator, SkipUnreadableRows, Default);
        }

        #endregion

        #region exceptions

        /// <summary>
        /// Gets the message of the exception followed by those of its inner exceptions.
        /// </summary>
        public static string ToStringValue(this Exception ex) {
            StringBuilder sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException) {
                if (sb.Length > 0)
                    sb.Append(" ---> ");
                sb.Append(e.Message);
            }
            return sb.ToString();
        }

        #endregion

        #region collections

        public static T[] ToArray<T>(this ArrayList l) {
            return l == null ? null : l.ToArray(typeof(T)) as T[];
        }

        /// <summary>
        /// Gets the items of a list (such as the items of a combo box) that are of type T.
        /// </summary>
        public static T[] ToArray<T>(this IList l) {
            List<T> r = new List<T>();
            if (l != null)
                foreach (object o in l)
                    if (o is T)
                        r.Add((T)o);
            return r.ToArray();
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

        #region types

        /// <summary>
        /// Makes an instance through the constructor that takes <paramref name="Arguments"/>; an
        /// exception of the constructor is thrown as it is.
        /// </summary>
        public static object New(this Type Type, params object[] Arguments) {
            if (Arguments == null || Arguments.Length == 0)
                return RecurType.Instantiate(Type);
            try {
                return Activator.CreateInstance(Type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Arguments, null);
            } catch (TargetInvocationException ex) {
                if (ex.InnerException != null)
                    throw ex.InnerException;
                throw;
            }
        }

        /// <summary>
        /// Makes an instance through the constructor with the parameter types <paramref name="ArgumentTypes"/>;
        /// a missing constructor or its exception is reported to <paramref name="ExceptionRequester"/> and
        /// gives null.
        /// </summary>
        public static object New(this Type Type, Type[] ArgumentTypes, object[] Arguments, IExceptionRequester ExceptionRequester) {
            try {
                ConstructorInfo ci = Type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, ArgumentTypes, null);
                if (ci == null) {
                    ExceptionRequester?.ExceptionRequest("New: '" + Type.Name + "' has no constructor (" + string.Join(", ", Array.ConvertAll(ArgumentTypes, (t) => t.Name)) + ").");
                    return null;
                }
                return ci.Invoke(Arguments);
            } catch (Exception ex) {
                ExceptionRequester?.ExceptionRequest("New: '" + Type.Name + "' could not be made.", ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the name of a type for the user: its DisplayName attribute, for an interface its
        /// DisplayNameInterface attribute, and its name otherwise.
        /// </summary>
        public static string DisplayName(this Type Type) {
            return Type.DisplayName(Type == null ? string.Empty : Type.Name);
        }

        /// <summary>
        /// As <see cref="DisplayName(Type)"/>, with <paramref name="Default"/> for a type without
        /// display name attribute.
        /// </summary>
        public static string DisplayName(this Type Type, string Default) {
            if (Type == null)
                return Default;
            DisplayNameAttribute dna = Attribute.GetCustomAttribute(Type, typeof(DisplayNameAttribute), true) as DisplayNameAttribute;
            if (dna != null)
                return dna.DisplayName;
            DisplayNameInterfaceAttribute dnia = Attribute.GetCustomAttribute(Type, typeof(DisplayNameInterfaceAttribute), false) as DisplayNameInterfaceAttribute;
            if (dnia != null)
                return dnia.DisplayName;
            return Default;
        }

        /// <summary>
        /// True if the type (or a base type) carries the attribute <typeparamref name="TAttribute"/>.
        /// </summary>
        public static bool AttributeAssigned<TAttribute>(this Type Type) where TAttribute : Attribute {
            return Type != null && Attribute.IsDefined(Type, typeof(TAttribute), true);
        }

        /// <summary>
        /// Gets the Description attribute of a type, or the empty string.
        /// </summary>
        public static string Description(this Type Type) {
            DescriptionAttribute da = Type == null ? null : Attribute.GetCustomAttribute(Type, typeof(DescriptionAttribute), true) as DescriptionAttribute;
            return da == null ? string.Empty : da.Description;
        }

        /// <summary>
        /// Gets the Description attribute of a type, or <paramref name="Default"/> for a type without one.
        /// </summary>
        public static string Description(this Type Type, string Default) {
            DescriptionAttribute da = Type == null ? null : Attribute.GetCustomAttribute(Type, typeof(DescriptionAttribute), true) as DescriptionAttribute;
            return da == null ? Default : da.Description;
        }

        private static PropertyInfo Property(Type Type, string PropertyName) {
            PropertyInfo pi = Type.GetProperty(PropertyName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
            if (pi == null)
                throw new ArgumentException(Type.Name + " has no property '" + PropertyName + "'.");
            return pi;
        }

        /// <summary>
        /// Gets the DisplayName attribute of a property, or its name.
        /// </summary>
        public static string GetPropertyDisplayName(this Type Type, string PropertyName) {
            DisplayNameAttribute dna = Attribute.GetCustomAttribute(Property(Type, PropertyName), typeof(DisplayNameAttribute), true) as DisplayNameAttribute;
            return dna == null ? PropertyName : dna.DisplayName;
        }

        /// <summary>
        /// Gets the Description attribute of a property, or the empty string.
        /// </summary>
        public static string GetPropertyDescription(this Type Type, string PropertyName) {
            DescriptionAttribute da = Attribute.GetCustomAttribute(Property(Type, PropertyName), typeof(DescriptionAttribute), true) as DescriptionAttribute;
            return da == null ? string.Empty : da.Description;
        }

        /// <summary>
        /// Gets the name of the property among <paramref name="PropertyNames"/> whose display name
        /// is <paramref name="DisplayName"/>; null if there is none.
        /// </summary>
        public static string GetPropertyNameFromDisplayName(this Type Type, string DisplayName, IReadOnlyList<string> PropertyNames) {
            for (int i = 0; i < PropertyNames.LengthSafe(); i++)
                if (Type.GetPropertyDisplayName(PropertyNames[i]) == DisplayName)
                    return PropertyNames[i];
            return null;
        }

        /// <summary>
        /// True if the property cannot be written: it has no public setter or carries
        /// ReadOnly(true); <paramref name="Default"/> for a type without such a property.
        /// </summary>
        public static bool GetPropertyReadOnlyFlag(this Type Type, bool Default, string PropertyName) {
            PropertyInfo pi = PropertyName == null ? null : Type.GetProperty(PropertyName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
            if (pi == null)
                return Default;
            if (pi.GetSetMethod() == null)
                return true;
            ReadOnlyAttribute roa = Attribute.GetCustomAttribute(pi, typeof(ReadOnlyAttribute), true) as ReadOnlyAttribute;
            return roa != null && roa.IsReadOnly;
        }

        public static object GetPropertyValue(this Type Type, string PropertyName, object Obj) {
            return Property(Type, PropertyName).GetValue(Obj, null);
        }

        /// <summary>
        /// Sets a property from text, converted to the property's type by its type converter.
        /// </summary>
        public static void SetPropertyValue(this Type Type, string PropertyName, string Text, object Obj) {
            PropertyInfo pi = Property(Type, PropertyName);
            object v = pi.PropertyType == typeof(string) ? Text : TypeDescriptor.GetConverter(pi.PropertyType).ConvertFromString(Text);
            pi.SetValue(Obj, v, null);
        }

        /// <summary>
        /// Writes a value of the type <paramref name="PropertyType"/> as text, through the type
        /// converter of the property <paramref name="PropertyName"/> where the value's type declares
        /// it, and through the type's converter otherwise.
        /// </summary>
        public static string FormatterToString(this Type PropertyType, string PropertyName, object Value) {
            if (Value == null)
                return string.Empty;
            PropertyDescriptor pd = PropertyName == null ? null : TypeDescriptor.GetProperties(Value)[PropertyName];
            TypeConverter tc = pd != null ? pd.Converter : TypeDescriptor.GetConverter(PropertyType);
            return tc.ConvertToString(Value);
        }

        #endregion

        #region ranges

        /// <summary>
        /// Gets the middle of the range.
        /// </summary>
        public static double Center(this IRangeScalar r) {
            return 0.5 * (r.Min + r.Max);
        }

        public static bool IsNull(this IRangeScalar r) {
            return r == null;
        }

        /// <summary>
        /// True if an end is NaN.
        /// </summary>
        public static bool IsNaN(this IRangeScalar r) {
            return double.IsNaN(r.Min) || double.IsNaN(r.Max);
        }

        /// <summary>
        /// True if both ends are finite numbers.
        /// </summary>
        public static bool IsFinite(this IRangeScalar r) {
            return r.Min.IsFinite() && r.Max.IsFinite();
        }

        /// <summary>
        /// True if an end is infinite.
        /// </summary>
        public static bool IsInfinite(this IRangeScalar r) {
            return double.IsInfinity(r.Min) || double.IsInfinity(r.Max);
        }

        /// <summary>
        /// True if both ranges are null or have the same ends.
        /// </summary>
        public static bool SameAs(this IRangeScalar r, IRangeScalar Other) {
            if (r == null || Other == null)
                return r == null && Other == null;
            return r.Min.Equals(Other.Min) && r.Max.Equals(Other.Max);
        }

        /// <summary>
        /// True if both ranges are null or their ends differ by at most <paramref name="Tolerance"/>.
        /// </summary>
        public static bool SameAs(this IRangeScalar r, IRangeScalar Other, double Tolerance) {
            if (r == null || Other == null)
                return r == null && Other == null;
            return Math.Abs(r.Min - Other.Min) <= Tolerance && Math.Abs(r.Max - Other.Max) <= Tolerance;
        }

        /// <summary>
        /// True if <paramref name="Value"/> lies in the range, ends included.
        /// </summary>
        public static bool Includes(this IRangeScalar r, double Value) {
            return r.Min <= Value && Value <= r.Max;
        }

        /// <summary>
        /// Gets the value of the range nearest to <paramref name="Value"/>: the value itself if it
        /// lies inside, the nearer end otherwise.
        /// </summary>
        public static double Nearest(this IRangeScalar r, double Value) {
            return Value < r.Min ? r.Min : Value > r.Max ? r.Max : Value;
        }

        /// <summary>
        /// Gets the smallest range that holds both ranges; a null range adds nothing.
        /// </summary>
        public static RangeScalar Envelope(this IRangeScalar r, IRangeScalar Other) {
            if (r == null)
                return Other == null ? null : new RangeScalar(Other);
            if (Other == null)
                return new RangeScalar(r);
            return new RangeScalar(Math.Min(r.Min, Other.Min), Math.Max(r.Max, Other.Max));
        }

        /// <summary>
        /// Gets the smallest range that encloses both ranges (see <see cref="Envelope"/>).
        /// </summary>
        public static RangeScalar Enclosure(this IRangeScalar r, IRangeScalar Other) {
            return r.Envelope(Other);
        }

        /// <summary>
        /// Widens the range to also hold <paramref name="Other"/> (see <see cref="Envelope"/>).
        /// </summary>
        public static RangeScalar Widen(this IRangeScalar r, IRangeScalar Other) {
            return r.Envelope(Other);
        }

        /// <summary>
        /// Gets the smallest range that holds both ranges (see <see cref="Envelope"/>).
        /// </summary>
        public static RangeScalar Max(this IRangeScalar r, IRangeScalar Other) {
            return r.Envelope(Other);
        }

        /// <summary>
        /// Gets the widest of the ranges, nulls left out; null if there is none.
        /// </summary>
        public static IRangeScalar Max(this IReadOnlyList<IRangeScalar> a) {
            IRangeScalar m = null;
            for (int i = 0; i < a.LengthSafe(); i++)
                if (a[i] != null && (m == null || a[i].Width > m.Width))
                    m = a[i];
            return m;
        }

        /// <summary>
        /// Gets the ends as an array { Min, Max }.
        /// </summary>
        public static double[] ToArray(this IRangeScalar r) {
            return new double[] { r.Min, r.Max };
        }

        /// <summary>
        /// Moves each end outward by <paramref name="Fraction"/> of the width; for example 0.1 turns
        /// [0, 10] into [-1, 11].
        /// </summary>
        public static RangeScalar WidenRelative(this IRangeScalar r, double Fraction) {
            double d = Fraction * r.Width;
            return new RangeScalar(r.Min - d, r.Max + d);
        }

        /// <summary>
        /// Clips both ends into <paramref name="Limits"/>; a null limit leaves the range as it is.
        /// </summary>
        public static RangeScalar Restrict(this IRangeScalar r, IRangeScalar Limits) {
            if (Limits == null)
                return new RangeScalar(r);
            return r.Restrict(Limits.Min, Limits.Max);
        }

        /// <summary>
        /// Clips both ends into [<paramref name="Min"/>, <paramref name="Max"/>].
        /// </summary>
        public static RangeScalar Restrict(this IRangeScalar r, double Min, double Max) {
            Func<double, double> clip = v => v < Min ? Min : v > Max ? Max : v;
            return new RangeScalar(clip(r.Min), clip(r.Max));
        }

        /// <summary>
        /// Moves Min down by <paramref name="Lower"/> and Max up by <paramref name="Upper"/>;
        /// negative values narrow the range.
        /// </summary>
        public static RangeScalar Extend(this IRangeScalar r, double Lower, double Upper) {
            return new RangeScalar(r.Min - Lower, r.Max + Upper);
        }

        public static RangeScalar Shift(this IRangeScalar r, double Offset) {
            return new RangeScalar(r.Min + Offset, r.Max + Offset);
        }

        public static RangeScalar Scale(this IRangeScalar r, double Factor) {
            return new RangeScalar(r.Min * Factor, r.Max * Factor);
        }

        /// <summary>
        /// Gets the value at <paramref name="RelativeValue"/> of the way from Min to Max; 0 gives
        /// Min and 1 gives Max.
        /// </summary>
        public static double FromRelativeValue(this IRangeScalar r, double RelativeValue) {
            return r.Min + RelativeValue * r.Width;
        }

        /// <summary>
        /// Maps a value of [0, 1] onto the range (see <see cref="FromRelativeValue"/>).
        /// </summary>
        public static double ScaleFrom01(this IRangeScalar r, double Value01) {
            return r.FromRelativeValue(Value01);
        }

        /// <summary>
        /// Maps a value of the range onto [0, 1]: Min gives 0 and Max gives 1.
        /// </summary>
        public static double ScaleTo01(this IRangeScalar r, double Value) {
            return (Value - r.Min) / r.Width;
        }

        public static double[] ScaleTo01(this IRangeScalar r, IReadOnlyList<double> Values) {
            return Values.Convert(v => r.ScaleTo01(v));
        }

        /// <summary>
        /// As <see cref="ScaleTo01(IRangeScalar, double)"/>, with results outside [0, 1] set to the
        /// nearer end.
        /// </summary>
        public static double ScaleTo01Truncated(this IRangeScalar r, double Value) {
            return Math.Max(0.0, Math.Min(1.0, r.ScaleTo01(Value)));
        }

        /// <summary>
        /// Brings a value into the range by whole periods of the range's width; for example 270 in
        /// [-180, 180] gives -90.
        /// </summary>
        public static double PeriodicValueInRange(this IRangeScalar r, double Value) {
            double w = r.Width;
            double m = (Value - r.Min) % w;
            if (m < 0)
                m += w;
            return r.Min + m;
        }

        /// <summary>
        /// Gets <paramref name="NumberOfNodes"/> equally spaced values from Min to Max, ends included.
        /// </summary>
        public static double[] ToNodes(this IRangeScalar r, int NumberOfNodes) {
            double[] n = new double[Math.Max(0, NumberOfNodes)];
            for (int i = 0; i < n.Length; i++)
                n[i] = n.Length == 1 ? r.Min : r.Min + i * r.Width / (n.Length - 1);
            return n;
        }

        /// <summary>
        /// Gets the range of <paramref name="Fct"/> over the range, sampled at its ends and 99 nodes
        /// between them.
        /// </summary>
        public static RangeScalar Map(this IRangeScalar r, Func<double, double> Fct) {
            return r.Map(Fct, 101);
        }

        /// <summary>
        /// Gets the range of <paramref name="Fct"/> over the range, sampled at <paramref name="NumberOfSamples"/>
        /// equally spaced nodes, ends included.
        /// </summary>
        public static RangeScalar Map(this IRangeScalar r, Func<double, double> Fct, int NumberOfSamples) {
            return r.ToNodes(Math.Max(2, NumberOfSamples)).ToRange(Fct);
        }

        /// <summary>
        /// "min - max unit" of the range in <paramref name="UnitCast"/> (see RangeScalar.ToStringConverter).
        /// </summary>
        public static string ToStringConverter(this IRangeScalar r, IUnitCast UnitCast) {
            return RangeScalar.ToStringConverter(r, UnitCast);
        }

        /// <summary>
        /// Writes the range in <paramref name="UnitCast"/>, as <see cref="RangeScalar.ToStringConverter"/> does.
        /// </summary>
        public static string ToString(this IRangeScalar r, IUnitCast UnitCast) {
            return RangeScalar.ToStringConverter(r, UnitCast);
        }

        /// <summary>
        /// Gets the number of integers in the range, ends included.
        /// </summary>
        public static int Length(this RangeScalar<int> r) {
            return r.Max - r.Min + 1;
        }

        #endregion

        #region units and serialization

        /// <summary>
        /// Gets a parser that reads a value of the unit, with or without the short name of one of
        /// its casts, into SI; a bare number is read in the standard cast.
        /// </summary>
        public static TryParser<double> TryParser(this IUnit Unit) {
            return (string s, out double SI) => {
                SI = s == null ? double.NaN : Basics.Unit.SI_FromUnitString(s.Trim(), Unit);
                return !double.IsNaN(SI);
            };
        }

        /// <summary>
        /// Gets the predefined id of the same quantity (same Guid), so read-back ids share the
        /// predefined SI cast; with <paramref name="NoNameCheck"/> false the names must match too.
        /// An id without predefined counterpart is returned as it is.
        /// </summary>
        public static IUnitId ToPreDef(this IUnitId UnitId, bool NoNameCheck) {
            if (UnitId == null)
                return null;
            IUnitId known = Basics.UnitId.FromGuid(UnitId.Guid);
            if (known == null || (!NoNameCheck && known.Name != UnitId.Name))
                return UnitId;
            return known;
        }

        /// <summary>
        /// Writes the object to a byte array (see <see cref="RecurSerializable.SerializeToMem"/>), for
        /// example for the clipboard.
        /// </summary>
        public static byte[] SerializeToMem(this IRecurSerializable Obj) {
            return RecurSerializable.SerializeToMem(Obj);
        }

        /// <summary>
        /// Writes the elements as an array to a byte array.
        /// </summary>
        public static byte[] SerializeToMem<T>(this IReadOnlyList<T> a) {
            return RecurSerializable.SerializeToMem(a.ToArray());
        }

        /// <summary>
        /// Takes over the state of <paramref name="From"/> through a written copy (see
        /// <see cref="RecurSerializable.Copy"/>).
        /// </summary>
        public static void CopyFrom(this IRecurSerializable To, IRecurSerializable From) {
            RecurSerializable.Copy(From, To);
        }

        /// <summary>
        /// Gets an independent copy of the object: a new instance of its type that reads back what
        /// the object writes; null for null.
        /// </summary>
        public static IRecurSerializable Clone(this IRecurSerializable Obj) {
            if (Obj == null)
                return null;
            IRecurSerializable r = (IRecurSerializable)RecurType.Instantiate(Obj.GetType());
            RecurSerializable.Copy(Obj, r);
            return r;
        }

        /// <summary>
        /// Stores a unit id (recursively, like any <see cref="IRecurSerializable"/>).
        /// </summary>
        public static void AddUnitId(this ISerializationInfo info, string name, IUnitId UnitId) {
            info.AddValue(name, UnitId);
        }

        /// <summary>
        /// Stores an array of framework-serializable objects (for example data tables).
        /// </summary>
        public static void AddSystemSerializableArray<T>(this ISerializationInfo info, string name, IReadOnlyList<T> Array) {
            info.AddValue(name, Array == null ? null : Array.Convert(x => x));
        }

        public static object GetSystemSerializableArray(this ISerializationInfo info, string name) {
            return info.GetValue(name, typeof(object));
        }

        #endregion
    }
}
