/*
 * Reads a Pinnacle dose plan in one of two forms, chosen by extension. For a .header file it
 * parses key-value lines, then reads float samples row by row from the .img file with the same
 * root. For any other extension it reads a text export: a metadata block ending at the first blank
 * line, then an x-coordinate line, then rows of a y value plus doses. Both paths fill one
 * DosePlanFloat in cGy, with resolution in dpi and isocenter in voxel units, returned in a
 * one-element array.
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
using Basics;
using Numerics;

using Fx = System.Single;
using Doub = System.Double;

using UInt16 = System.UInt16;
using U8 = System.Byte;

using i32 = System.Int32;
using sz = System.String;

namespace FilmQaWinCtrl
{
	[DisplayName("Pinnacle")]
	[FileExtension("header", "txt")]
	[DisplayIcon("PhillipsPinnacle")]
	[Description("Phillips Pinnacle treatment plan format.")]
	public class DosePlanReaderPinnacle : ObjectBase, IDosePlanFloatReaderFile
	{
		public DosePlanFloat[] Read(string FileName)
		{
			string[] sp;
			string s;
			string Value;
			float StepColIn;
			float StepRowIn;
			DosePlanFloat DosePlanSingle = new DosePlanFloat();
			float DoseMin = 0, DoseMax = 0;
			bool Loaded = false;

			string v_conversion = null;
			string w_conversion = null;
			string data_type = null;
			string datatype = null;
			string vis_only = null;
			string comment = null;
			string db_name = null;
			string date = null;
			string scan_acquisition = null;
			string dim_units = null;
			int byte_order = 0;
			int bytes_pix = 0;
			int bitpix = 0;
			int t_dim = 0;
			int x_dim = 0;
			int y_dim = 0;
			int z_dim = 0;
			Fx t_pixdim = 0;
			Fx x_pixdim = 0;
			Fx y_pixdim = 0;
			Fx z_pixdim = 0;
			Fx t_start = 0;
			Fx x_start = 0;
			Fx y_start = 0;
			Fx z_start = 0;
			Fx z_time = 0;
			Fx vol_min = 0;
			Fx vol_max = 0;
			string Version = null;
			string Patient = null;
			string MR_Number = null;
			string Plan_Name = null;
			string Plan_Revision = null;
			string PlanDate = null;
			string Trial = null;
			string Beam = null;
			string Machine = null;
			string SMD = null;

			string Extension = Path.GetExtension(FileName).ToLower();

			if (Extension == ".header")
			{
				using (FileStream Stream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
				{
					using (StreamReader srHeader = new StreamReader(Stream))
					{
						while ((s = srHeader.ReadLine()) != null)
						{
							// Header lines are split on ':', '=' and ';' with empty pieces dropped
							// and the rest trimmed. The first piece selects the field and the
							// second is its value, or empty when absent. Unknown keys are ignored,
							// and int.Parse or float.Parse failures here are not caught and
							// propagate to the caller.
							sp = s.Trim().Split(new char[] { ':', '=', ';' }, StringSplitOptions.RemoveEmptyEntries).Convert(sx => sx.Trim());
							if (sp.Length == 0)
								continue;

							if (sp.Length > 1)
								Value = sp[1].Trim();
							else
								Value = "";

							switch (sp[0])
							{
								case "byte_order":
									byte_order = int.Parse(Value);
									break;
								case "bitpix":
									bitpix = int.Parse(Value);
									break;
								case "bytes_pix":
									bytes_pix = int.Parse(Value);
									break;
								case "read_conversion":
									v_conversion = Value;
									break;
								case "write_conversion":
									w_conversion = Value;
									break;
								case "data_type":
									data_type = Value;
									break;
								case "datatype":
									datatype = Value;
									break;
								case "vis_only":
									vis_only = Value;
									break;
								case "comment":
									comment = Value;
									break;
								case "db_name":
									db_name = Value;
									DosePlanSingle.TagPatient = db_name;
									break;
								case "date":
									date = Value;
									break;
								case "scan_acquisition":
									scan_acquisition = Value;
									break;
								case "dim_units":
									dim_units = Value;
									break;
								case "t_dim":
									t_dim = int.Parse(Value);
									break;
								case "x_dim":
									x_dim = int.Parse(Value);
									break;
								case "y_dim":
									y_dim = int.Parse(Value);
									break;
								case "z_dim":
									z_dim = int.Parse(Value);
									break;
								case "t_pixdim":
									t_pixdim = float.Parse(Value, CultureInfo.InvariantCulture);
									break;
								case "x_pixdim":
									x_pixdim = float.Parse(Value, CultureInfo.InvariantCulture);
									break;
								case "y_pixdim":
									y_pixdim = float.Parse(Value, CultureInfo.InvariantCulture);
									break;
								case "z_pixdim":
									z_pixdim = float.Parse(Value, CultureInfo.InvariantCulture);
									break;
								case "t_start":
									t_start = float.Parse(Value, CultureInfo.InvariantCulture);
									break;
								case "x_start":
									x_start = float.Parse(Value, CultureInfo.InvariantCulture);
									break;
								case "y_start":
									y_start = float.Parse(Value, CultureInfo.InvariantCulture);
									break;
								case "z_start":
									z_start = float.Parse(Value, CultureInfo.InvariantCulture);
									break;
								case "z_time":
									z_time = float.Parse(Value, CultureInfo.InvariantCulture);
									break;
								case "vol_min":
									vol_min = float.Parse(Value, CultureInfo.InvariantCulture);
									break;
								case "vol_max":
									vol_max = float.Parse(Value, CultureInfo.InvariantCulture);
									break;
							}
						}
					}
				}

				// Pixel sizes here are in centimeters, so 2.54 divided by the size gives dots per
				// inch; for example, 0.2 cm yields 12.7 dpi.
				DosePlanSingle.ResolutionDpi.X = Math.Abs(2.54f / x_pixdim);
				DosePlanSingle.ResolutionDpi.Y = Math.Abs(2.54f / y_pixdim);

				// The isocenter is the voxel index of coordinate zero. An x_start of -10 cm with
				// 0.2 cm pixels gives column 50, and Abs makes the result independent of sign.
				StepColIn = Math.Abs(-x_start / x_pixdim);
				StepRowIn = Math.Abs(-y_start / y_pixdim);

				DosePlanSingle.IsoCenter = new PointF(StepColIn, StepRowIn);

				if (x_dim > 0 && y_dim > 0 && bytes_pix > 0)
					try
					{
						// The image file shares the header's path and root, with the extension
						// replaced by .img.
						sz ImgFile = FileName.Substring(0, FileName.Length - Path.GetExtension(FileName).Length) + ".img";
						FileStream ImgStream = new FileStream(ImgFile, FileMode.Open, FileAccess.Read);
						BinaryReader ImgReader = new BinaryReader(ImgStream);
						long Count = new FileInfo(ImgFile).Length;

						Fx[] OutputData = new Fx[Count / bytes_pix];
						Fx[][] DosePlan = new Fx[y_dim][];
						int ii = 0;
						for (int yy = 0; yy < y_dim; yy++)
						{
							DosePlan[yy] = new Fx[x_dim];
							for (int xx = 0; xx < x_dim; xx++)
							{
								// Each sample is bytes_pix bytes decoded with
								// BitConverter.ToSingle, which needs at least four bytes. When
								// byte_order is 1 the bytes are reversed before decoding in
								// machine byte order. Samples fill y_dim rows of x_dim values in
								// file order.
								U8[] tmp = ImgReader.ReadBytes(bytes_pix);
								if (byte_order == 1)
									Array.Reverse(tmp);
								OutputData[ii] = BitConverter.ToSingle(tmp, 0);
								DosePlan[yy][xx] = OutputData[ii];
								ii++;
							}
						}

						DoseMin = OutputData.Min();
						DoseMax = OutputData.Max();
						DosePlanSingle.DoseUnit = "cGy";
						DosePlanSingle.Name = FileName;
						DosePlanSingle.DosePlan = DosePlan;
						ImgStream.Close();
						ImgStream.Dispose();
						ImgReader.Close();
						Loaded = true;

					}
					catch (Exception ex)
					{
						// After a failure the plan is still returned without dose data. Loaded
						// stays false, and the text path below runs only for extensions other than
						// .header.
						base.ExceptionRequest("DosePlanReaderPinnacle.Read: Exception reading '" + FileName + "'.", ex);
					}
			}

			if (!Loaded && Extension != ".header")
			{
				using (FileStream Stream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
				using (StreamReader srArrayAscii = new StreamReader(Stream))
				{
					char[] CharTokenVal = new char[] { ':' };
					// The metadata block ends at the first blank line or at end of file. Each line
					// is split on ':' and only lines with a value are matched. Patient sets the
					// patient tag, Beam sets the machine tag, and the SPD value is kept in SMD.
					while ((s = srArrayAscii.ReadLine()) != null && s.Trim() != "")
					{
						sp = s.Trim().Split(CharTokenVal, StringSplitOptions.RemoveEmptyEntries).Convert(sx => sx.Trim());
						if (sp.Length > 1)
						{
							Value = sp[1];

							switch (sp[0])
							{
								case "Version":
									Version = Value;
									break;
								case "Patient":
									Patient = Value;
									DosePlanSingle.TagPatient = Patient;
									break;
								case "MR Number":
									MR_Number = Value;
									break;
								case "Plan Name":
									Plan_Name = Value;
									break;
								case "Plan Revision":
									Plan_Revision = Value;
									break;
								case "Date":
									PlanDate = Value;
									break;
								case "Trial":
									Trial = Value;
									break;
								case "Beam":
									Beam = Value;
									DosePlanSingle.TagMachine = Beam;
									break;
								case "Machine":
									Machine = Value;
									break;
								case "SPD":
									SMD = Value;
									break;
								default:
									break;
							}
						}
					}

					// The line after the blank one holds comma-separated x coordinates.
					// float.Parse throws on a non-numeric entry, and a missing line gives an empty
					// axis.
					CharTokenVal = new char[] { ',' };
					s = srArrayAscii.ReadLine();
					sp = s != null ? s.Trim().Split(CharTokenVal, StringSplitOptions.RemoveEmptyEntries).Convert(sx => sx.Trim()) : new string[0];
					float[] x = new float[sp.Length];
					for (int i = 0; i < sp.Length; i++)
						x[i] = float.Parse(sp[i], CultureInfo.InvariantCulture);

					float[] y = null;
					float[][] values = null;

					bool AllValid = true;
					List<float> YValues = new List<float>();
					List<float[]> ValuesValues = new List<float[]>();

					// Each following row starts with its y coordinate; Section, given start 1 and
					// the x axis length, forms the dose row from the values after it. Empty lines
					// are skipped.
					while ((s = srArrayAscii.ReadLine()) != null)
					{
						sp = s.Trim().Split(CharTokenVal, StringSplitOptions.RemoveEmptyEntries).Convert(sx => sx.Trim());
						if (sp.Length == 0)
							continue;
						float[] v = new float[sp.Length];
						for (int i = 0; i < sp.Length; i++)
							if (float.TryParse(sp[i], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out Fx t))
								v[i] = t;
							else
							{
								AllValid = false;
								break;
							}

						if (AllValid)
						{
							YValues.Add(v[0]);
							ValuesValues.Add(v.Section(1, x.Length));
						}
					}

					y = YValues.ToArray();
					values = ValuesValues.ToArray();

					DosePlanSingle.DoseUnit = "cGy";
					DosePlanSingle.Name = FileName;
					// Resolution comes from the spacing of the first two coordinates in
					// centimeters, so 0.25 cm gives 10.16 dpi. With fewer than two coordinates it
					// is left unchanged.
					if (x.Length > 1)
						DosePlanSingle.ResolutionDpi.X = Math.Abs(2.54f / (x[1] - x[0]));
					if (y.Length > 1)
						DosePlanSingle.ResolutionDpi.Y = Math.Abs(2.54f / (y[1] - y[0]));

					// The isocenter sits at the middle index of each axis, so 41 columns give 20.
					StepColIn = 0.5f * (x.Length - 1);
					StepRowIn = 0.5f * (y.Length - 1);

					DosePlanSingle.IsoCenter = new PointF(StepColIn, StepRowIn);
					DosePlanSingle.DosePlan = values;

					srArrayAscii.Close();
				}
			}
			return new DosePlanFloat[] { DosePlanSingle };
		}

	} // class DosePlanReaderPinnacle : IDosePlanFloatReaderFile
} // namespace FilmQaWinCtrl
