namespace BasicsWinCtrl
{
    /// <summary>
    /// A DICOM tag with the value read from a stream. Data holds the typed value (string, a person
    /// name in reading order, decimal for DS, int for IS, DateTime for DA, the number for binary
    /// VRs; object[] when the element holds several values; byte[], ushort[], float[] or double[]
    /// for OB, OW, OF and OD). strData holds the value as it stands in the stream as text (values
    /// separated by '\'; empty for OB, OW, OF, OD and UN, but for the pixel data the stored value
    /// per step of the decoded image's channel).
    /// </summary>
    public class DicomTagData : DicomTagDefinition
    {
        #region Properties
        public object Data { get; private set; }
        public string strData { get; private set; }
        #endregion Properties

        #region Constructors
        public DicomTagData(DicomTagDefinition Tag, object Data, string strData)
          : base(Tag.GroupId, Tag.ElementId, Tag.VR, Tag.Name)
        {
            this.Data = Data;
            this.strData = strData;
        }
        #endregion Constructors
    }
}
