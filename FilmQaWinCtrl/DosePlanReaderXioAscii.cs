/*
 * Reads a comma-separated XiO dose plane export and turns it into a single DosePlanFloat. Read
 * sorts the stream's lines into metadata lines and candidate data lines, depending on whether the
 * line starts with one of the names in Keys. It then parses the metadata into grid size, units,
 * spacing and origin, and throws if a required value is missing. Numeric rows are parsed into a
 * float grid. Resolution and isocenter are derived last, from the point counts, the dose spacing
 * and the optional upper-left origin.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Globalization;

using Basics;
using BasicsWinCtrl;


namespace FilmQaWinCtrl
{
    /// <summary>
    /// These attributes offer the reader for .txt files under the name Xio (ascii).
    /// </summary>
    [DisplayName("Xio (ascii)")]
    [FileExtension("txt")]
    [DisplayIcon("ElektaXioAscii")]
    [Description("Elekta CMS XiO treatment plan in Ascii file format.")]
    public class DosePlanReaderXioAscii : ObjectBaseExceptionRequester, IDosePlanFloatReader
    {

        /// <summary>
        /// Both separator constants are commas, so every split and trim below works on commas only.
        /// </summary>
        private const char Hyphen = (char)',';
        private const char HyphenKey = (char)',';

        /// <summary>
        /// Reads the dose plan from the stream.
        /// </summary>
        /// <param name="Stream"></param>
        /// <returns></returns>
        public DosePlanFloat[] Read(Stream Stream)
        {
            string[] _Lines = new string[0];
            string[] _LinesKeys = new string[0];

            // A point count of zero means DosePtsxy was absent or did not parse, and the
            // completeness check rejects it.
            int _DosePtsxy_X = 0;
            int _DosePtsxy_Y = 0;
            // NaN marks a value that was not read. Upperleft may stay NaN because the isocenter
            // has a fallback, but CalcGridResmm and DoseResmm may not.
            PointF _UpperLeft = new PointF(float.NaN, float.NaN); //[mm]
            PointF _CalcGridResmm = new PointF(float.NaN, float.NaN); //[mm]
            float _DoseResmm = float.NaN; // [mm]

            DosePlanFloat _DosePlan = new DosePlanFloat();
            _DosePlan.Name = "XiO";


            StreamReader _StreamReader = new StreamReader(Stream);

            List<string> _LinesM = new List<string>();
            List<string> _MetaDataM = new List<string>();

            for (string l; (l = _StreamReader.ReadLine()) != null;)
            {
                l = l.Trim();
                // Blank lines and fragments of three characters or fewer are dropped before
                // classification.
                if (l.Length <= 3)
                    continue;

                // A line is treated as metadata when it starts with any name in Keys, ignoring
                // case. Every other line becomes a candidate data row and is only accepted later
                // if it parses as numbers.
                if (Keys.First(sx => l.StartsWith(sx, StringComparison.OrdinalIgnoreCase)) != null)
                    _MetaDataM.Add(l);
                else
                    _LinesM.Add(l);
            }


            

            _Lines = _LinesM.ToArray();
                       
            _LinesKeys = _MetaDataM.ToArray();


            foreach (string l in _LinesKeys)
            {
                string[] _KeyLineSplit = l.Split(new char[] { HyphenKey }, StringSplitOptions.RemoveEmptyEntries).Convert(sx => sx.Trim());

                // A key with no value after the first comma carries nothing to read, so the line
                // is skipped.
                if (_KeyLineSplit.Length <= 1)
                    continue;


                // The switch gets back the matching constant from Keys, so lines for
                // OutputWidLenQAplane and PlaneDesc match no case and are ignored.
                switch (Keys.First(sx => _KeyLineSplit[0].StartsWith(sx, StringComparison.OrdinalIgnoreCase)))
                {
                    case Key_PatientID:
                        _DosePlan.TagPatient = _KeyLineSplit[1].Trim(new char[] { HyphenKey, Hyphen });
                        break;

                    case Key_DateTime:
                        // DocNum is searched anywhere in the whole line. For a line like
                        // "DateTime, 2-Jan, DocNum, 12", the name becomes "XiO #12 - 2-Jan".
                        int _IndexOfDocIndex = l.IndexOf(Key_DocNum);
                        if(_IndexOfDocIndex >= 0)
                            _DosePlan.Name += " #" + l.Substring(_IndexOfDocIndex + Key_DocNum.Length).Split(new char[] { HyphenKey }, StringSplitOptions.RemoveEmptyEntries)[0] + " -";
                        _DosePlan.Name += " " + _KeyLineSplit[1].Trim(new char[] { HyphenKey, Hyphen });
                        break;

                    case Key_DoseUnits:
                        // The unit text is looked up in the absorbed-dose unit table. A null
                        // result aborts reading, and only the unit's short name is kept.
                        IUnitCast _DoseUnit = Basics.Unit.RadiationAbsorbedDose[_KeyLineSplit[1].Trim(new char[] { HyphenKey, Hyphen }).Trim()];

                        if(_DoseUnit == null)
                            throw new Exception(GetType().DisplayName() + " reader: Key 'DoseUnits' assigns unknown unit '" + _KeyLineSplit[1].Trim(new char[] { HyphenKey, Hyphen }).Trim() + "'.");

                        _DosePlan.DoseUnit = _DoseUnit.ShortName;
                        break;

                    case Key_DosePtsxy:
                        // The first two values are the point counts along x and y. Both must parse
                        // as unsigned integers, otherwise the counts stay zero.
                        if((_KeyLineSplit.Length > 2) && uint.TryParse(_KeyLineSplit[1], out uint _DosePtsxy_X_M) && uint.TryParse(_KeyLineSplit[2], out uint _DosePtsxy_Y_M))
                        {
                            _DosePtsxy_X = ((int)_DosePtsxy_X_M).Min(int.MaxValue);
                            _DosePtsxy_Y = ((int)_DosePtsxy_Y_M).Min(int.MaxValue);
                        }
                        break;

                    case Key_Upperleft:
                        if ((_KeyLineSplit.Length > 2) && float.TryParse(_KeyLineSplit[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float _UpperLeft_X) && float.TryParse(_KeyLineSplit[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float _UpperLeft_Y))
                            _UpperLeft = new PointF(_UpperLeft_X, _UpperLeft_Y);
                        break;

                    case Key_CalcGridResmm:
                        // The full key text "CalcGridResmm (x,y,z)" itself contains commas, so the
                        // line is split again after that prefix. That way the three numbers start
                        // at index 0.
                        _KeyLineSplit = l.Substring(Key_CalcGridResmmFull.Length).Split(new char[] { HyphenKey }, StringSplitOptions.RemoveEmptyEntries).Convert(sx => sx.Trim());

                        // All three spacings must parse, but only x and y are kept.
                        if ((_KeyLineSplit.Length > 2) && float.TryParse(_KeyLineSplit[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float _CalcGridResmm_X) && float.TryParse(_KeyLineSplit[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float _CalcGridResmm_Y) && float.TryParse(_KeyLineSplit[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float _CalcGridResmm_Z))
                            _CalcGridResmm = new PointF(_CalcGridResmm_X, _CalcGridResmm_Y);
                        break;

                    case Key_DoseResmm:
                        if (float.TryParse(_KeyLineSplit[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float _DoseResmmM))
                            _DoseResmm = _DoseResmmM;
                        break;

                }
            }


            // Check for completeness:
            if (_DosePtsxy_X == 0 || _DosePtsxy_Y == 0)
                throw new Exception(GetType().DisplayName() + " reader: Key 'DosePtsxy' missing or incomplete.");

            if (_DosePlan.DoseUnit.IsNullOrTrimmedEmpty())
                throw new Exception(GetType().DisplayName() + " reader: Key 'DoseUnits' missing or incomplete.");

            // Grid spacing must be a regular number greater than zero in both axes.
            if (!_CalcGridResmm.IsRegularAndPositive())
                throw new Exception(GetType().DisplayName() + " reader: Key 'CalcGridResmm' missing or incomplete.");

            if (float.IsNaN(_DoseResmm))
                throw new Exception(GetType().DisplayName() + " reader: Key 'DoseResmm' missing or incomplete.");


            float[][] _Data = null;

            List<float[]> _TmpV = new List<float[]>();

            // Each candidate row must parse completely as numbers. A single bad field drops the
            // whole line, which also discards stray text lines.
            foreach (string l in _Lines)
            {
                string[] _LineSplit = l.Split(new char[] { HyphenKey }, StringSplitOptions.RemoveEmptyEntries);

                float[] _M = new float[_LineSplit.Length];

                bool _IsNumbers = true;
                for (int i = 0; i < _LineSplit.Length; i++)
                {
                    if (float.TryParse(_LineSplit[i], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float v))
                        _M[i] = v;
                    else
                    {
                        _IsNumbers = false;
                        break;
                    }
                }

                // Rows shorter than the x point count are dropped and longer ones are cut to
                // exactly x values. With x = 3, "1,2,3,4" keeps 1, 2, 3.
                if (_IsNumbers && _M.Length >= _DosePtsxy_X)
                    _TmpV.Add(_M.Section(0, _DosePtsxy_X));
            }


            // Rows keep their file order. How many there are depends on how many lines passed the
            // filter above.
            _Data = _TmpV.ToArray();


            _DosePlan.DosePlan = _Data;


            

            // A length is converted from millimetres to inches by going through SI with the "mm"
            // unit and then back out with the "in" unit.
            IUnitCast _Mmtoin = Basics.Unit.Length["in"];
            IUnitCast _MmtoinIn = Basics.Unit.Length["mm"];

            // Resolution is intervals per inch across the span between the first and last grid
            // points, so the span is (n - 1) steps. For example, 101 points at 2 mm give a span of
            // 200 mm, about 7.874 in, which is 12.7 dpi.
            _DosePlan.ResolutionDpi = new PointF((((float)_DosePtsxy_X) - 1.0f) / _Mmtoin.FromSI(_MmtoinIn.ToSI(_DoseResmm * (((float)_DosePtsxy_X) - 1.0))).ToFloat(), (((float)_DosePtsxy_Y) - 1.0f) / _Mmtoin.FromSI(_MmtoinIn.ToSI(_DoseResmm * (((float)_DosePtsxy_Y) - 1.0))).ToFloat());

            // When Upperleft was read, the isocenter is placed by negating x and mirroring y
            // against the last row index. With Upperleft (-50, 30) and 101 y points, that gives
            // (50, 70). Otherwise the center of the plan's size is used.
            _DosePlan.IsoCenter = _UpperLeft.IsRegular() ? new PointF(-_UpperLeft.X, ((float)_DosePtsxy_Y) - 1.0f - _UpperLeft.Y) : _DosePlan.Size.ToSizeF().ToRectangleF().MiddleCenter();

            // Each stream yields exactly one plan.
            return new DosePlanFloat[]{ _DosePlan };
        }


        #region Data

        private const string Key_PatientID = "PatientID";
        private const string Key_DateTime = "DateTime";
        private const string Key_DocNum = "DocNum";
        private const string Key_CalcGridResmm = "CalcGridResmm";
        private const string Key_CalcGridResmmFull = "CalcGridResmm (x,y,z)";
        private const string Key_DosePtsxy = "DosePtsxy";
        private const string Key_DoseUnits = "DoseUnits";
        private const string Key_Upperleft = "Upperleft";
        private const string Key_OutputWidLenQAplane = "OutputWidLenQAplane";
        private const string Key_DoseResmm = "DoseResmm";
        private const string Key_PlaneDesc = "PlaneDesc";

        /// <summary>
        /// These prefixes decide which lines are metadata. DocNum and the full CalcGridResmm text
        /// are absent because they are only used inside lines already matched.
        /// </summary>
        private static string[] Keys = new string[]{     Key_PatientID,
                                                         Key_DateTime,
                                                         Key_CalcGridResmm,
                                                         Key_DosePtsxy,
                                                         Key_DoseUnits,
                                                         Key_Upperleft,
                                                         Key_OutputWidLenQAplane,
                                                         Key_DoseResmm,
                                                         Key_PlaneDesc};


        #endregion

    }
}
