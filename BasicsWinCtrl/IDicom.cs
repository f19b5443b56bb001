using System.IO;

namespace BasicsWinCtrl
{
    /// <summary>
    /// DICOM engine: lists the tags of a DICOM stream, parses their values and reads its images.
    /// The program loads its engine, the type BasicsWinCtrl.DicomOpenDicom, from the module
    /// TorteRenOpenDicom.dll beside it (see <see cref="Dicom"/>). Every call reads the stream from
    /// its start, so one stream can be handed over several times.
    /// </summary>
    public interface IDicom
    {
        /// <summary>Definitions of the top-level tags the stream holds, in stream order.</summary>
        DicomTagDefinition[] ParseTagsAvailable(Stream Stream);

        /// <summary>Values of those of the given tags that the stream holds, in stream order.</summary>
        DicomTagData[] ParseTags(Stream Stream, DicomTagDefinition[] Tags);

        /// <summary>One image per frame of the stream's pixel data.</summary>
        BitmapManaged[] Read(Stream Stream);
    }
}
