// Stand-in for the outside DICOM module TorteRenOpenDicom.dll (type BasicsWinCtrl.DicomOpenDicom),
// which the program loads by file name from its own folder. A small working replacement: it reads
// DICOM Part 10 files and bare data sets in explicit or implicit VR little endian, gives the
// top-level tags with their values, and turns the pixel data into one image per frame. Big endian
// and compressed (encapsulated) transfer syntaxes are refused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BasicsWinCtrl
{
    public class DicomOpenDicom : IDicom
    {
        #region Constants
        private const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";
        private const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";
        private const uint UndefinedLength = 0xFFFFFFFF;
        private const ushort ItemGroup = 0xFFFE;
        private const ushort Item = 0xE000, ItemDelimitation = 0xE00D, SequenceDelimitation = 0xE0DD;
        /// <summary>Explicit VRs whose length field is 4 bytes, after 2 reserved bytes.</summary>
        private static readonly string[] LongLengthVRs = { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };
        private static readonly string[] StringVRs = { "AE", "AS", "CS", "DA", "DS", "DT", "IS", "LO", "LT", "PN", "SH", "ST", "TM", "UC", "UI", "UR", "UT" };
        #endregion Constants

        #region Element
        /// <summary>One top-level element as found in the stream: its tag, VR and raw value bytes.</summary>
        private class Element
        {
            public DicomTagDefinition Tag;
            public byte[] Value;
        }
        #endregion Element

        #region IDicom
        public DicomTagDefinition[] ParseTagsAvailable(Stream Stream)
        {
            return Parse(Stream).Select(ex => ex.Tag).ToArray();
        }

        public DicomTagData[] ParseTags(Stream Stream, DicomTagDefinition[] Tags)
        {
            var Wanted = new HashSet<uint>((Tags ?? new DicomTagDefinition[0]).Where(tx => tx != null).Select(tx => Key(tx.GroupId, tx.ElementId)));
            List<Element> Elements = Parse(Stream);
            return Elements.Where(ex => Wanted.Contains(Key(ex.Tag.GroupId, ex.Tag.ElementId))).Select(ex => ToTagData(ex, Elements)).ToArray();
        }

        public BitmapManaged[] Read(Stream Stream)
        {
            return DicomImages.FromTags(ParseTags(Stream, ParseTagsAvailable(Stream)));
        }
        #endregion IDicom

        #region Parsing
        private static uint Key(ushort GroupId, ushort ElementId)
        {
            return ((uint)GroupId << 16) | ElementId;
        }

        /// <summary>Reads the stream from its start and lists its top-level elements.</summary>
        private static List<Element> Parse(Stream Stream)
        {
            if (Stream == null) throw new ArgumentNullException("Stream");
            Stream.Position = 0;
            var Reader = new BinaryReader(Stream, Encoding.ASCII);
            long End = Stream.Length;
            var Elements = new List<Element>();

            // Part 10 files start with a 128 byte preamble and "DICM", then the file meta group in
            // explicit VR; a bare data set starts right away.
            bool Explicit;
            if (End >= 132)
            {
                Stream.Position = 128;
                if (Encoding.ASCII.GetString(Reader.ReadBytes(4)) != "DICM") Stream.Position = 0;
            }
            if (Stream.Position == 132)
            {
                while (Stream.Position + 8 <= End && PeekGroup(Reader) == 0x0002)
                    Elements.Add(ReadElement(Reader, true));
                Element Syntax = Elements.FirstOrDefault(ex => ex.Tag.GroupId == 0x0002 && ex.Tag.ElementId == 0x0010);
                string Uid = Syntax == null ? ExplicitVRLittleEndian : Encoding.ASCII.GetString(Syntax.Value).TrimEnd('\0', ' ');
                if (Uid == ImplicitVRLittleEndian) Explicit = false;
                else if (Uid == ExplicitVRLittleEndian) Explicit = true;
                else throw new NotSupportedException("DicomOpenDicom: Transfer syntax '" + Uid + "' is not supported (only explicit and implicit VR little endian).");
            }
            else
                Explicit = LooksExplicit(Reader);

            while (Stream.Position + 8 <= End)
                Elements.Add(ReadElement(Reader, Explicit));

            return Elements;
        }

        private static ushort PeekGroup(BinaryReader Reader)
        {
            ushort Group = Reader.ReadUInt16();
            Reader.BaseStream.Position -= 2;
            return Group;
        }

        /// <summary>A bare data set is explicit when its first element names a VR after its tag.</summary>
        private static bool LooksExplicit(BinaryReader Reader)
        {
            long Position = Reader.BaseStream.Position;
            if (Reader.BaseStream.Length - Position < 8) return false;
            Reader.ReadUInt32();
            byte[] Vr = Reader.ReadBytes(2);
            Reader.BaseStream.Position = Position;
            return Vr[0] >= 'A' && Vr[0] <= 'Z' && Vr[1] >= 'A' && Vr[1] <= 'Z';
        }

        private static Element ReadElement(BinaryReader Reader, bool Explicit)
        {
            ushort Group = Reader.ReadUInt16(), ElementId = Reader.ReadUInt16();
            DicomTagDefinition Known = DicomTags.Tag(Group, ElementId);
            string Vr;
            uint Length;
            if (Explicit)
            {
                Vr = Encoding.ASCII.GetString(Reader.ReadBytes(2));
                if (LongLengthVRs.Contains(Vr))
                {
                    Reader.ReadUInt16();
                    Length = Reader.ReadUInt32();
                }
                else Length = Reader.ReadUInt16();
            }
            else
            {
                Vr = Known != null ? Known.VR : "UN";
                Length = Reader.ReadUInt32();
            }

            byte[] Value;
            if (Length == UndefinedLength)
            {
                if (Group == 0x7FE0) throw new NotSupportedException("DicomOpenDicom: Encapsulated (compressed) pixel data is not supported.");
                // A sequence of undefined length: its items are skipped, the element keeps no value.
                SkipSequence(Reader, Explicit);
                Vr = "SQ";
                Value = new byte[0];
            }
            else
            {
                if (Reader.BaseStream.Position + Length > Reader.BaseStream.Length)
                    throw new InvalidDataException("DicomOpenDicom: Element (" + Group.ToString("X4") + "," + ElementId.ToString("X4") + ") runs past the end of the stream.");
                Value = Reader.ReadBytes((int)Length);
            }

            string Name = Known != null ? Known.Name : "(" + Group.ToString("X4") + "," + ElementId.ToString("X4") + ")";
            return new Element() { Tag = new DicomTagDefinition(Group, ElementId, Vr, Name), Value = Value };
        }

        /// <summary>Skips the items of a sequence of undefined length up to its delimitation item.</summary>
        private static void SkipSequence(BinaryReader Reader, bool Explicit)
        {
            while (true)
            {
                ushort Group = Reader.ReadUInt16(), ElementId = Reader.ReadUInt16();
                uint Length = Reader.ReadUInt32();
                if (Group != ItemGroup)
                    throw new InvalidDataException("DicomOpenDicom: Sequence item expected, found (" + Group.ToString("X4") + "," + ElementId.ToString("X4") + ").");
                if (ElementId == SequenceDelimitation) return;
                if (ElementId != Item) continue;
                if (Length != UndefinedLength) { Reader.BaseStream.Position += Length; continue; }
                // An item of undefined length holds elements up to its delimitation item.
                while (true)
                {
                    if (PeekGroup(Reader) == ItemGroup)
                    {
                        Reader.ReadUInt16();
                        ushort Delimiter = Reader.ReadUInt16();
                        Reader.ReadUInt32();
                        if (Delimiter == ItemDelimitation) break;
                        throw new InvalidDataException("DicomOpenDicom: Item delimitation expected.");
                    }
                    ReadElement(Reader, Explicit);
                }
            }
        }
        #endregion Parsing

        #region Values
        private static DicomTagData ToTagData(Element Element, List<Element> Elements)
        {
            string Vr = Element.Tag.VR;
            byte[] v = Element.Value;
            if (StringVRs.Contains(Vr))
            {
                string Text = Encoding.ASCII.GetString(v).TrimEnd('\0', ' ');
                if (Vr == "LT" || Vr == "ST" || Vr == "UT" || Vr == "UR")
                    return new DicomTagData(Element.Tag, Text, Text);
                object[] Values = Text.Split('\\').Select(sx => StringValue(Vr, sx.Trim())).ToArray();
                return new DicomTagData(Element.Tag, Values.Length == 1 ? Values[0] : Values, Text);
            }
            switch (Vr)
            {
                case "US": return Numbers(Element, 2, ix => BitConverter.ToUInt16(v, ix));
                case "SS": return Numbers(Element, 2, ix => BitConverter.ToInt16(v, ix));
                case "UL": return Numbers(Element, 4, ix => BitConverter.ToUInt32(v, ix));
                case "SL": return Numbers(Element, 4, ix => BitConverter.ToInt32(v, ix));
                case "FL": return Numbers(Element, 4, ix => BitConverter.ToSingle(v, ix));
                case "FD": return Numbers(Element, 8, ix => BitConverter.ToDouble(v, ix));
                case "AT": return Numbers(Element, 4, ix => ((uint)BitConverter.ToUInt16(v, ix) << 16) | BitConverter.ToUInt16(v, ix + 2));
                // The pixel data's text is the stored value per step of the decoded image's grey
                // channel, which BitmapManagedAtala turns with the dose grid scaling into the
                // channel range (16 bit words are decoded as they stand, 32 bit values by the first
                // frame's maximum).
                case "OW": return new DicomTagData(Element.Tag, Array<ushort>(v, 2), Key(Element.Tag.GroupId, Element.Tag.ElementId) == 0x7FE00010 ? (PixelMaximum(v, Elements) / Color64.ColorChannelMax).ToString(CultureInfo.InvariantCulture) : string.Empty);
                case "OF": return new DicomTagData(Element.Tag, Array<float>(v, 4), string.Empty);
                case "OD": return new DicomTagData(Element.Tag, Array<double>(v, 8), string.Empty);
                default: return new DicomTagData(Element.Tag, v, string.Empty);
            }
        }

        /// <summary>The stored value the decoder brings to the top of the grey channel: 65535 for 16 bit words, the first frame's maximum for 32 bit values.</summary>
        private static double PixelMaximum(byte[] Value, List<Element> Elements)
        {
            Func<ushort, int> Number = ElementId => Elements.Where(ex => ex.Tag.GroupId == 0x0028 && ex.Tag.ElementId == ElementId && ex.Value.Length >= 2).Select(ex => (int)BitConverter.ToUInt16(ex.Value, 0)).FirstOrDefault();
            if (Number(0x0100) != 32) return ushort.MaxValue;
            return Enumerable.Range(0, Math.Min(Number(0x0010) * Number(0x0011), Value.Length / 4)).Select(ix => BitConverter.ToUInt32(Value, 4 * ix)).DefaultIfEmpty().Max();
        }

        /// <summary>
        /// One value of a string VR: DS as decimal (double past its range), IS as int, DA as date, PN
        /// as the name in reading order; a value that does not parse (e.g. empty) stays text.
        /// </summary>
        private static object StringValue(string Vr, string Text)
        {
            switch (Vr)
            {
                case "DS":
                    decimal d;
                    double f;
                    if (decimal.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                    if (double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return f;
                    return Text;
                case "IS":
                    int i;
                    if (int.TryParse(Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return i;
                    return Text;
                case "PN":
                    // Family^Given^Middle^Prefix^Suffix, shown as "Prefix Given Middle Family Suffix".
                    string[] c = Text.Split('^').Concat(Enumerable.Repeat(string.Empty, 5)).Take(5).Select(cx => cx.Trim()).ToArray();
                    return string.Join(" ", new[] { c[3], c[1], c[2], c[0], c[4] }.Where(cx => cx.Length > 0));
                case "DA":
                    DateTime t;
                    if (DateTime.TryParseExact(Text, new[] { "yyyyMMdd", "yyyy.MM.dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return t;
                    return Text;
                default:
                    return Text;
            }
        }

        private static DicomTagData Numbers<T>(Element Element, int Size, Func<int, T> ValueAt)
        {
            object[] Values = Enumerable.Range(0, Element.Value.Length / Size).Select(ix => (object)ValueAt(ix * Size)).ToArray();
            string Text = string.Join("\\", Values.Select(ox => Convert.ToString(ox, CultureInfo.InvariantCulture)));
            return new DicomTagData(Element.Tag, Values.Length == 1 ? Values[0] : Values, Text);
        }

        private static T[] Array<T>(byte[] Value, int Size) where T : struct
        {
            T[] Values = new T[Value.Length / Size];
            Buffer.BlockCopy(Value, 0, Values, 0, Values.Length * Size);
            return Values;
        }
        #endregion Values
    }
}
