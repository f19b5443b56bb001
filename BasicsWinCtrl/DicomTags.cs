/*
 * Keeps a fixed table of tag definitions and, once on first use, indexes it two ways: by name, and
 * by group and element number packed into one key. Lookup by name is strict and throws on a miss.
 * Lookup by number returns null, so a reader can meet tags the table lacks and go on. Both lookups
 * hand out the same definition objects held in the table.
 */
using System;
using System.Collections.Generic;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Dictionary of the DICOM tags the program reads: number, value representation and name.
    /// Engines take the value representation from here where a stream does not state it (implicit
    /// VR).
    /// </summary>
    public static class DicomTags
    {
        #region Internal vars
        /// <summary>
        /// Order does not matter for lookups; if two entries shared a name or a number, the later
        /// one would replace the earlier in the indexes built below.
        /// </summary>
        private static readonly DicomTagDefinition[] Definitions = new DicomTagDefinition[]
        {
            new DicomTagDefinition(0x0002, 0x0010, "UI", "Transfer Syntax UID"),
            new DicomTagDefinition(0x0010, 0x0010, "PN", "Patient's Name"),
            new DicomTagDefinition(0x0010, 0x0020, "LO", "Patient ID"),
            new DicomTagDefinition(0x0010, 0x0021, "LO", "Issuer of Patient ID"),
            new DicomTagDefinition(0x0010, 0x0030, "DA", "Patient's Birth Date"),
            new DicomTagDefinition(0x0010, 0x0040, "CS", "Patient's Sex"),
            new DicomTagDefinition(0x0010, 0x4000, "LT", "Patient Comments"),
            new DicomTagDefinition(0x0018, 0x0050, "DS", "Slice Thickness"),
            new DicomTagDefinition(0x0018, 0x0088, "DS", "Spacing Between Slices"),
            new DicomTagDefinition(0x0020, 0x0032, "DS", "Image Position (Patient)"),
            new DicomTagDefinition(0x0020, 0x0037, "DS", "Image Orientation (Patient)"),
            new DicomTagDefinition(0x0028, 0x0002, "US", "Samples per Pixel"),
            new DicomTagDefinition(0x0028, 0x0008, "IS", "Number of Frames"),
            new DicomTagDefinition(0x0028, 0x0009, "AT", "Frame Increment Pointer"),
            new DicomTagDefinition(0x0028, 0x0010, "US", "Rows"),
            new DicomTagDefinition(0x0028, 0x0011, "US", "Columns"),
            new DicomTagDefinition(0x0028, 0x0030, "DS", "Pixel Spacing"),
            new DicomTagDefinition(0x0028, 0x0100, "US", "Bits Allocated"),
            new DicomTagDefinition(0x0028, 0x0101, "US", "Bits Stored"),
            new DicomTagDefinition(0x0028, 0x0102, "US", "High Bit"),
            new DicomTagDefinition(0x0028, 0x0103, "US", "Pixel Representation"),
            new DicomTagDefinition(0x3004, 0x0002, "CS", "Dose Units"),
            new DicomTagDefinition(0x3004, 0x000C, "DS", "Grid Frame Offset Vector"),
            new DicomTagDefinition(0x3004, 0x000E, "DS", "Dose Grid Scaling"),
            new DicomTagDefinition(0x300A, 0x012C, "DS", "Isocenter Position"),
            new DicomTagDefinition(0x7FE0, 0x0010, "OW", "Pixel Data"),
        };

        private static readonly Dictionary<string, DicomTagDefinition> ByName = new Dictionary<string, DicomTagDefinition>();
        private static readonly Dictionary<uint, DicomTagDefinition> ByNumber = new Dictionary<uint, DicomTagDefinition>();
        #endregion Internal vars

        #region Constructors
        /// <summary>
        /// Runs once before the class is first used, after the field initializers above, so both
        /// indexes are full before Tag is called.
        /// </summary>
        static DicomTags()
        {
            foreach (DicomTagDefinition dx in Definitions)
            {
                ByName[dx.Name] = dx;
                // Group goes into the high 16 bits and element into the low 16, so each pair gets
                // one key; Rows (0028,0010) becomes 0x00280010.
                ByNumber[((uint)dx.GroupId << 16) | dx.ElementId] = dx;
            }
        }
        #endregion Constructors

        #region Public Methods
        /// <summary>The definition with this name; an unknown name throws.</summary>
        public static DicomTagDefinition Tag(string Name)
        {
            DicomTagDefinition dx;
            // The null check comes first because a Dictionary throws ArgumentNullException on a
            // null key; a null name and an unknown name end in the same ArgumentException.
            if (Name == null || !ByName.TryGetValue(Name, out dx))
                throw new ArgumentException("DicomTags.Tag: Unknown dicom tag name '" + Name + "'.");
            return dx;
        }

        /// <summary>The definition with this number, or null when the dictionary lacks it.</summary>
        public static DicomTagDefinition Tag(ushort GroupId, ushort ElementId)
        {
            DicomTagDefinition dx;
            // Packs the key the same way as the static constructor; a pair not in the table gives
            // null rather than throwing.
            return ByNumber.TryGetValue(((uint)GroupId << 16) | ElementId, out dx) ? dx : null;
        }
        #endregion Public Methods
    }
}
