using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    // Recent cases, patient and case lists, saving images, image fusion and MLC templates.
    public class CaseListsImageFilesFusionAndMlcTemplateTests
    {
        static string TempFile(string ext)
        {
            return Path.Combine(Path.GetTempPath(), "saved-" + Guid.NewGuid().ToString("N") + ext);
        }

        // Recent cases: the container's static save fills the case list, whose entries the
        // container's "Recent treatment cases" menu and getMostRecentlyUsedCases list newest first.
        // Both are static members: no container (whose construction validates) is built.
        [Fact]
        public void SavedCasesAreListedAsRecentNewestFirst()
        {
            var caseList = TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable;
            string a = TempFile(".Case"), b = TempFile(".Case");
            try
            {
                TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable = null;
                TreatmentCase first = new TreatmentCase(), second = new TreatmentCase();
                Assert.True(TreatmentObjectContainerWinCtrl.TreatmentCase_Serialize(a, first, null));
                Assert.True(TreatmentObjectContainerWinCtrl.TreatmentCase_Serialize(b, second, null));
                // saving the first case again puts it back in front
                Assert.True(TreatmentObjectContainerWinCtrl.TreatmentCase_Serialize(a, first, null));

                var recent = TreatmentObjectContainerWinCtrl.getMostRecentlyUsedCases();
                Assert.Equal(new[] { a, b }, recent.Select(rx => rx.Path));
                Assert.Equal(first.Header.LastChange, recent[0].lastUpdated);
                var items = TreatmentObjectContainerWinCtrl.ToolStripMenuItem_RecentTreatmentCaseLoad(true, b, null);
                Assert.Equal(new[] { a, b }, items.Select(mx => mx.Text));
                Assert.True(items[1].Checked);
            }
            finally
            {
                TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable = caseList;
                File.Delete(a);
                File.Delete(b);
            }
        }

        // Patient and case lists: saved and opened again, as the list editors do with a
        // chosen file, they keep their headers.
        [Fact]
        public void PatientAndCaseListsKeepTheirHeaders()
        {
            var patients = TreatmentHeaderColl.TreatmentHeaderAvailable;
            var cases = TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable;
            string patientFile = TempFile(".PatCol"), caseFile = TempFile(".CaseColl");
            try
            {
                var doe = new TreatmentHeader("Clinic", "Doe", "Jane", "P-1");
                TreatmentHeaderColl.TreatmentHeaderAvailable = null;
                TreatmentHeaderColl.Add(new TreatmentHeader("Clinic", "Roe", "Rick", "P-2"));
                TreatmentHeaderColl.Add(doe);
                var pelvis = new TreatmentCaseHeader(doe) { Site = "Pelvis", Physicist = "Smith" };
                TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable = null;
                TreatmentCaseHeaderColl.Add(pelvis);
                Assert.True(TreatmentHeaderColl.Save(patientFile));
                Assert.True(TreatmentCaseHeaderColl.Save(caseFile));

                TreatmentHeaderColl.Clear();
                TreatmentCaseHeaderColl.Clear();
                Assert.True(TreatmentHeaderColl.Access(patientFile));
                Assert.True(TreatmentCaseHeaderColl.Access(caseFile));

                Assert.Equal(new[] { "P-1 Doe Jane", "P-2 Roe Rick" }, (~TreatmentHeaderColl.TreatmentHeaderAvailable).Select(thx => thx.Id + " " + thx.PatientLastName + " " + thx.PatientFirstName));
                TreatmentCaseHeader read = Assert.Single(~TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable);
                Assert.Equal(pelvis.Guid, read.Guid);
                Assert.Equal(new[] { "Pelvis", "Smith", "P-1", "Doe" }, new[] { read.Site, read.Physicist, read.Id.Id, read.Id.PatientLastName });
                Assert.Equal(pelvis.LastChange, read.LastChange);
            }
            finally
            {
                TreatmentHeaderColl.TreatmentHeaderAvailable = patients;
                TreatmentCaseHeaderColl.TreatmentCaseHeaderAvailable = cases;
                foreach (string fx in new[] { patientFile, caseFile }) File.Delete(fx);
            }
        }

        // Patient headers: the originator and creation time a header is given stay with it and
        // with its copy through its clipboard data object.
        [Fact]
        public void PatientHeaderKeepsItsOriginatorAndCreationTime()
        {
            var created = new DateTime(2020, 1, 3, 14, 5, 9);
            var th = new TreatmentHeader("Clinic", "Doe", "Jane", "P-1");
            th.Originator = @"QA-PC\anna";
            th.Created = created;
            foreach (TreatmentHeader thx in new[] { th, TreatmentHeader.FromDataObject(th.ToDataObject()) })
            {
                Assert.Equal(@"QA-PC\anna", thx.Originator);
                Assert.Equal(created, thx.Created);
            }
        }

        // Patient headers as text: a header with an empty first name, written as the clipboard's
        // text, reads back label by label.
        [Fact]
        public void PatientHeaderTextWithAnEmptyFieldReadsBack()
        {
            var th = new TreatmentHeader("Clinic", "Doe", "", "P-1") { DoB = new DateTime(1980, 1, 2) };
            TreatmentHeader read = TreatmentHeader.FromCSV(th.ToCSV());
            Assert.Equal(new[] { "", "Doe", "P-1", "Clinic" }, new[] { read.PatientFirstName, read.PatientLastName, read.Id, read.Location });
            Assert.Equal(th.DoB, read.DoB);
        }

        // Patient header from a DICOM file: the name's last word is the last name and the words
        // before it the first name; an empty name or birth date is read as empty.
        [Theory]
        [InlineData("Paul^Paula", "", "Paula", "Paul")]
        [InlineData("", "19800102", "", "")]
        public void PatientHeaderFromDicomFile(string Name, string BirthDate, string First, string Last)
        {
            var dicom = new MemoryStream();
            var w = new BinaryWriter(dicom);
            // a bare data set in implicit VR: Patient's Name, Patient ID, Patient's Birth Date
            foreach (var ex in new[] { Tuple.Create((ushort)0x10, Name), Tuple.Create((ushort)0x20, "P-1"), Tuple.Create((ushort)0x30, BirthDate) })
            {
                byte[] v = System.Text.Encoding.ASCII.GetBytes(ex.Item2.Length % 2 == 0 ? ex.Item2 : ex.Item2 + " ");
                w.Write((ushort)0x0010); w.Write(ex.Item1); w.Write((uint)v.Length); w.Write(v);
            }
            TreatmentHeader th = TreatmentHeader.DicomRead(dicom, null);
            Assert.Equal(new[] { First, Last, "P-1" }, new[] { th.PatientFirstName, th.PatientLastName, th.Id });
            Assert.Equal(BirthDate == "" ? DateTime.MinValue : new DateTime(1980, 1, 2), th.DoB);
        }

        // Save images: an image saved as FITS or BMP through the handlers the case tree
        // registers opens again with the same pixels (BMP holds 8 bits: multiples of 257).
        [Fact]
        public void SavedImagesOpenWithTheSamePixels()
        {
            // the case tree registers the image file handlers in its static constructor
            Assert.NotNull(TreatmentCaseTreeViewWinCtrl.BitmapFileHistory);
            foreach (string ext in new[] { ".fit", ".bmp" })
            {
                var saved = new BitmapManaged(new Size(3, 2), new PointF(72, 72));
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 3; x++) saved.Bitmap64[x, y] = Color64.FromArgb(257 * (10 + 40 * x), 257 * (20 + 100 * y), 257 * (250 - 30 * x - 60 * y));
                string file = TempFile(ext);
                try
                {
                    saved.BitmapToFile(file);
                    var opened = BitmapManaged.New("film");
                    opened.BitmapFromFile(file);
                    Assert.Equal(saved.Size, opened.Size);
                    for (int y = 0; y < 2; y++)
                        for (int x = 0; x < 3; x++) Assert.Equal(saved.Bitmap64[x, y], opened.Bitmap64[x, y]);
                }
                finally { File.Delete(file); }
            }
        }

        // Image fusion: the fusion control combines two images of the set pixel by pixel in
        // their quantities (A is read on 0..2, B on 0..1).
        [Fact]
        public void ImageFusionCombinesTheQuantitiesOfTwoImages()
        {
            Func<int, int, BitmapManaged> Image = (left, right) =>
            {
                var b = new BitmapManaged(new Size(2, 1), new PointF(72, 72));
                b.Bitmap64[0, 0] = Color64.FromArgb(left, left, left);
                b.Bitmap64[1, 0] = Color64.FromArgb(right, right, right);
                return b;
            };
            BitmapManaged a = Image(65535 * 3 / 5, 65535 / 5), b = Image(65535 / 5, 65535 * 4 / 5);
            var range = new ArrayOfAnyType<ColorChannel, IRangeScalar>();
            foreach (ColorChannel c in new[] { ColorChannel.R, ColorChannel.G, ColorChannel.B }) range[c] = new RangeScalar(0, 2);
            a.ImageContext.ImageInfo.Range = range;
            // a = 1.2, 0.4 and b = 0.2, 0.8
            using (var fusion = new BitmapManagedArithmeticWinCtrl())
            {
                fusion.BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(a, b);
                foreach (var expected in new[] {
                    Tuple.Create(BitmapManagedArithmeticWinCtrl.Operations.Sum, 1.4, 1.2),
                    Tuple.Create(BitmapManagedArithmeticWinCtrl.Operations.Difference, 1.0, -0.4),
                    Tuple.Create(BitmapManagedArithmeticWinCtrl.Operations.Ratio, 6.0, 0.5) })
                {
                    fusion.Operation = expected.Item1;
                    IBitmapF result = fusion.Result.BitmapFScaledToSI();
                    Assert.Equal(expected.Item2, result[0, 0].G, 3);
                    Assert.Equal(expected.Item3, result[1, 0].B, 3);
                }
            }
        }

        // MLC templates: each known design, and the plain copy the MLC editor makes of it on
        // an edit, saved as *.MLC and loaded again, as the editor's "Save" and "Load from file" do,
        // is the same design (a known type sets its widths itself, the copy's come from the file).
        [Fact]
        public void KnownMlcDesignsSurviveTheirFile()
        {
            string file = TempFile(".MLC");
            try
            {
                foreach (MlcData known in MlcData.Known)
                {
                    RecurSerializable.SerializeToFile(file, new MlcData[] { known, new MlcData(known) });
                    MlcData[] loaded = RecurSerializable.DeserializeFromFile(file) as MlcData[];
                    Assert.IsType(known.GetType(), loaded[0]);
                    Assert.IsType<MlcData>(loaded[1]);
                    Assert.True(known.LeafWidth_Length > 0 && known.SameAs(loaded[0]) && known.SameAs(loaded[1]), known.Name);
                }
            }
            finally { File.Delete(file); }
        }
    }
}
