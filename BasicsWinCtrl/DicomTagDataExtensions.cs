namespace BasicsWinCtrl
{
    public static class DicomTagDataExtensions
    {
        /// <summary>The tag data with this group and element number, or null.</summary>
        public static DicomTagData Find(this DicomTagData[] TagData, int GroupId, int ElementId)
        {
            if (TagData == null) return null;
            foreach (DicomTagData tdx in TagData)
                if (tdx.GroupId == GroupId && tdx.ElementId == ElementId) return tdx;
            return null;
        }

        /// <summary>The tag data with this name, or null.</summary>
        public static DicomTagData Find(this DicomTagData[] TagData, string Name)
        {
            if (TagData == null) return null;
            foreach (DicomTagData tdx in TagData)
                if (tdx.Name == Name) return tdx;
            return null;
        }
    }
}
