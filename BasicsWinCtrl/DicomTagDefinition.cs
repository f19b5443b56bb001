namespace BasicsWinCtrl
{
    /// <summary>
    /// One DICOM data element tag: group and element number, value representation and name.
    /// </summary>
    public class DicomTagDefinition
    {
        #region Properties
        public ushort GroupId { get; private set; }
        public ushort ElementId { get; private set; }
        /// <summary>Two-letter value representation, e.g. "DS" or "OW".</summary>
        public string VR { get; private set; }
        public string Name { get; private set; }
        #endregion Properties

        #region Constructors
        public DicomTagDefinition(ushort GroupId, ushort ElementId, string VR, string Name)
        {
            this.GroupId = GroupId;
            this.ElementId = ElementId;
            this.VR = VR;
            this.Name = Name;
        }
        #endregion Constructors

        #region Public Methods
        /// <summary>Text naming the tag for messages; a tag that is not there (null) says so.</summary>
        public static string ToStringConverter(DicomTagDefinition Tag)
        {
            if (Tag == null) return "Dicom tag (not assigned)";
            return "Dicom tag '" + Tag.Name + "' (" + Tag.GroupId.ToString("X4") + "," + Tag.ElementId.ToString("X4") + ")";
        }

        public override string ToString()
        {
            return ToStringConverter(this);
        }
        #endregion Public Methods
    }
}
