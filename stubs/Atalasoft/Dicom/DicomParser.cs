// Part of the Atalasoft DotImage stand-in: a small DICOM Part 10 parser (explicit and implicit VR
// little endian) giving the top level elements by (group, element).
using System;
using System.Collections.Generic;
using System.Text;

namespace Atalasoft.Imaging.Codec.Dicom
{
  internal static class DicomParser
  {
    private static readonly HashSet<string> LongVR = new HashSet<string> { "OB", "OD", "OF", "OL", "OW", "SQ", "UC", "UN", "UR", "UT" };

    public static bool IsDicom(byte[] Data)
    { return Data.Length > 132 && Data[128] == 'D' && Data[129] == 'I' && Data[130] == 'C' && Data[131] == 'M'; }

    public static Dictionary<uint, byte[]> Parse(byte[] Data)
    {
      if (!IsDicom(Data)) throw new ImageLoadException("Not a DICOM file (no 'DICM' after the preamble).");
      Dictionary<uint, byte[]> Elements = new Dictionary<uint, byte[]>();
      int p = 132;
      bool implicitVR = false;
      while (p + 8 <= Data.Length)
      {
        ushort g = BitConverter.ToUInt16(Data, p);
        // the meta group is explicit VR; the data set follows the transfer syntax
        bool imp = g != 0x0002 && implicitVR;
        uint tag; byte[] v;
        if (!Element(Data, ref p, imp, out tag, out v)) break;
        Elements[tag] = v;
        if (tag == 0x00020010)
        {
          string ts = Encoding.ASCII.GetString(v).TrimEnd('\0', ' ');
          implicitVR = ts == "1.2.840.10008.1.2";
          if (ts != "1.2.840.10008.1.2" && ts != "1.2.840.10008.1.2.1")
            Elements[0xFFFFFFFF] = Encoding.ASCII.GetBytes(ts);   // pixel data in a compressed transfer syntax
        }
      }
      return Elements;
    }

    private static bool Element(byte[] Data, ref int p, bool Implicit, out uint Tag, out byte[] Value)
    {
      Tag = (uint)BitConverter.ToUInt16(Data, p) << 16 | BitConverter.ToUInt16(Data, p + 2);
      Value = null;
      uint len;
      if (Implicit || (Tag >> 16) == 0xFFFE) { len = BitConverter.ToUInt32(Data, p + 4); p += 8; }
      else
      {
        string vr = Encoding.ASCII.GetString(Data, p + 4, 2);
        if (LongVR.Contains(vr)) { len = BitConverter.ToUInt32(Data, p + 8); p += 12; }
        else { len = BitConverter.ToUInt16(Data, p + 6); p += 8; }
      }
      if (len == 0xFFFFFFFF) { SkipUndefined(Data, ref p, Implicit); return true; }
      if (p + len > Data.Length) return false;
      Value = new byte[len];
      Array.Copy(Data, p, Value, 0, (int)len);
      p += (int)len;
      return true;
    }

    /// <summary>Skips a value of undefined length: items up to the sequence delimiter.</summary>
    private static void SkipUndefined(byte[] Data, ref int p, bool Implicit)
    {
      while (p + 8 <= Data.Length)
      {
        uint tag = (uint)BitConverter.ToUInt16(Data, p) << 16 | BitConverter.ToUInt16(Data, p + 2);
        uint len = BitConverter.ToUInt32(Data, p + 4);
        p += 8;
        if (tag == 0xFFFEE0DD) return;                      // sequence delimitation
        if (tag == 0xFFFEE000)                              // item
        {
          if (len != 0xFFFFFFFF) { p += (int)len; continue; }
          while (p + 8 <= Data.Length)
          {
            uint t2 = (uint)BitConverter.ToUInt16(Data, p) << 16 | BitConverter.ToUInt16(Data, p + 2);
            if (t2 == 0xFFFEE00D) { p += 8; break; }        // item delimitation
            if (!Element(Data, ref p, Implicit, out _, out _)) return;
          }
        }
      }
    }

    public static uint Tag(int Group, int Element) { return (uint)Group << 16 | (uint)Element; }

    public static int UShort(Dictionary<uint, byte[]> Elements, int g, int e, int Default)
    { byte[] v; return Elements.TryGetValue(Tag(g, e), out v) && v != null && v.Length >= 2 ? BitConverter.ToUInt16(v, 0) : Default; }

    public static string Text(Dictionary<uint, byte[]> Elements, int g, int e)
    { byte[] v; return Elements.TryGetValue(Tag(g, e), out v) && v != null ? Encoding.ASCII.GetString(v).TrimEnd('\0', ' ') : null; }
  }
}
