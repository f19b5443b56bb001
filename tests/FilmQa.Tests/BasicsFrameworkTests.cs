/*
 * These xUnit tests pin down behaviour of the Basics library that the program relies on, each test
 * building its own objects and checking results with asserts. Node, RetiredShape and Shape are
 * fixtures that write and read their members under keys built from the prefix they are handed, so
 * that RecurSerializable can round-trip them through files, byte arrays and clones. One test
 * registers a type conversion through a static call and does not remove it, so that entry stays in
 * place for any later test in the same process. EventSynchronizerRaisesOnceAndNeverReenters is the
 * only test that depends on timing and threads.
 */
using System;
using System.IO;
using System.Threading;
using Basics;
using Xunit;

namespace FilmQa.Tests
{
    // Basics framework rules the program rests on: files of nested objects, retired type names, ranges,
    // indexed arrays, histories, unit casts and the event synchronizer.
    public class BasicsFrameworkTests
    {
        public enum Channel { Red, Green, Blue }

        // A small object tree as the case files hold them: nested objects, arrays with nulls,
        // arrays of arrays, types, enums and one object referenced twice.
        public class Node : IRecurSerializable
        {
            public string Name;
            public Channel Channel;
            public Node Child;
            public Node[] Children = new Node[0];
            public IRangeScalar[] Ranges = new IRangeScalar[0];
            public double[][] Table = new double[0][];
            public Type Kind;
            public Node Shared;
            /// <summary>
            /// The round-trip test assigns an int[] to this field and casts it back to int[], so it
            /// relies on conversions in both directions.
            /// </summary>
            public ArrayReadOnlyScalar<int> Indices = new ArrayReadOnlyScalar<int>();

            /// <summary>
            /// Each member is stored under prefix + "_" + its position, so prefix "p" gives keys
            /// "p_0" to "p_8"; SetObjectData must read exactly these keys, with matching types, or
            /// the values come back missing or wrong.
            /// </summary>
            public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
            {
                // The underscore keeps the member number apart from the caller's prefix, so nested
                // objects with different prefixes get distinct keys.
                prefix += "_";
                info.AddValue(prefix + 0, Name);
                info.AddValue(prefix + 1, Channel);
                info.AddValue(prefix + 2, Child);
                info.AddValue(prefix + 3, Children);
                info.AddValue(prefix + 4, Ranges);
                info.AddValue(prefix + 5, Table);
                info.AddValue(prefix + 6, Kind);
                info.AddValue(prefix + 7, Shared);
                info.AddValue(prefix + 8, Indices);
            }

            public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
            {
                prefix += "_";
                Name = info.GetString(prefix + 0);
                // Channel is written as an enum but read with GetInt32 and cast back, so the
                // stored enum has to read back as its int value.
                Channel = (Channel)info.GetInt32(prefix + 1);
                // With "as", a stored value of the wrong type gives null here instead of throwing.
                Child = info.GetValue(prefix + 2, typeof(Node)) as Node;
                Children = info.GetValue(prefix + 3, typeof(Node[])) as Node[];
                // The generic GetValue<T> overload reads the same stored values as the typed
                // GetValue above; the fixture uses both forms so that both are exercised.
                Ranges = info.GetValue<IRangeScalar[]>(prefix + 4);
                Table = info.GetValue(prefix + 5, typeof(double[][])) as double[][];
                Kind = info.GetValue(prefix + 6, typeof(Type)) as Type;
                Shared = info.GetValue<Node>(prefix + 7);
                Indices = info.GetValue<ArrayReadOnlyScalar<int>>(prefix + 8);
            }
        }

        /// <summary>
        /// A GUID in "N" format makes every call return a new file name, so tests running in
        /// parallel never share a file; each caller deletes its file in a finally block.
        /// </summary>
        static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), "basics-" + Guid.NewGuid().ToString("N") + ".bin");
        }

        [Fact]
        public void FileRoundTripKeepsNestedObjectsArraysAndSharedReferences()
        {
            // This one instance is referenced three times, from root.Shared, root.Child.Shared and
            // root.Children[2], which lets the asserts below check that it reads back as a single
            // object.
            var shared = new Node { Name = "shared" };
            var root = new Node
            {
                Name = "root",
                Channel = Channel.Blue,
                Child = new Node { Name = "child", Shared = shared },
                Children = new[] { new Node { Name = "a" }, null, shared },
                Ranges = new IRangeScalar[] { new RangeScalar(0, 2), null, new RangeScalar<int>(3, 7) },
                Table = new[] { new[] { 1.0, 2.0 }, new[] { double.NaN } },
                Kind = typeof(RangeScalar),
                Shared = shared,
                Indices = new[] { 4, 2 },
            };
            // Null sets what a lookup of an absent index returns; with RangeScalar.NullValues,
            // a["missing"] is expected to be a NaN range.
            var ranges = new ArrayOfAnyType<string, IRangeScalar>("Dose", new RangeScalar(0, 5), "Noise", new RangeScalar(-1, 1)) { Null = RangeScalar.NullValues };
            string fn = TempFile();
            try
            {
                // Both objects are written as one object[] and come back as an object[] in the
                // same order, so back[0] is the Node and back[1] is the range array.
                RecurSerializable.SerializeToFile(fn, new object[] { root, ranges });
                var back = RecurSerializable.DeserializeFromFile(fn) as object[];

                var r = back[0] as Node;
                Assert.Equal("root", r.Name);
                Assert.Equal(Channel.Blue, r.Channel);
                Assert.Equal("child", r.Child.Name);
                // The null-conditional keeps the null element as null, which shows that nulls
                // inside arrays survive the round trip.
                Assert.Equal(new[] { "a", null, "shared" }, r.Children.Convert(n => n?.Name));
                Assert.Null(r.Ranges[1]);
                Assert.Equal(2.0, r.Ranges[0].Max);
                // The element must come back as the generic RangeScalar<int> and not as a plain
                // RangeScalar, and its int bound of 7 reads as 7.0 through IRangeScalar.
                Assert.IsType<RangeScalar<int>>(r.Ranges[2]);
                Assert.Equal(7.0, r.Ranges[2].Max);
                Assert.Equal(new[] { 1.0, 2.0 }, r.Table[0]);
                Assert.True(double.IsNaN(r.Table[1][0]));
                Assert.Equal(typeof(RangeScalar), r.Kind);
                // one object written three times reads back as one instance
                Assert.Same(r.Shared, r.Child.Shared);
                Assert.Same(r.Shared, r.Children[2]);
                Assert.Equal(new[] { 4, 2 }, (int[])r.Indices);

                var a = back[1] as ArrayOfAnyType<string, IRangeScalar>;
                Assert.Equal(new[] { "Dose", "Noise" }, a.ToIndexArray());
                Assert.Equal(5.0, a["Dose"].Max);
                Assert.True(a["missing"].IsNaN());
            }
            finally { File.Delete(fn); }
        }

        [Fact]
        public void BrokenOrForeignStreamsAreRefused()
        {
            // Three arbitrary bytes are not a valid stream, so reading them is expected to throw
            // SerializationException.
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => RecurSerializable.DeserializeFromMem(new byte[] { 1, 2, 3 }));
            // a value that is neither IRecurSerializable nor serializable cannot be written
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() =>
                RecurSerializable.SerializeToMem(new object[] { 1, new NotSerializable() }));
        }

        /// <summary>
        /// This class implements neither IRecurSerializable nor [Serializable], so it cannot be
        /// written in either format.
        /// </summary>
        public class NotSerializable { }

        // a type that was retired, and the type that now reads its data
        public class RetiredShape : IRecurSerializable
        {
            public double Size;
            public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) { info.AddValue(prefix + "_0", Size); }
            public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) { Size = info.GetDouble(prefix + "_0"); }
        }

        public class Shape : IRecurSerializable, ITypeConversion<RetiredShape>
        {
            public double Width;
            public bool Converted;
            public void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) { info.AddValue(prefix + "_w", Width); }
            public void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) { Width = info.GetDouble(prefix + "_w"); }
            /// <summary>
            /// The explicit interface implementation copies Size into Width, and Converted lets the
            /// test tell a conversion apart from an ordinary read, because the two types store
            /// their values under different keys.
            /// </summary>
            void ITypeConversion<RetiredShape>.CopyFrom(RetiredShape From) { Width = From.Size; Converted = true; }
        }

        [Fact]
        public void RetiredTypeNameIsReadAsItsSuccessor()
        {
            // The data is written before the conversion is registered, so the stream holds
            // RetiredShape's name, exactly like data written before a type was retired.
            byte[] data = RecurSerializable.SerializeToMem(new object[] { new RetiredShape { Size = 4.5 }, typeof(RetiredShape) });

            // The conversion is registered through a static call and is not removed, so it remains
            // in effect for the rest of the process.
            RecurSerializable_BinaryFormatter.TypeConversionTable_Add(typeof(RetiredShape).AssemblyQualifiedName, typeof(Shape).AssemblyQualifiedName);
            var back = RecurSerializable.DeserializeFromMem(data) as object[];

            var s = Assert.IsType<Shape>(back[0]);
            Assert.True(s.Converted);
            Assert.Equal(4.5, s.Width);
            // a stored type (as in the list of treatment object types) is read as its successor too
            Assert.Equal(typeof(Shape), back[1]);
        }

        [Fact]
        public void RangeArithmeticAndContainment()
        {
            IRangeScalar r = new RangeScalar(0, 10);
            // Both ends are inclusive: 0 and 10 are inside the range and 10.001 is outside.
            Assert.True(r.Includes(0) && r.Includes(10) && !r.Includes(10.001));
            Assert.Equal(5.0, r.Center());
            // With a width of 10, a factor of 0.1 adds 1 to each side: -1 to 11.
            var w = r.WidenRelative(0.1);
            Assert.Equal(-1.0, w.Min);
            Assert.Equal(11.0, w.Max);
            // Restricting to zero through positive infinity raises Min to 0 and leaves Max at 11.
            var c = w.Restrict(RangeScalar.Zero2PosInf);
            Assert.Equal(0.0, c.Min);
            Assert.Equal(11.0, c.Max);
            // The envelope spans both ranges even though they do not overlap: min(2, -4) = -4 and
            // max(3, 1) = 3.
            var e = new RangeScalar(2, 3).Envelope(new RangeScalar(-4, 1));
            Assert.Equal(-4.0, e.Min);
            Assert.Equal(3.0, e.Max);
            // Nearest leaves a value inside the range unchanged and clamps a value outside to the
            // closer end, so 12 gives 10.
            Assert.Equal(7.5, r.Nearest(7.5));
            Assert.Equal(10.0, r.Nearest(12));
            // (2.5 − 0) / 10 gives 0.25.
            Assert.Equal(0.25, r.ScaleTo01(2.5));
            // 270 lies outside -180 to 180, and one period of 360 brings it to -90.
            Assert.Equal(-90.0, new RangeScalar(-180, 180).PeriodicValueInRange(270));
            // x ↦ -x² is decreasing on 1 to 3, so the ends swap: f(3) = -9 becomes Min and f(1) =
            // -1 becomes Max; the comparisons use 9 decimal places.
            var m = new RangeScalar(1, 3).Map(x => -x * x);
            Assert.Equal(-9.0, m.Min, 9);
            Assert.Equal(-1.0, m.Max, 9);
            // Three nodes spread evenly over 0 to 10, ends included, give 0, 5 and 10.
            Assert.Equal(new[] { 0.0, 5.0, 10.0 }, r.ToNodes(3));
            // The int range counts both ends: 7 − 3 + 1 = 5.
            Assert.Equal(5, new RangeScalar<int>(3, 7).Length());
        }

        [Fact]
        public void ArrayOfAnyTypeLooksUpAndReplacesByIndex()
        {
            var a = new ArrayOfAnyType<Channel, string>(new[] { Channel.Red, Channel.Green }, new[] { "r", "g" });
            a[Channel.Green] = "G";
            // Blue is not yet an index, so assigning it appends a new entry at the end, as the
            // next assert checks.
            a[Channel.Blue] = "b";
            Assert.Equal(new[] { Channel.Red, Channel.Green, Channel.Blue }, a.ToIndexArray());
            Assert.Equal(new[] { "r", "G", "b" }, a.ToObjectArray());
            a.Null = "none";
            var other = new ArrayOfAnyType<Channel, string>();
            Assert.Null(other[Channel.Red]);
            // An absent index reads as null by default and as Null once that property is set.
            Assert.Equal("none", new ArrayOfAnyType<Channel, string>() { Null = "none" }[Channel.Red]);
            // Arrays of different lengths (1 index, 0 objects) are refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => a.Assign(new[] { Channel.Red }, new string[0]));
            a.ReadOnly = true;
            // Once ReadOnly is set, the indexer's setter throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => a[Channel.Red] = "x");
        }

        [Fact]
        public void HistoryBufferKeepsNewestFirstAndLimitsLength()
        {
            // The comparer ignores case, so adding "A" replaces "a" and moves it to the front. a,
            // b and c give c, b, a (newest first), and then A, c, b; adding "d" drops b to keep
            // LengthMax 3, and lowering LengthMax to 1 trims the buffer to d.
            var h = new HistoryBuffer<string> { LengthMax = 3, IsSameObject = (x, y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase) };
            h.Add("a"); h.Add("b"); h.Add("c");
            h.Add("A");
            Assert.Equal(new[] { "A", "c", "b" }, h.Objects);
            h.Add("d");
            Assert.Equal(new[] { "d", "A", "c" }, h.Objects);
            h.LengthMax = 1;
            Assert.Equal(new[] { "d" }, h.Objects);

            var files = new HistoryFileName { LengthMax = 2 };
            // The third name differs from the first only in case and is expected to replace it: x,
            // y gives y, x, and c:\X.TIF then gives X.TIF, y. The serialized round trip keeps both
            // the order and the newest spelling.
            files.Add(@"C:\x.tif"); files.Add(@"C:\y.tif"); files.Add(@"c:\X.TIF");
            var back = RecurSerializable.DeserializeFromMem(RecurSerializable.SerializeToMem(files)) as HistoryFileName;
            Assert.Equal(new[] { @"c:\X.TIF", @"C:\y.tif" }, back.ToArray());
        }

        [Fact]
        public void UnitCastsConvertThroughSI()
        {
            var kelvin = UnitId.Temperature.SI;
            // Factor 1 and offset -273.15 give FromSI(298) = 298 − 273.15 = 24.85. FromSI_diff
            // converts a difference, which ignores the offset, so 10 K becomes 10.
            var celsius = new UnitLinearCast(UnitId.Temperature, "Celsius", "C", 1.0, -273.15);
            Assert.Equal(24.85, celsius.FromSI(298.0), 9);
            Assert.Equal(298.0, celsius.ToSI(24.85), 9);
            Assert.Equal(10.0, celsius.FromSI_diff(10.0));

            var inch = new UnitLinearCast(UnitId.Length, "inch", "in", 39.37007874015748, 0.0);
            // The foot is built on the inch cast with a factor of 1/12: 0.3048 m becomes 12 in,
            // which becomes 1 ft.
            var foot = new UnitLinearCast(UnitId.Length, "foot", "ft", 1.0 / 12.0, inch);
            Assert.Equal(1.0, foot.FromSI(0.3048), 9);

            // The asserts expect the negative base-10 logarithm of the SI value: 0.1 gives 1, and
            // 2 gives back 10^-2 = 0.01.
            var od = new UnitTransformationCast_Log("optical density", "OD", -1.0, 1.0, UnitId.ColorChannel.SI);
            Assert.Equal(1.0, od.FromSI(0.1), 9);
            Assert.Equal(0.01, od.ToSI(2.0), 12);

            // products of casts with an offset are not linear and are refused
            Assert.Null(UnitLinearCast.Product(UnitId.PressureSquare, celsius, celsius, false));
            // The product multiplies the factors, 1000 × 1000 = 1e6, and combines the names into
            // "mm²".
            var mm2 = UnitLinearCast.Product(UnitId.Area, new UnitLinearCast(UnitId.Length, "mm", "mm", 1000, 0), new UnitLinearCast(UnitId.Length, "mm", "mm", 1000, 0), false);
            Assert.Equal("mm²", mm2.ShortName);
            Assert.Equal(1e6, mm2.FromSI(1.0));
        }

        [Fact]
        public void EventSynchronizerRaisesOnceAndNeverReenters()
        {
            // Ten Invalidate calls made within the 20 ms validation period are expected to produce
            // one event. The Invalidate inside that event is expected to produce exactly one more
            // event after the first has returned, which makes two calls in total.
            using (var es = new EventSynchronizer { ValidationPeriod_ms = 20 })
            using (var done = new ManualResetEventSlim())
            {
                int calls = 0, active = 0, maxActive = 0;
                es.ValidationEvent += (s, e) =>
                {
                    // active counts handlers running at the same moment, so a maxActive above 1
                    // would mean the event was re-entered or overlapped.
                    maxActive = Math.Max(maxActive, Interlocked.Increment(ref active));
                    int n = Interlocked.Increment(ref calls);
                    if (n == 1)
                    {
                        // invalidating while the event runs must not start it again inside
                        es.Invalidate();
                        // Sleeping 100 ms, well past the 20 ms period, gives a re-entrant or
                        // overlapping raise time to happen if the synchronizer allowed one.
                        Thread.Sleep(100);
                    }
                    else done.Set();
                    Interlocked.Decrement(ref active);
                };
                for (int i = 0; i < 10; i++) es.Invalidate();
                Assert.True(done.Wait(5000));
                // The extra wait lets any surplus raise arrive before the calls are counted.
                Thread.Sleep(200);
                Assert.Equal(2, calls);
                Assert.Equal(1, maxActive);
            }
        }

        [Fact]
        public void WorkerLicenseAsksTheProvider()
        {
            // A class that carries the LicenseProvider attribute is expected to be invalid here,
            // and a class without it to be valid.
            Assert.False(WorkerLicense.Valid<LicensedBlock>());
            Assert.True(WorkerLicense.Valid<UnlicensedBlock>());
        }

        // The calibration targets follow a colour channel (SingleExposureQuickScanWinCtrl): NaN targets
        // are dropped, the rest sorted and spread back in the order of the channel's readings.
        [Fact]
        public void TargetsAreSpreadBackInTheOrderOfTheReadings()
        {
            double[] readings = { 30, 10, 20 }, targets = { 2, 1, 3 };
            // Ascending, the readings 30, 10, 20 give the order 1, 2, 0. SortFromIndexRevers puts
            // the k-th sorted target at position order[k]: targets sorted to 1, 2, 3 land as 3, 1,
            // 2, and sorted descending to 3, 2, 1 they land as 1, 3, 2.
            int[] order = readings.SortIndex(readings.Length, (x, y) => x.CompareTo(y));
            Assert.Equal(new[] { 3.0, 1.0, 2.0 }, targets.Remove(double.IsNaN).Sort((x, y) => x.CompareTo(y), false).SortFromIndexRevers(order));
            // reverse proportional: the highest target goes to the lowest reading
            Assert.Equal(new[] { 1.0, 3.0, 2.0 }, targets.Sort((x, y) => x.CompareTo(y), true).SortFromIndexRevers(order));
            // Sort with a comparison and a bool leaves the source array unchanged.
            Assert.Equal(new[] { 2.0, 1.0, 3.0 }, targets);
            // fewer targets than readings cannot be spread back: refused, and the caller keeps the targets
            Assert.Throws<ArgumentException>(() => new[] { 2, double.NaN, 3 }.Remove(double.IsNaN).SortFromIndexRevers(order));
        }

        // Treatment objects are put in dependency order by an in-place sort whose comparison need not
        // be an order (ClassExtension.Sort); lists and menus sort copies.
        [Fact]
        public void SortsAreStableAndEndOnInconsistentComparisons()
        {
            var items = new[] { "b1", "a1", "b2", "a2", "c1" };
            // The sort is stable, so a1 stays ahead of a2 and b1 ahead of b2. This overload
            // returns a new array and leaves items as it was, which is why the next line starts
            // again from b1, a1, b2.
            Assert.Equal(new[] { "a1", "a2", "b1", "b2", "c1" }, items.Sort((x, y) => x[0].CompareTo(y[0])));
            // This overload sorts only the first 3 elements, in place, so a2 and c1 keep their
            // positions.
            items.Sort(3, (x, y) => x[0].CompareTo(y[0]));
            Assert.Equal(new[] { "a1", "b1", "b2", "a2", "c1" }, items);

            var d = new[] { 1.0, 3.0, 2.0 };
            d.Sort(true);
            Assert.Equal(new[] { 3.0, 2.0, 1.0 }, d);

            // rock-paper-scissors has no order; the sort still ends and keeps every element
            var cyclic = new int[30];
            // Since 7 mod 3 is 1, the values run 0, 1, 2 in turn, ten of each. The comparison puts
            // x before y when y = x + 1 mod 3, which is a cycle with no consistent order.
            for (int i = 0; i < cyclic.Length; i++) cyclic[i] = (i * 7) % 3;
            cyclic.Sort(cyclic.Length, (x, y) => x == y ? 0 : (x + 1) % 3 == y ? -1 : 1);
            Assert.Equal(10, cyclic.Count(x => x == 0));
            Assert.Equal(10, cyclic.Count(x => x == 2));

            // ranges (offset widths in the picket fence menu) sort by their lower, then upper end
            IRangeScalar[] widths = { new RangeScalar(0, 3), new RangeScalar(0, 1), new RangeScalar(-1, 5) };
            // Sorting by lower end and then by upper end gives (-1, 5), (0, 1), (0, 3), whose
            // maxima are 5, 1, 3.
            Assert.Equal(new[] { 5.0, 1.0, 3.0 }, widths.Sort((x, y) => ((IComparable)x).CompareTo(y)).Convert(r => r.Max));
        }

        // Star shot and picket fence results store their lines as one list of points and read them
        // back two at a time.
        [Fact]
        public void PointListsSplitBackIntoPairs()
        {
            var p = new[] { 1, 2, 3, 4, 5 };
            // With true, a trailing pair that is incomplete is dropped; without it, the lone 5 is
            // kept as a last part of one element.
            Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3, 4 } }, p.Split(-1, 2, true));
            Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3, 4 }, new[] { 5 } }, p.Split(-1, 2));
            Assert.Single(p.Split(1, 2));
        }

        // A calibration equation is edited on a clone (CalibrationFunctionEquationWinCtrl): the clone
        // shares nothing with the original.
        [Fact]
        public void RecurSerializableCloneSharesNothing()
        {
            var n = new Node { Name = "root", Child = new Node { Name = "child" }, Table = new[] { new[] { 1.0, 2.0 } } };
            // The clone is reached through IRecurSerializable. Changing its child and the inner
            // array of its jagged Table must leave the original untouched, so the copy reaches
            // nested objects and inner arrays as well.
            var c = ((IRecurSerializable)n).Clone() as Node;
            Assert.NotSame(n, c);
            Assert.Equal("child", c.Child.Name);
            c.Child.Name = "changed";
            c.Table[0][0] = 9;
            Assert.Equal("child", n.Child.Name);
            Assert.Equal(1.0, n.Table[0][0]);
        }

        /// <summary>
        /// The attribute names BaseLicenseProvider as the provider for this class, and
        /// WorkerLicense.Valid is expected to ask that provider.
        /// </summary>
        [System.ComponentModel.LicenseProvider(typeof(BaseLicenseProvider))]
        public class LicensedBlock { }

        public class UnlicensedBlock { }
    }
}
