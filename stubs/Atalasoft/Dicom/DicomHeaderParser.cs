// Stand-in for Atalasoft.Imaging.Codec.Dicom.DicomHeaderParser (Atalasoft DotImage): the values of a
// DICOM file's header elements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Atalasoft.Imaging.Codec.Dicom
{
  public class DicomHeaderParser : IDisposable
  {
    private readonly Dictionary<uint, byte[]> Elements;

    /// <summary>Reads the header; the stream is read to its end and left open at its start.</summary>
    public DicomHeaderParser(Stream Stream)
    {
      long pos = Stream.Position;
      using (MemoryStream M = new MemoryStream()) { Stream.CopyTo(M); Elements = DicomParser.Parse(M.ToArray()); }
      Stream.Position = pos;
    }

    /// <summary>The number at the value index of a decimal or integer string element (values split by '\').</summary>
    public double GetDouble(int Group, int GroupIndex, int Element, int ValueIndex)
    {
      string s = DicomParser.Text(Elements, Group, Element);
      if (s == null) throw new KeyNotFoundException("DICOM element (" + Group.ToString("X4") + "," + Element.ToString("X4") + ") not found.");
      return double.Parse(s.Split('\\')[ValueIndex].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>Nothing to release: the header was read completely in the constructor.</summary>
    public void Dispose() { }
  }
}
