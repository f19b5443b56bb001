/*
 * Reads a Sun Nuclear text export into a single dose plan. Lines beginning with "*" are key lines
 * and are split into key and value. Unit keys change the dose and coordinate units, and a version
 * key is appended to the plan name. The "y\x" key starts the table. Its value holds the X
 * coordinates, and each following tab-separated row holds a Y coordinate and then that row's
 * doses. After the table, the code derives the isocenter pixel and the resolution from the first
 * and last coordinates.
 */
using Basics;
using BasicsWinCtrl;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
  [DisplayName("Sun Nuclear (ascii)")]
  [Description("Sun Nuclear image in Ascii file format.\nUnpublished ascii format.")]
  [FileExtension("snc")]
  [DisplayIcon("SunNuclearAscii")]
  public class DosePlanReaderSunNuclearAscii : ObjectBaseExceptionRequester, IDosePlanFloatReader
  {
    const char Hyphen = ',';
    const char HyphenTable = '\t';
    const string Key_Prefix = "*";
    const string Key_Suffix = ":";
    const string Key_DoseUnits = "dose units";
    const string Key_DoseScalarQuantity = "dose scalar quantity";
    const string Key_CoordinateUnits = "coordinate units";
    const string Key_TableData = "y\\x";
    const string Key_Version = "version";

    static string[] Keys = { Key_DoseUnits, Key_DoseScalarQuantity, Key_CoordinateUnits, Key_TableData };

    static IUnitCast uc_Inch = Unit.Length["in"];

    /// <summary>
    /// Returns null if a unit key names an unknown unit, after reporting it through
    /// ExceptionRequest; otherwise it returns one plan.
    /// </summary>
    public DosePlanFloat[] Read(System.IO.Stream Stream)
    {
      string[] c2d_Content = new string[] { };
      float[] c2f_CoordinateX = null, c2f_CoordinateY = null;
      DosePlanFloat c2dp_IoN = new DosePlanFloat();

      {
        StreamReader c0sr_StreamReader = new StreamReader(Stream);

        List<string> c0sl_List = new List<string>();
        string c0s_Row;
        while ((c0s_Row = c0sr_StreamReader.ReadLine()) != null) c0sl_List.Add(c0s_Row);
        c2d_Content = c0sl_List.ToArray();
      }

      c2dp_IoN.Name = "Sun Nuclear";

      float c2f_Value;
      IUnit c2u_U1 = Unit.RadiationAbsorbedDose;
      IUnit c2u_U2 = Unit.Length;
      // Gy and mm stay in force when the file has no dose-unit or coordinate-unit key.
      IUnitCast c2uc_U1 = c2u_U1["Gy"];
      IUnitCast c2uc_U2 = c2u_U2["mm"];
      string c2s_k, c2s_v;
      string[] c2s_sa;
      List<float> c2f_List = new List<float>();
      List<float[]> c2fa_List = new List<float[]>();

      for (int c2i_I2 = 0; c2i_I2 < c2d_Content.Length; c2i_I2++)
      {
        // Table rows do not start with "*". The inner table loop consumes them, so this skip only
        // drops lines outside the table.
        if (!c2d_Content[c2i_I2].StartsWith(Key_Prefix)) continue;

        c2s_sa = c2d_Content[c2i_I2].Split(new string[] { Key_Prefix, Key_Suffix }, 2, StringSplitOptions.RemoveEmptyEntries);
        // When the first split yields a single part, the text after the "*" is split at its first
        // tab instead, giving key and value.
        if (c2s_sa.Length == 1) c2s_sa = c2d_Content[c2i_I2].Substring(Key_Prefix.Length).Split(new char[] { HyphenTable }, 2);

        c2s_sa = c2s_sa.Convert(sx => sx.Trim()); //removing whitespaces of both ends of each string
        // A key line with no value is ignored.
        if (c2s_sa.Length <= 1) continue;
        c2s_k = c2s_sa[0];
        c2s_v = c2s_sa[1];
        switch (c2s_k.ToLower())
        {
          case Key_DoseUnits:
            try
            {
              // The indexer throws for a unit name it does not know; the catch turns that into a
              // null result.
              c2uc_U1 = c2u_U1[c2s_v];
              c2dp_IoN.DoseUnit = c2uc_U1.ShortName;
            }
            catch (Exception exc_Exception)
            {
              ExceptionRequest($"{GetType().DisplayName()}.Read: Exception reading key '{c2s_k}' - {c2s_v}.", exc_Exception);
              return null;
            }
            break;
          case Key_CoordinateUnits:
            try
            {
              c2uc_U2 = c2u_U2[c2s_v];
            }
            catch (Exception exc_Exception)
            {
              ExceptionRequest($"{GetType().DisplayName()}.Read: Exception reading key '{c2s_k}' - {c2s_v}.", exc_Exception);
              return null;
            }
            break;
          case Key_Version:
            c2dp_IoN.Name += $", Version={c2s_v}";
            break;
          case Key_TableData:
            c2f_List.Clear();
            c2fa_List.Clear();

            //First y-row.
            c2f_CoordinateX = c2s_v.Split(new char[] { HyphenTable }).Convert(sx => float.TryParse(sx, out c2f_Value) ? c2f_Value : 0);

            while (++c2i_I2 < c2d_Content.Length)
            {
              c2s_sa = c2d_Content[c2i_I2].Split(new char[] { HyphenTable });

              // A row with fewer than two tab fields ends the table. The index steps back so the
              // outer loop's increment lands on this same line and it is checked as a possible key
              // line.
              if (c2s_sa.Length < 2)
              {
                //End reached.
                c2i_I2--;
                break;
              }

              c2f_List.Add(float.TryParse(c2s_sa[0], out c2f_Value) ? c2f_Value : 0);
              c2s_sa = c2s_sa.Section(1);
              c2fa_List.Add(c2s_sa.Convert(sx => float.TryParse(sx, out c2f_Value) ? c2f_Value : 0));
            }

            if (c2fa_List.Count > 0)
            {
              c2f_CoordinateY = c2f_List.ToArray();

              // Rows listed from high Y to low Y are reversed so the first plan row has the
              // smallest Y.
              bool c2b_InvertedOrder = c2f_CoordinateY.First() > c2f_CoordinateY.Last();

              c2dp_IoN.DosePlan = c2fa_List.ToArray();
              if (c2b_InvertedOrder) c2dp_IoN.DosePlan = c2dp_IoN.DosePlan.Reverse();
              c2dp_IoN.DoseUnit = c2uc_U1.ShortName;
              // The isocenter is the index where the coordinate is 0. For X from -10 to 10 in 21
              // points, -(-10)/20*20 gives 10. For Y listed from 10 down to -10, the inverted
              // branch uses the last value, -10, and also gives 10.
              c2dp_IoN.IsoCenter = new PointF(-c2f_CoordinateX.First() / (c2f_CoordinateX.Last() - c2f_CoordinateX.First()) * (c2f_CoordinateX.Length - 1),
                                             (c2b_InvertedOrder ? -c2f_CoordinateY.Last() : -c2f_CoordinateY.First()) / Math.Abs(c2f_CoordinateY.Last() - c2f_CoordinateY.First()) * (c2f_CoordinateY.Length - 1));
              // Resolution is intervals per inch of span. For 21 points over 20 mm, the span is
              // 20/25.4 inch, so the resolution is 20/0.787, about 25.4 dpi.
              c2dp_IoN.ResolutionDpi = new PointF(((c2f_CoordinateX.Length - 1d) / Math.Abs(uc_Inch.FromSI(c2uc_U2.ToSI(c2f_CoordinateX.Last() - c2f_CoordinateX.First())))).ToFloat(),
                                                 ((c2f_CoordinateY.Length - 1d) / Math.Abs(uc_Inch.FromSI(c2uc_U2.ToSI(c2f_CoordinateY.Last() - c2f_CoordinateY.First())))).ToFloat());
            }
            break;
        }
      }

      // If no rows followed the table header, the plan is returned with only its name and units
      // set.
      return new DosePlanFloat[] { c2dp_IoN };
    }
  }
}
