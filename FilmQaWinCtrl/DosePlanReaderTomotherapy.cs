/*
 * Reads a TomoTherapy dose image from a ".header" text file and its matching ".img" binary file.
 * The header is parsed line by line into key/value settings, which give the grid size, the pixel
 * spacing and the byte layout. The binary grid is read row by row into floats. A shared dialog
 * then asks the user for the dose unit and the number of fractions. The grid is rotated a quarter
 * turn and divided by the fraction count before it is stored.
 */
using Basics;
using BasicsWinCtrl;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
  [DisplayName("Tomotherapy")]
  [Description("Accuray TomoTherapy treatment plan format.")]
  [FileExtension("header", "img")]
  [DisplayIcon("TomoTherapy")]
  public class DosePlanReaderTomotherapy : IDosePlanFloatReaderFile
  {
    /// <summary>
    /// The dialog holds the user's choices in its own fields, and the dialog itself is reused
    /// across reads. Because of that, the unit and fraction count chosen last time are preset the
    /// next time it opens.
    /// </summary>
    class InputDialogTomotherapy : InputDialog
    {
      public InputDialogTomotherapy() : base(new ControlArrayWinCtrl(Orientation.Horizontal) { Size = new Size(300, 200) }, "Enter number of treatment fractions and select treatment plan dose unit.")
      {
        Icon = typeof(DosePlanReaderTomotherapy).DisplayIcon();
        IUnit c5d_U1 = Unit.RadiationAbsorbedDose;
        // The combo lists the unit's casts in the order they are built here, Gy then cGy, so index
        // 0 selects Gy.
        DoseUnit_ = new Unit(c5d_U1.Id, c5d_U1["Gy"].CloneSmart(), c5d_U1["cGy"].CloneSmart());
        ControlArrayWinCtrl c5d_Panel = InputWinCtrl.ClientControl as ControlArrayWinCtrl;

        ComboBox c5d_cbDoseUnit = new ComboBox();
        DoseUnit_.Casts.Iterate(ucx => c5d_cbDoseUnit.Items.Add(ucx.ShortName));
        c5d_cbDoseUnit.SelectedIndex = 0;
        // Choosing an entry makes that cast the unit's Standard, and the DoseUnit property returns
        // that cast.
        c5d_cbDoseUnit.SelectedIndexChanged += (ss, ee) => DoseUnit_.Standard = DoseUnit_.Casts[c5d_cbDoseUnit.SelectedIndex];

        var c5d_ctrlDoseUnit = new BaseControlLabelled(c5d_cbDoseUnit, "dose unit") { SizeAutoAdapt = true };

        // The fraction count is limited to 1 through 100, so the later division never divides by
        // zero.
        NumericUpDown c5d_nudFraction = new NumericUpDown() { Minimum = 1, Maximum = 100 };
        c5d_nudFraction.Value = NumberOfFractions_;
        c5d_nudFraction.ValueChanged += (ss, ee) => NumberOfFractions_ = (int)c5d_nudFraction.Value;

        var c5d_ctrlfraction = new BaseControlLabelled(c5d_nudFraction, "treatment fraction") { SizeAutoAdapt = true };
        c5d_Panel.ClientControls = new Control[] { c5d_ctrlDoseUnit, c5d_ctrlfraction };
      }
      Basics.IUnit DoseUnit_;
      public IUnitCast DoseUnit
      {
        get
        {
          return DoseUnit_.Standard;
        }
      }

      int NumberOfFractions_ = 1;
      public int NumberOfFractions 
      {
        get
        {
          return NumberOfFractions_;
        }
      }
    }
    static InputDialogTomotherapy InputDialog_;
    /// <summary>
    /// Creates the dialog on first use and then keeps one static instance. It is re-centred on the
    /// active form each time it is fetched.
    /// </summary>
    static InputDialogTomotherapy InputDialog
    {
      get
      {
        if (InputDialog_ == null) InputDialog_ = new InputDialogTomotherapy();
        InputDialog_.CenterToForm(Form.ActiveForm);
        InputDialog_.CopyFrom(Form.ActiveForm);
        return InputDialog_;
      }
    }

    /// <summary>
    /// Only a ".header" name is processed. Any other extension returns a one-element array holding
    /// an empty plan. Header values that fail int.Parse or float.Parse throw out of this method,
    /// because the header loop is not inside the try block.
    /// </summary>
    public DosePlanFloat[] Read(string FileName)
    {
      string[] lines;
      string temp;
      float v2, v3;
      DosePlanFloat dpfResult = new DosePlanFloat();
      string read_conversion = null, write_conversion = null, data_type = null, datatype = null, vis_only = null, comment = null, db_name = null, date = null, scan_acquisition = null, dim_units = null;
      int byte_order = 0, byte_stream = 0, bytes_pix = 0, x_dim = 0, y_dim = 0, z_dim = 0;
      float x_pixdim = 0, y_pixdim = 0, z_pixdim = 0, x_start = 0, y_start = 0, z_start = 0, vol_min = 0, vol_max = 0;
      string extension = System.IO.Path.GetExtension(FileName).ToLower();

      if (extension == ".header")
      {

        FileStream fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read);
        StreamReader sr = new StreamReader(fileStream);

        string line;

        while ((line = sr.ReadLine()) != null)
        {
          char[] chararray = { ':', '=', ';' };
          // Splitting on ':', '=' and ';' with empty parts removed lets "key: value", "key =
          // value;" and similar forms all give the key first.
          lines = line.Trim().Split(chararray, StringSplitOptions.RemoveEmptyEntries).Convert(sx => sx.Trim());



          if ((lines).Length > 1)
          {
            // Only the second part is kept, so a value that itself contains one of the separator
            // characters is cut at that character.
            temp = lines[1].Trim();
          }
          else
          {
            temp = "";
          }

          // A blank line leaves an empty array here, which is treated as an empty key.
          switch (lines.Length > 0 ? lines[0] : "")
          {
            case "byte_order":
              byte_order = int.Parse(temp);
              break;
            case "bitpix":
              byte_stream = int.Parse(temp);
              break;
            case "bytes_pix":
              bytes_pix = int.Parse(temp);
              break;
            case "read_conversion":
              read_conversion = temp;
              break;
            case "write_conversion":
              write_conversion = temp;
              break;
            case "data_type":
              data_type = temp;
              break;
            case "datatype":
              datatype = temp;
              break;
            case "vis_only":
              vis_only = temp;
              break;
            case "comment":
              comment = temp;
              break;
            case "db_name":
              db_name = temp;
              // The patient tag is taken from the db_name value.
              dpfResult.TagPatient = db_name;
              break;
            case "date":
              date = temp;
              break;
            case "scan_acquisition":
              scan_acquisition = temp;
              break;
            case "dim_units":
              dim_units = temp;
              break;
            case "x_dim":
              x_dim = int.Parse(temp);
              break;
            case "y_dim":
              y_dim = int.Parse(temp);
              break;
            case "z_dim":
              z_dim = int.Parse(temp);
              break;
            case "x_pixdim":
              x_pixdim = float.Parse(temp, CultureInfo.InvariantCulture);
              break;
            case "y_pixdim":
              y_pixdim = float.Parse(temp, CultureInfo.InvariantCulture);
              break;
            case "z_pixdim":
              z_pixdim = float.Parse(temp, CultureInfo.InvariantCulture);
              break;
            case "x_start":
              x_start = float.Parse(temp, CultureInfo.InvariantCulture);
              break;
            case "y_start":
              y_start = float.Parse(temp, CultureInfo.InvariantCulture);
              break;
            case "z_start":
              z_start = float.Parse(temp, CultureInfo.InvariantCulture);
              break;
            case "vol_min":
              vol_min = float.Parse(temp, CultureInfo.InvariantCulture);
              break;
            case "vol_max":
              vol_max = float.Parse(temp, CultureInfo.InvariantCulture);
              break;
            default:
              break;
          }

        }
        // The X and Y values are taken from the opposite header axes because the grid is
        // transposed below. A spacing of 0.1 gives 2.54/0.1 = 25.4 dpi.
        dpfResult.ResolutionDpi.X = Math.Abs(2.54f / y_pixdim);
        dpfResult.ResolutionDpi.Y = Math.Abs(2.54f / x_pixdim);

        // The isocenter is placed at the grid centre. For example, 101 rows put it at index 50.
        // The axes are again swapped to match the rotated grid.
        v2 = 0.5f * (y_dim - 1);
        v3 = 0.5f * (x_dim - 1);
        dpfResult.IsoCenter = new PointF(v2, v3);

        fileStream.Close();
        fileStream.Dispose();

        // The binary file is read only when the header gave positive dimensions and a positive
        // pixel size.
        if (x_dim > 0 && y_dim > 0 && bytes_pix > 0)
        {
          try
          {
            //the .img file has the name of the .header file
            String ImgName = FileName.Substring(0, FileName.Length - Path.GetExtension(FileName).Length) + ".img";

            //create new file stream to open .img file
            fileStream = new FileStream(ImgName, FileMode.Open, FileAccess.Read);

            //create binary reader to interpret .img file into binary
            BinaryReader reader = new BinaryReader(fileStream);

            //determine length of the .img file
            long FileLength = new System.IO.FileInfo(ImgName).Length;

            //array that stores the numbers
            float[] numbers = new float[FileLength / bytes_pix];

            // The raw grid holds y_dim rows of x_dim values, in the order the bytes appear in the
            // file.
            float[][] _2Dnumbers = new float[y_dim][];

            int j = 0;

            for (int i = 0; i < y_dim; ++i)
            {
              _2Dnumbers[i] = new float[x_dim];
              for (int i0 = 0; i0 < x_dim; ++i0)
              {
                // Each pixel takes bytes_pix bytes. When byte_order is 1 the bytes are reversed,
                // and then ToSingle reads the first four bytes of the result as a float.
                byte[] data = reader.ReadBytes(bytes_pix);

                //if byte order is 1 invert array
                if (byte_order == 1)
                  System.Array.Reverse(data);

                numbers[j] = System.BitConverter.ToSingle(data, 0);
                _2Dnumbers[i][i0] = numbers[j];
                j++;
              }
            }

            // The dialog is shown only after the whole grid has been read.
            var dialog = InputDialog;

            // Cancelling discards the grid and returns null.
            if (dialog.ShowDialog() != DialogResult.OK)
              return null;

            IUnitCast ucDoseUnit = dialog.DoseUnit;

            float nFractions = dialog.NumberOfFractions;

            // Output row i is source column i, read from the bottom source row upward. With 3 rows
            // and 2 columns, output row 0 is raw[2][0], raw[1][0], raw[0][0].
            float[][] _2DflippedNumbers = new float[x_dim][];

            for (int i = 0; i < x_dim; ++i)
            {
              _2DflippedNumbers[i] = new float[y_dim];
              for (int i0 = 0; i0 < y_dim; ++i0)
              {
                // Dividing by the fraction count gives the dose per fraction; for example, 60 over
                // 30 fractions gives 2.
                _2DflippedNumbers[i][i0] = 1f / nFractions * _2Dnumbers[y_dim - i0 - 1][i];
              }
            }




            dpfResult.DoseUnit = ucDoseUnit.ShortName;

            dpfResult.Name = FileName;

            dpfResult.DosePlan = _2DflippedNumbers;

            fileStream.Close();
            fileStream.Dispose();
            reader.Close();
          }
          catch (Exception e)
          {
            // A failure while reading or rotating the grid is only written to the console. The
            // plan is still returned with whatever header values were set before the failure.
            Console.WriteLine("Exception caught in process: {0}", e.ToString());
          }
        }
      }

      return new DosePlanFloat[] { dpfResult };
    }
  }
}
