/*
 * Reads a dose plan stored as two files with one name root: a text file of key lines and a binary
 * file of 16-bit dose samples. Read collects the key lines, takes the matrix size from them, and
 * reads the binary file one column at a time. It then derives the patient tag, resolution and
 * isocenter from the key lines. Every failure is passed to ExceptionRequest and makes Read return
 * null; success yields a one-element array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using BasicsWinCtrl;
using Numerics;
using Basics;

using i32 = System.Int32;
using sz = System.String;

namespace FilmQaWinCtrl
{
	[DisplayName("Memorial Sloan-Kettering ")]
	[FileExtension("DOSE_binfile")]
	[DisplayIcon("MemorialSloanKettering")]
	[Description("Memorial Sloan-Kettering propriatary treatment plan twin file format.\nBoth *.DOSE_binfile file and *.DOSE_asciifile file must have the same file name root.")]
	public class DosePlanReaderMemorialSloanKettering : ObjectBaseExceptionRequester, IDosePlanFloatReaderFile
	{
		/// <summary>
		/// Either twin extension may be given, because both file names are rebuilt from the root
		/// and both files must exist. Any extension outside the switch cases skips it and returns a
		/// plan with no dose data.
		/// </summary>
		public DosePlanFloat [] Read(string FileName)
		{
			DosePlanFloat DosePlanSingle = new DosePlanFloat();
			switch (Path.GetExtension(FileName).ToLower())
			{
				case ExtAscii: //	".dose_asciifile":
				case ExtBin: //	".dose_binfile":
				{
					string ExtFileAscii = Path.ChangeExtension(FileName, ExtAscii);
					string ExtFileBin = Path.ChangeExtension(FileName, ExtBin);
					if (!File.Exists(ExtFileAscii))
					{
						ExceptionRequest(GetType().DisplayName() + ": Missing file '" + ExtFileAscii + "'.");
						return null;
					}
					if (!File.Exists(ExtFileBin))
					{
						ExceptionRequest(GetType().DisplayName() + ": Missing file '" + ExtFileBin + "'.");
						return null;
					}

					string[] LinesAscii = new string[0];
					try
					{
						using (StreamReader SR = new StreamReader(ExtFileAscii))
						{
							string l;
							List<sz> Lines = new List<sz>();
							while ((l = SR.ReadLine()) != null)
							{
								l = l.Trim();
								// Only trimmed lines longer than three characters that begin with
								// one of Keys, ignoring case, are kept. The lookups below use the
								// last matching line, so a repeated key takes its final value.
								if (l.Length > 3)
									if (Keys.First(sx => l.StartsWith(sx, StringComparison.OrdinalIgnoreCase)) != null)
										Lines.Add(l);
							}
							LinesAscii = Lines.ToArray();
						}
					}
					catch (Exception ex)
					{
						ExceptionRequest(GetType().Name + ": Exception parsing file '" + ExtFileAscii + "'.", ex);
						return null;
					}

					int ColVoxel = -1, RowVoxel = -1;
					// The N_HOR line is split on '=' and spaces with empty pieces dropped. "N_HOR
					// = 100 N_VER = 80" gives N_HOR, 100, N_VER, 80, so RowVoxel is 100 and
					// ColVoxel is 80.
					string[] t = LinesAscii.LastOrDefault(sx => sx.StartsWith(Key_Col)).IsNullOrTrimmedEmpty() ? new string[0] : LinesAscii.Last(sx => sx.StartsWith(Key_Col)).Split(new string[] { "=", " " }, StringSplitOptions.None).Filter(sx => !sx.IsNullOrTrimmedEmpty());
					if (t.Length >= 4)
					{
						int.TryParse(t[1], out RowVoxel);
						int.TryParse(t[3], out ColVoxel);
					}

					if (RowVoxel <= 0 || ColVoxel < 0)
					{
						ExceptionRequest(GetType().DisplayName() + ": Unable to parsed matrix size from line '" + LinesAscii.LastOrDefault(sx => sx.StartsWith(Key_Col)) + "' in file '" + ExtFileAscii + "'.");
						return null;
					}

					DosePlanSingle.DoseUnit = "Gy";

					FileStream FS = null;
					BinaryReader BR = null;
					try
					{
						// The plan holds ColVoxel arrays, each with RowVoxel doses.
						DosePlanSingle.DosePlan = new float[ColVoxel][];

						FS = new FileStream(ExtFileBin, FileMode.Open, FileAccess.Read);
						BR = new BinaryReader(FS);

						// Each column block is a header followed by RowVoxel unsigned 16-bit
						// samples. The header is 8 bytes unless the file length per column differs
						// from the sample bytes plus 8, in which case it is 2. With RowVoxel 100,
						// a 208-byte block keeps the 8-byte header.
						int RowVoxelBytes = sizeof(UInt16) * RowVoxel;
						int HeaderBytes = 8;
						int ColBytes = (int)(FS.Length / ColVoxel);
						int ExtraBytes = 0;
						if (ColBytes - RowVoxelBytes - HeaderBytes != 0)
							HeaderBytes = 2; ;
						// Raw counts are scaled to gray, so a sample of 25000 becomes 2.5 Gy.
						const float ScaleToGy = 1E-4f;
						for (int Col = 0; Col < ColVoxel; Col++)
						{
							BR.ReadBytes(HeaderBytes);
							DosePlanSingle.DosePlan[Col] = BR.ReadBytes(RowVoxelBytes).ToUInt16Array().Convert(usx => ScaleToGy * usx);
							if (ExtraBytes != 0)
								FS.Position += ExtraBytes;
						}
					}
					catch (Exception ex)
					{
						ExceptionRequest(GetType().Name + ": Exception parsing file '" + ExtFileBin + "'.", ex);
						return null;
					}
					finally
					{
						if (BR != null)
							BR.Dispose();
						if (FS != null)
							FS.Dispose();
					}

					DosePlanSingle.Name = "MSK TP " + Path.GetFileNameWithoutExtension(FileName);

					// The patient tag is the second token of the last patient line, split on ':'
					// and spaces.
					string[] mki = LinesAscii.LastOrDefault(sx => sx.StartsWith(Key_Patient)).IsNullOrTrimmedEmpty() ? new string[0] : LinesAscii.Last(sx => sx.StartsWith(Key_Patient)).Split(new string[] { ":", " " }, StringSplitOptions.None).Filter(sx => !sx.IsNullOrTrimmedEmpty());
					if (mki.Length >= 2)
						DosePlanSingle.TagPatient = mki[1];

					float StepCm = -1, ResolutionDpi = -1;
					string[] Grid = LinesAscii.LastOrDefault(sx => sx.StartsWith(Key_Grid)).IsNullOrTrimmedEmpty() ? new string[0] : LinesAscii.Last(sx => sx.StartsWith(Key_Grid)).Split(new string[] { ":", " " }, StringSplitOptions.None).Filter(sx => !sx.IsNullOrTrimmedEmpty());
					if (Grid.Length >= 2)
						float.TryParse(Grid[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out StepCm);

					if (StepCm <= 0)
					{
						ExceptionRequest(GetType().DisplayName() + ": Unable to parsed grid step size from line '" + LinesAscii.LastOrDefault(sx => sx.StartsWith(Key_Grid)) + "' in file '" + ExtFileAscii + "'.");
						return null;
					}

					// The step goes from centimeters to SI and then to inches, and its reciprocal
					// is the resolution. A 0.254 cm step is 0.1 in, giving 10 dpi on both axes.
					double StepInch = Unit.Length["cm"].ToSI(StepCm);
					ResolutionDpi = (float)(1.0d / Unit.Length["in"].FromSI(StepInch));
					DosePlanSingle.ResolutionDpi = new PointF(ResolutionDpi, ResolutionDpi);

					string[] IsoUser = LinesAscii.LastOrDefault(sx => sx.StartsWith(Key_IsocenterUser)).IsNullOrTrimmedEmpty() ? new string[0] : LinesAscii.Last(sx => sx.StartsWith(Key_IsocenterUser)).Split(new string[] { ":", " " }, StringSplitOptions.None).Filter(sx => !sx.IsNullOrTrimmedEmpty());
					// The isocenter starts at the matrix center and is shifted by the two user
					// values divided by the step. For example, 1.0 cm with a 0.25 cm step moves it
					// 4 voxels. If either value fails to parse, it stays at the center.
					DosePlanSingle.IsoCenter = DosePlanSingle.Size.ToSizeF().ToRectangleF().MiddleCenter();
					if (IsoUser.Length >= 3)
					{
						float IsoX = 0, IsoZ = 0;
						if (float.TryParse(IsoUser[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out IsoX) && float.TryParse(IsoUser[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out IsoZ))
							DosePlanSingle.IsoCenter = DosePlanSingle.IsoCenter.Add(IsoX / StepCm, IsoZ / StepCm);
					}

					break;
				}

				// Text input is recognized but only reported through ExceptionRequest and answered
				// with null.
				case ExtTxt: //".txt":
				{
					string ExtFile = Path.ChangeExtension(FileName, ".txt");
					ExceptionRequest(GetType().Name + ": Text file reader not implemented.");
					return null;

				}
			}
			return new DosePlanFloat[] { DosePlanSingle };
		}

		private const string ExtBin = ".dose_binfile";
		private const string ExtAscii = ".dose_asciifile";
		private const string ExtTxt = ".txt";
		private const char Hyphen = ',';
		private const char HyphenKey = ':';
		private const sz Key_Col = "N_HOR";
		private const sz Key_Row = "N_VER";
		private const sz Key_Grid = "GRID";
		private const sz Key_Isocenter = "Isocenter";
		private const sz Key_IsocenterUser = "Isocenter_user";
		private const sz Key_Patient = "Patient$mrn_folder";

		private static sz[] Keys = new string[] { Key_Col, Key_Row, Key_Grid, Key_Isocenter, Key_IsocenterUser, Key_Patient };

	} // class DosePlanReaderMemorialSloanKettering : IDosePlanFloatReaderFile
} // namespace FilmQaWinCtrl
