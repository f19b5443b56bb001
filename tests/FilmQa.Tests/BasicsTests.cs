/*
 * Exercises Profile, a key-to-values store whose matching rule depends on the key, and
 * RecurSerializable, which writes objects or raw values to a file under a key. The profile tests
 * add values, then ask Includes about one value or a whole other profile, and list matched and
 * unmatched keys. Other tests send a profile through its text and byte CSV forms and back through
 * key filters. The file tests use a unique temporary path and delete it in a finally block, so a
 * failed assertion leaves no file behind.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Basics;
using Xunit;

namespace FilmQa.Tests
{
    // Basics: machine profile (licence data) and the RecurSerializable files everything is saved in.
    public class BasicsTests
    {
        static string TempFile()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call yields a new name
            // and tests running in parallel never share a file.
            return Path.Combine(Path.GetTempPath(), "basics-" + Guid.NewGuid().ToString("N") + ".bin");
        }

        [Fact]
        public void ProfileKeysMatchByTheirOwnRules()
        {
            var p = new Profile();
            p.Add(Profile.UserName, "Anna");
            p.Add(Profile.ProgVersion, "1.9");
            // One Add can store several values under a single key.
            p.Add(Profile.MACAddress, "00-11", "22-33");

            // names are stored and compared without case
            Assert.Equal(new[] { "anna" }, p[Profile.UserName]);
            Assert.True(p.Includes(Profile.UserName, "ANNA"));
            // a version matches from the stored one upwards, part by part
            Assert.True(p.Includes(Profile.ProgVersion, "1.10"));
            // "1.10" matched above although as plain text it sorts before "1.9", so the parts are
            // compared as numbers: 10 >= 9 matches, 8 < 9 does not.
            Assert.False(p.Includes(Profile.ProgVersion, "1.8"));
            // A part that is not a number gives no match.
            Assert.False(p.Includes(Profile.ProgVersion, "x.9"));
            // any stored value matches; a key the profile lacks never does
            Assert.True(p.Includes(Profile.MACAddress, "22-33"));
            Assert.False(p.Includes(Profile.MachineName, "anna"));

            var q = new Profile();
            q.Add(Profile.UserName, "anna");
            q.Add(Profile.MACAddress, "22-33");
            q.Add(Profile.Expiration, "never checked");
            // p holds no Expiration entry, yet that does not stop p from including q.
            Assert.True(p.Includes(q));
            q.Add(Profile.MACAddress, "44-55");
            // q's MACAddress now also holds a value p lacks, so the check on the whole profile
            // fails.
            Assert.False(p.Includes(q));
            // a key counts as matched when one of its values is included
            Assert.Equal(new[] { Profile.UserName, Profile.MACAddress }, p.KeysMatched(q));
            Assert.Equal(new[] { Profile.Expiration }, p.KeysUnmatched(q));
        }

        [Fact]
        public void ProfileCsvRoundTripsAndFiltersKeys()
        {
            var p = new Profile();
            p.Add(Profile.MachineName, "QA-PC");
            p.Add(Profile.IPAddress, "10.0.0.1", "10.0.0.2");
            p.Add("Custom", "value");

            var q = new Profile();
            // Parsing the text form with a null filter gives a profile that includes p and is
            // included by it.
            q.ParseCsv(p.ToCsv(), null);
            Assert.True(q.Includes(p) && p.Includes(q));

            // only known keys pass the filter; lines without exactly one tab are skipped
            var known = new Profile();
            // The appended line with no tab and the one with two tabs are both dropped, and
            // KeyFilter_Known also drops the "Custom" key.
            known.ParseCsv(p.ToCsv() + "no tab here" + Environment.NewLine + "a\tb\tc" + Environment.NewLine, Profile.KeyFilter_Known);
            Assert.Equal(new[] { Profile.MachineName, Profile.IPAddress }, known.KeysAvailable);

            // the byte form carries values that contain tabs and line breaks
            var b = new Profile();
            // The value holds both a tab and a line break, the characters the text form uses as
            // separators.
            b.Add(Profile.Bios, "id:1\tline" + Environment.NewLine + "two");
            var c = new Profile();
            c.ParseCsvByteArray(b.ToCsvByteArray(), Profile.KeyFilter_FromList(Profile.Bios));
            Assert.Equal(b[Profile.Bios], c[Profile.Bios]);
        }

        [Fact]
        public void FlatFileRoundTripsValuesAndChecksItsKey()
        {
            string fn = TempFile();
            var key = Guid.NewGuid();
            try
            {
                RecurSerializable.SerializeFlatToFile(fn, (prefix, info, context) =>
                {
                    info.AddValue(prefix, 20240302L);
                    info.AddValue(prefix + "_1", "text");
                    info.AddValue(prefix + "_2", new[] { 1, 2, 3 });
                    // This value is written as an int and read back with GetDouble, which
                    // SerializationInfo converts between numeric types.
                    info.AddValue(prefix + "_3", 7);
                }, key);

                long date = 0; string text = null; int[] ints = null; double seven = 0;
                RecurSerializable.DeserializeFlatFromFile(fn, (prefix, info, context) =>
                {
                    date = info.GetInt64(prefix);
                    text = info.GetString(prefix + "_1");
                    ints = info.GetValue(prefix + "_2", typeof(int[])) as int[];
                    seven = info.GetDouble(prefix + "_3");
                    // A name that was never written throws instead of returning a default.
                    Assert.Throws<SerializationException>(() => info.GetInt32(prefix + "_9"));
                }, key);
                Assert.Equal(20240302L, date);
                Assert.Equal("text", text);
                Assert.Equal(new[] { 1, 2, 3 }, ints);
                Assert.Equal(7.0, seven);

                // the file is refused under another key
                Assert.Throws<SerializationException>(() => RecurSerializable.DeserializeFlatFromFile(fn, (prefix, info, context) => { }, Guid.Empty));
            }
            finally { File.Delete(fn); }
        }

        [Fact]
        public void ProfileFileRoundTripKeepsIdAndEntries()
        {
            var p = new Profile();
            p.Add(Profile.MachineName, "qa-pc");
            p.Add(Profile.IPAddress, "10.0.0.1", "10.0.0.2");
            string fn = TempFile();
            try
            {
                RecurSerializable.SerializeToFile(fn, p);
                var q = RecurSerializable.DeserializeFromFile(fn) as Profile;
                Assert.NotNull(q);
                // The Id survives the file round trip, and identical CSV text shows the same
                // entries in the same order.
                Assert.Equal(p.Id, q.Id);
                Assert.Equal(p.ToCsv(), q.ToCsv());
            }
            finally { File.Delete(fn); }
        }
    }
}
