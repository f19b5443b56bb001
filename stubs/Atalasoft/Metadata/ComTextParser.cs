// Stand-in for Atalasoft.Imaging.Metadata.ComTextParser (Atalasoft DotImage): reads the text chunks
// (tEXt) of a PNG file.
using System.IO;
using System.Text;

namespace Atalasoft.Imaging.Metadata
{
  public class ComTextParser
  {
    public ComTextCollection ParseFromImage(string FileName)
    {
      byte[] D = File.ReadAllBytes(FileName);
      ComTextCollection C = new ComTextCollection();
      Encoding L = Encoding.GetEncoding("ISO-8859-1");
      for (int p = 8; p + 8 <= D.Length;)
      {
        int len = D[p] << 24 | D[p + 1] << 16 | D[p + 2] << 8 | D[p + 3];
        string t = Encoding.ASCII.GetString(D, p + 4, 4);
        if (t == "tEXt")
        {
          int z = System.Array.IndexOf(D, (byte)0, p + 8, len);
          if (z > 0) C.Add(new ComTextTag(L.GetString(D, z + 1, p + 8 + len - z - 1), L.GetString(D, p + 8, z - p - 8)));
        }
        if (t == "IEND") break;
        p += 12 + len;
      }
      return C;
    }
  }
}
