/*
 * Parses a Pinnacle text dose export read from a stream into one dose plan in cGy. Trimmed lines
 * that begin with a key prefix fill the plan name and the patient and machine tags. Lines in
 * LinesMetadata that are all comma-separated numbers form the table: the first such line is the x
 * axis, and each later one gives a y coordinate followed by doses. The axes are checked before
 * resolution and isocenter are derived, and any failed check is reported through ExceptionRequest
 * and returns null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using Basics;
using Numerics;

using i32 = System.Int32;
using sz = System.String;

namespace FilmQaWinCtrl
{
	[DisplayName("Pinnacle (ascii)")]
	[FileExtension("txt")]
	[BasicsWinCtrl.DisplayIcon("PhillipsPinnacleAscii")]
	public class DosePlanReaderPinnacleAscii : ObjectBaseExceptionRequester, IDosePlanFloatReader
	{
		private const char Hyphen = ',';
		private const char HyphenKey = ':';
		private const sz Key_Version = "Version";
        private const sz Key_Patient = "Patient";
		private const sz Key_MR_Number = "MR Number";
		private const sz Key_PlanName = "Plan Name";
		private const sz Key_PlanRevision = "Plan revision";
		private const sz Key_Date = "Date";
		private const sz Key_Trial = "Trial";
		private const sz Key_Beam = "Beam";
		private const sz Key_Machine = "Machine";
		private const sz Key_SPD = "SPD";

		/// <summary>
		/// Prefixes are matched ignoring case, in this order, so a line's key is the first entry it
		/// starts with.
		/// </summary>
		private static sz[] Keys = new sz[] { Key_Version, Key_Patient, Key_MR_Number, Key_PlanName, Key_PlanRevision, Key_Date, Key_Trial, Key_Beam, Key_Machine, Key_SPD};

		public DosePlanFloat[] Read(Stream Stream)
		{
			sz[] LinesMetadata = new string[0];
			sz[] LinesData = new string[0];
			StreamReader SR = new StreamReader(Stream);
			sz l;
			List<sz> MetadataList = new List<sz>();
			List<sz> DataList = new List<sz>();
			while ((l = SR.ReadLine()?.Trim()) != null)
			{
				if (l.Length > 3)
					if (Keys.First(sx => l.StartsWith(sx, StringComparison.OrdinalIgnoreCase)) != null)
						DataList.Add(l);
					else
						MetadataList.Add(l);
			}
			LinesMetadata = MetadataList.ToArray();
			LinesData = DataList.ToArray();

			DosePlanFloat DosePlanSingle = new DosePlanFloat();
			DosePlanSingle.DoseUnit = "cGy";
			DosePlanSingle.Name = "";
			sz[] KeyLineSplit;
			for (int i = 0; i < LinesData.Length; i++)
			{
				// Key lines are split on ':' with empty pieces dropped. Each value has leading and
				// trailing ':' and ',' removed before use.
				KeyLineSplit = LinesData[i].Split(new char[] { HyphenKey }, StringSplitOptions.RemoveEmptyEntries).Convert(sx => sx.Trim());
				if (KeyLineSplit.Length > 1)
				{
					switch (Keys.First(sx => KeyLineSplit[0].StartsWith(sx, StringComparison.OrdinalIgnoreCase)))
					{
						case Key_PlanName:
							DosePlanSingle.Name = KeyLineSplit[1].Trim(new char[] { HyphenKey, Hyphen });
							break;
						// A revision is appended to the plan name in parentheses, or becomes the
						// name when none was set; "Plan A" with revision "2" gives "Plan A (2)".
						case Key_PlanRevision:
							sz PlanRev = KeyLineSplit[1].Trim(new char[] { HyphenKey, Hyphen });
							DosePlanSingle.Name += DosePlanSingle.Name.IsNullOrTrimmedEmpty() ? PlanRev : " (" + PlanRev + ")";
							break;
						case Key_Patient:
							DosePlanSingle.TagPatient = KeyLineSplit[1].Trim(new char[] { HyphenKey, Hyphen });
							break;
						case Key_Machine:
							DosePlanSingle.TagMachine = KeyLineSplit[1].Trim(new char[] { HyphenKey, Hyphen });
							break;
						// A numeric SPD gets " cm" and is appended to an existing machine tag, so
						// Machine "LA1" then SPD "100" gives "LA1 (SPD=100 cm)". If the SPD line
						// comes first, the SPD alone becomes the tag and a later Machine line
						// replaces it.
						case Key_SPD:
							sz SPD = KeyLineSplit[1].Trim(new char[] { HyphenKey, Hyphen });
							float SPDInt;
							if (float.TryParse(SPD, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out SPDInt))
								SPD += " cm";
							DosePlanSingle.TagMachine = DosePlanSingle.TagMachine is sz ? (DosePlanSingle.TagMachine as sz) + " (SPD=" + SPD + ")" : SPD;
							break;
					}
				}
			}

			float[] XLineSplit = null;
			float[] YLineSplit = null;
			float[][] YXDoseValues = null;
			List<float> YList = new List<float>();
			List<float[]> YXDoseValuesList = new List<float[]>();

			sz[] StringSplit;
			float Float;
			bool AllValid;
			for (i32 i = 0; i < LinesMetadata.Length; i++)
			{
				// A line counts for the table only if every comma-separated piece parses as a
				// number under the invariant culture.
				StringSplit = LinesMetadata[i].Split(new char[] { Hyphen }, StringSplitOptions.RemoveEmptyEntries);
				float[] FloatSplit = new float[StringSplit.Length];
				AllValid = true;
				for (i32 j = 0; j < StringSplit.Length; j++)
				{
					if (float.TryParse(StringSplit[j], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out Float))
						FloatSplit[j] = Float;
					else
					{
						AllValid = false;
						break;
					}
				}

				if (AllValid)
				{
					// The first all-numeric line becomes the x axis. Later lines need at least one
					// value more than the axis, and that extra leading value is y.
					if (XLineSplit == null)
						XLineSplit = FloatSplit;
					else if (FloatSplit.Length >= XLineSplit.Length + 1)
					{
						YList.Add(FloatSplit[0]);
						YXDoseValuesList.Add(FloatSplit.Section(1, XLineSplit.Length));
					}
				}
			}

			YLineSplit = YList.ToArray();
			YXDoseValues = YXDoseValuesList.ToArray();
			DosePlanSingle.DosePlan = YXDoseValues;

			RangeScalar<float> XRSF = XLineSplit.Range(), YRSF = YLineSplit.Range();
			Basics.IUnitCast LengthCm = Unit.Length["cm"], LengthIn = Unit.Length["in"];

			// The checks run in order: the x axis must exist, its first and last entries must be
			// its minimum and maximum, table rows must exist, and the y column must meet the same
			// endpoint rule. Values are shown as centimeters in the messages. Only the endpoints
			// are compared, so interior order is not checked.
			if (XLineSplit.IsNullOrEmpty())
			{
				ExceptionRequest(GetType().DisplayName() + ": Unable to find table x axis value line.");
				return null;
			}
			else if (!(XRSF.Min - XLineSplit[0]).IsNearZero() || !(XRSF.Max - XLineSplit[XLineSplit.Length - 1]).IsNearZero())
			{
				ExceptionRequest(GetType().DisplayName() + ": Non-monotonic x scaling, x range = " + XRSF.ToRangeScalar().ToStringConverter(LengthCm) + ", x[0] = " + Unit.UnitStringFromSI(XLineSplit[0], LengthCm) + ", x[" + (XLineSplit.Length - 1).ToString() + "] = " + Unit.UnitStringFromSI(XLineSplit[XLineSplit.Length - 1], LengthCm) + ".");
				return null;
			}
			else if (YLineSplit.IsNullOrEmpty())
			{
				ExceptionRequest(GetType().DisplayName() + ": Unable to find table values, detected x axis range = " + XRSF.ToRangeScalar().ToStringConverter(LengthCm) + ".");
				return null;
			}
			else if (!(YRSF.Min - YLineSplit[0]).IsNearZero() || !(YRSF.Max - YLineSplit[YLineSplit.Length - 1]).IsNearZero())
			{
				ExceptionRequest(GetType().DisplayName() + ": Non-monotonic y scaling, y range = " + YRSF.ToRangeScalar().ToStringConverter(LengthCm) + ", y[0] = " + Unit.UnitStringFromSI(YLineSplit[0], LengthCm) + ", y[" + (YLineSplit.Length - 1).ToString() + "] = " + Unit.UnitStringFromSI(YLineSplit[YLineSplit.Length - 1], LengthCm) + ".");
				return null;
			}

			// Resolution is interval count per inch of axis span: 41 samples over 20 cm give 40 /
			// 7.874 = 5.1 dpi.
			DosePlanSingle.ResolutionDpi = new PointF((XLineSplit.Length - 1) / LengthIn.FromSI(LengthCm.ToSI(XRSF.ToRangeScalar().Width)).ToFloat(), (YLineSplit.Length - 1) / LengthIn.FromSI(LengthCm.ToSI(YRSF.ToRangeScalar().Width)).ToFloat());
			// The isocenter is the position of coordinate zero along each axis, scaled by interval
			// count over span; from -10 to 10 cm with 41 samples it is 20.
			DosePlanSingle.IsoCenter = new PointF(-XRSF.Min * (XLineSplit.Length - 1) / (XRSF.Max - XRSF.Min), -YRSF.Min * (YLineSplit.Length - 1) / (YRSF.Max - YRSF.Min));
			return new DosePlanFloat[] { DosePlanSingle };
		}

	} // class DosePlanReaderPinnacleAscii : IDosePlanFloatReader
} // namespace FilmQaWinCtrl
