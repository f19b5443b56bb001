/*
 * Reads a BrainLab dose export text file into one floating-point dose grid for each table it
 * holds. Read first scans "key: value" header lines until the line "Table Entries in Gy" and keeps
 * the geometry and identification values. It then loops over the tables: it skips the lines before
 * each one, reads a row of column coordinates and the numeric rows beneath it, and turns the
 * result into a DosePlanFloat. The coordinates also give the pixel spacing and the pixel position
 * of coordinate zero. Where the geometry calls for it, the grid is mirrored so rows and columns
 * follow a fixed direction. ParseVector serves only the vector header entries.
 */
using Basics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
  [DisplayName("BrainLab")]
  [FileExtension("dat", "txt", "flu")]
  [BasicsWinCtrl.DisplayIconAttribute("LeicaBrainLab")]
  [Description("Leica BrainLab treatment plan format.")]
  public class DosePlanReaderBrainLab : ObjectBase, IDosePlanFloatReaderFile
  {
    /// <summary>
    /// Splits text such as "(1.5, -2, 3)" on parentheses and commas and stores the numbers that
    /// parse, in order, into a three-element array, giving {1.5, -2, 3}; tokens that do not parse
    /// are skipped and unfilled slots stay 0.
    /// </summary>
    private float[] ParseVector(string sVector)
    {
      int iOut = 0;
      float[] fOut = new float[3];
      char[] Del = new char[] { '(', ')', ',' };
      string[] sVectSplit = sVector.Trim().Split(Del, StringSplitOptions.RemoveEmptyEntries).Convert(sx => sx.Trim());
      float fp;
      for (int ix = 0; ix < sVectSplit.Length; ix++)
      {
        if (float.TryParse(sVectSplit[ix], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fp))
        {
          fOut[iOut] = fp;
          iOut++;
        }
      }
      return fOut;
    }
    /// <summary>
    /// Returns null after reporting when the extension is not flu, dat or txt; otherwise returns an
    /// array with one plan for each table that yields both column coordinates and data rows, which
    /// may be empty.
    /// </summary>
    public DosePlanFloat[] Read(string FileName)
    {
      string[] s;
      string sValue;
      float dxIsoX=0, dyIsoY=0;
      List<DosePlanFloat> list = new List<DosePlanFloat>();
      float dStepX=1, dStepY=1;
      int Width = 0;
      int Height = 0;
      int iPlane = 0;
      int ValuesLength = 0;
      float p;

      bool IsStepX_Negative = false;
      bool IsStepY_Negative = false;
      string sBrainLabDoseExportVersion = null;
      string sCreator = null;
      string sPatient = null;
      string sComment = null;
      string sUsing = null;
      string sUsingComment = null;
      string sTreatment = null;
      string sAlgorithm = null;
      string sLastChanged = null;
      string sReferenceSet = null;
      string sBeamProfile = null;
      string sProfileDate = null;
      float PrescribedDoseGy = 0;
      string sExportParameters = null;
      string sGeometry = null;
      int iNumberOfPlanes = 0;
      int iNumberOfRows = 0;
      int iNumberOfColumns = 0;
      string sConvention = null;
      float[] fStartVector = new float[3];
      float[] fStopVector = new float[3];
      float[] fStepVectorX = new float[3];
      float[] fStepVectorY = new float[3];
      // The extension is compared in lower case, so "PLAN.DAT" is accepted; it also decides how
      // many lines are skipped before each table.
      string sExtension = Path.GetExtension(FileName).ToLower();

      if (sExtension != ".flu" && sExtension != ".dat" && sExtension != ".txt")
      {
        ExceptionRequest(GetType().Name + ".Read: Unhandled file extension '" + sExtension + "', known extensions '" + FileExtensionAttribute.GetExtensions(GetType()).Concat("', '") + "'.");
        return null;
      }

      FileStream fstream = new FileStream(FileName, FileMode.Open, FileAccess.Read);
      StreamReader sr = new StreamReader(fstream);
      string line;
      // Header section: each line is split on ':' and only the text between the first and second
      // colon becomes the value, so a value that itself contains a colon is cut short.
      while ((line = sr.ReadLine().Trim()) != "Table Entries in Gy")
      {
        s = line.Trim().Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries).Convert(sx=>sx.Trim());
        if (s.Length > 1)
        {
          sValue = s[1].Trim();
        }
        else
        {
          sValue = "";
        }
        // Keys are matched exactly after trimming and unknown keys are ignored; the prescribed
        // dose is parsed with the invariant culture, the plane, row and column counts with the
        // current culture.
        switch (s[0])
        {
          case "BrainLAB Dose Export Version":
            sBrainLabDoseExportVersion = sValue;
            break;
          case "Creator":
            sCreator = sValue;
            break;
          case "Patient":
            sPatient = sValue;
            break;
          case "Comment":
            sComment = sValue;
            break;
          case "Using":
            sUsing = sValue;
            break;
          case "Using Comment":
            sUsingComment = sValue;
            break;
          case "Treatment":
            sTreatment = sValue;
            break;
          case "Algorithm":
            sAlgorithm = sValue;
            break;
          case "Last changed":
            sLastChanged = sValue;
            break;
          case "Reference Set":
            sReferenceSet = sValue;
            break;
          case "Beam Profile":
            sBeamProfile = sValue;
            break;
          case "Profile Date":
            sProfileDate = sValue;
            break;
          case "Prescribed treatment dose in Gy (= 100%)":
            PrescribedDoseGy = float.Parse(sValue, CultureInfo.InvariantCulture);
            break;
          case "Export Parameters":
            sExportParameters = sValue;
            break;
          case "Geometry":
            sGeometry = sValue;
            break;
          case "Number of Planes":
            iNumberOfPlanes = int.Parse(sValue);
            break;
          case "Number of Rows":
            iNumberOfRows = int.Parse(sValue);
            Height = iNumberOfRows;
            break;
          case "Number of Columns":
            iNumberOfColumns = int.Parse(sValue);
            Width = iNumberOfColumns;
            break;
          case "Convention":
            sConvention = sValue;
            break;
          case "Start vector":
            fStartVector = ParseVector(sValue);
            break;
          case "Stop vector":
            fStopVector = ParseVector(sValue);
            break;
          case "Step vector X (norm.)":
            fStepVectorX = ParseVector(sValue);
            break;
          case "Step vector Y (norm.)":
            fStepVectorY = ParseVector(sValue);
            break;
        }
      }
      // Each pass reads one table; the loop ends once a read returns null.
      while (line != null)
      {
        // In .flu files two lines precede every table header.
        if (sExtension == ".flu")
        {
          line = sr.ReadLine();
          line = sr.ReadLine();
        }
        // In .dat and .txt files one line is skipped before the first table only, plus one more
        // before every table when the header announced more than one plane.
        if (sExtension == ".dat" || sExtension == ".txt")
        {
          if (iPlane == 0) line = sr.ReadLine(); //1st MiscellaneousInformation
          if (iNumberOfPlanes > 1)
          {
            line = sr.ReadLine(); //2nd MiscellaneousInformation
          }
        }

        // Column coordinates; tokens that are not numbers are dropped, so "-10 -5 0 5 10" gives fc
        // = {-10, -5, 0, 5, 10}.
        line = sr.ReadLine();//3rd - Header line - determines height.
        if (line == null)//End of file
        {
          break;
        }

        char[] delims = new char[] { '\t', ' ' };
        s = line.Trim().Split(delims, StringSplitOptions.RemoveEmptyEntries).Convert(sx => sx.Trim());
        List<float> lf = new List<float>(s.Length);
        for (int ix = 0; ix < s.Length; ix++)
        {
          if (float.TryParse(s[ix], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out p)) lf.Add(p);
        }

        float[] fc = lf.ToArray();
        ValuesLength = fc.Length;

        float[][] fvalues = null;
        bool IsDataLine = true;


        List<float> fHeights = new List<float>();//azimuth
        List<float[]> lfvalues = new List<float[]>();
        // Each data row starts with its row coordinate followed by dose values; the first blank
        // line or line with a non-numeric token ends the table and is consumed here.
        while ((line = sr.ReadLine()) != null)
        {
          s = line.Trim().Split(delims, StringSplitOptions.RemoveEmptyEntries).Convert(sx=>sx.Trim());
          float[] fLine = new float[s.Length];
          IsDataLine = s.Length != 0;
          for (int ix = 0; ix < s.Length; ix++)
          {
            if (float.TryParse(s[ix], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out p)) fLine[ix] = p;
            else { IsDataLine = false; break; }
          }
          if (IsDataLine)
          {
            fHeights.Add(fLine[0]);
            // Section(1, ValuesLength) takes the values after the row coordinate, sized by the
            // number of column coordinates.
            lfvalues.Add(fLine.Section(1, ValuesLength));
          }
          else { break; }
        }


        float[] fTops = fHeights.ToArray();
        // A table lacking column coordinates or data rows produces no plan.
        if (fc.Length == 0 || fTops.Length == 0) continue;

        // Pixel index where the coordinate is zero, by linear interpolation over the span: for
        // columns -10, -5, 0, 5, 10 it gives -(-10)*4/20 = 2, the third column.
        dxIsoX = -fc[0] * (fc.Length - 1) / (fc[fc.Length - 1] - fc[0]);
        dyIsoY = -fTops[0] * (fTops.Length - 1) / (fTops[fTops.Length - 1] - fTops[0]);
        // Spacing comes from the first two coordinates, so a table needs at least two columns and
        // two rows.
        dStepX = fc[1] - fc[0];
        dStepY = fTops[1] - fTops[0];
        IsStepX_Negative = false;
        IsStepY_Negative = false;
        // Patient-oriented geometries flip any axis whose coordinates rise, so stored rows and
        // columns run from high to low coordinate; fluence maps instead flip columns that fall and
        // rows that rise. An unrecognised geometry string keeps the order as read.
        switch (sGeometry)
        {
          case "2 - Axial Plane":      //| Looking from head to feets"
            if (dStepX > 0) IsStepX_Negative = true;
            if (dStepY > 0) IsStepY_Negative = true;
            break;
          case "3 - Coronal Plane":    //| Looking from front to back"
            if (dStepX > 0) IsStepX_Negative = true;
            if (dStepY > 0) IsStepY_Negative = true;
            break;
          case "4 - Sagittal Plane":   //| Looking from right to left
            if (dStepX > 0) IsStepX_Negative = true;
            if (dStepY > 0) IsStepY_Negative = true;
            break;
          case "5 - Misc. Plane":     //| Unknown orientation | Don't use for dosimetric calculations
            if (dStepX > 0) IsStepX_Negative = true;
            if (dStepY > 0) IsStepY_Negative = true;
            break;
          case "6 - Volume":         //| Unknown orientation | Don't use for dosimetric calculations
            if (dStepX > 0) IsStepX_Negative = true;
            if (dStepY > 0) IsStepY_Negative = true;
            break;
          case "9 - Fluence Maps":    //| Fluence map | Don't use for dosimetric calculations
            if (dStepX < 0) IsStepX_Negative = true;
            if (dStepY > 0) IsStepY_Negative = true;
            break;
        }

        // Reversing the rows mirrors the zero index: with 5 rows and zero at index 1 it moves to 5
        // - 1 - 1 = 3.
        if (IsStepY_Negative)
        {
          dyIsoY = (fTops.Length - 1) - dyIsoY;
          lfvalues.Reverse();
        }

        fvalues = lfvalues.ToArray();

        if (IsStepX_Negative)
        {
          dxIsoX = (fc.Length - 1) - dxIsoX;
          // Each row is copied first so its reversal reads from unchanged values; the zero index
          // is mirrored the same way as for rows.
          for (int ox = 0; ox < fvalues.Length; ox++)
          {
            int iline = fvalues[ox].Length;
            float[] fline = new float[iline];
            for (int n = 0; n < iline; n++) fline[n] = fvalues[ox][n];
            for (int ix = 0; ix < iline; ix++)
            {
              fvalues[ox][ix] = fline[iline - ix - 1];
            }
          }
        }

        DosePlanFloat dplan = new DosePlanFloat();
        dplan.TagMachine = sBeamProfile;
        dplan.TagPatient = sPatient;
        dplan.DoseUnit = "Gy";
        dplan.Name = FileName;
        dplan.DosePlan = fvalues;
        dStepX = Math.Abs(dStepX);
        dStepY = Math.Abs(dStepY);
        // Coordinates are treated as millimetres, 25.4 per inch: a 2.5 mm step gives 10.16 dpi.
        dplan.ResolutionDpi.X = Math.Abs(25.4f / dStepX);
        dplan.ResolutionDpi.Y = Math.Abs(25.4f / dStepY);

        // IsoCenter is in pixel units, the position of coordinate zero after any mirroring.
        dplan.IsoCenter = new PointF(dxIsoX, dyIsoY);
        list.Add(dplan);

        // iPlane only gates the one-time skip before the first table.
        iPlane += 1;
      }

      // Closing the underlying stream releases the file once all tables are read.
      fstream.Close();
      fstream.Dispose();

      return list.ToArray();
    }

  }
}
