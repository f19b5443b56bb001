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
    // FilmQaWinCtrl's own classes, part A: the treatment case and its case file, the retired
    // treatment object types, the scanner list. Object types without a licence check of their own
    // are used: the plain TreatmentObject and the blank film background.
    public class OwnClassesATests
    {
        static string TempFile(string ext)
        {
            return Path.Combine(Path.GetTempPath(), "owna-" + Guid.NewGuid().ToString("N") + ext);
        }

        static TreatmentObject ObjectNeedingBackground(Type TypeDefault)
        {
            var tobj = new TreatmentObject();
            tobj.Dependence_Add(new TreatmentDependence(typeof(ITreatmentObject_FilmBackground)) { TypeDefault = TypeDefault });
            return tobj;
        }

        // Open/save case and manage/link objects: objects added to a case are
        // linked to each other, and the links survive writing and reading the case file.
        [Fact]
        public void CaseSurvivesSaveAndLoadWithItsDependences()
        {
            var user = ObjectNeedingBackground(null);
            var background = new TreatmentObject_FilmBackgroundBlank();
            var tc = new TreatmentCase();
            tc.TObjAdd(user);
            // the object already in the case takes the background added after it
            tc.TObjAdd(background);
            Assert.Same(background, user.Dependence[0].Obj);
            Assert.Same(tc, background.ParentCase);
            tc.Header.Site = "Pelvis";
            tc.SelectedIndex = 1;
            Assert.True(tc.DataChanged);

            string file = TempFile(".Case");
            try
            {
                tc.Serialize(file);
                Assert.False(tc.DataChanged);

                var loaded = new TreatmentCase(file);
                Assert.Equal(2, loaded.TObj.Length);
                ITreatmentObject loadedUser = loaded.TObj[0], loadedBackground = loaded.TObj[1];
                Assert.IsType<TreatmentObject>(loadedUser);
                Assert.IsType<TreatmentObject_FilmBackgroundBlank>(loadedBackground);
                // the dependence points at the background of the loaded case, not at a copy of it
                Assert.Same(loadedBackground, loadedUser.Dependence[0].Obj);
                Assert.Same(loaded, loadedUser.ParentCase);
                Assert.Same(loadedBackground, loaded.SelectedTreatmentObject);
                Assert.Equal("Pelvis", loaded.Header.Site);
                Assert.Equal(tc.Header.Guid, loaded.Header.Guid);
                Assert.Equal(file, loaded.Header.LastKnownFileName);
                Assert.False(loaded.DataChanged);
            }
            finally { File.Delete(file); }
        }

        // "Try to read partial treatment cases": a case whose second object cannot be read is
        // refused, or, with the switch on, read up to that object.
        [Fact]
        public void DamagedObjectFailsTheCaseUnlessPartialReadingIsOn()
        {
            var tc = new TreatmentCase();
            for (int i = 0; i < 3; i++) tc.TObjAdd(new TreatmentObject_FilmBackgroundBlank());
            string file = TempFile(".Case");
            try
            {
                RecurSerializable.SerializeFlatToFile(file, (prefix, info, context) =>
                {
                    tc.GetObjectData(prefix, info, context);
                    info.AddValue(prefix + "_5_1", "damaged");
                });
                TreatmentCase.SetObjectData_AllowPartialTObj = false;
                Assert.ThrowsAny<Exception>(() => new TreatmentCase(file));
                TreatmentCase.SetObjectData_AllowPartialTObj = true;
                var partial = new TreatmentCase(file);
                Assert.Equal(1, partial.TObj.Length);
                Assert.Equal(tc.TObj[0].Name, partial.TObj[0].Name);
            }
            finally
            {
                TreatmentCase.SetObjectData_AllowPartialTObj = false;
                File.Delete(file);
            }
        }

        // A new object whose dependence is not met by the case gets an object of the default
        // type, placed before it; removing an object clears the links to it.
        [Fact]
        public void AddingCreatesDefaultDependenceAndRemovingUnlinks()
        {
            var tc = new TreatmentCase();
            var user = ObjectNeedingBackground(typeof(TreatmentObject_FilmBackgroundBlank));
            tc.TObjAdd(user);
            Assert.Equal(2, tc.TObj.Length);
            Assert.IsType<TreatmentObject_FilmBackgroundBlank>(tc.TObj[0]);
            Assert.Same(user, tc.TObj[1]);
            Assert.Same(tc.TObj[0], user.Dependence[0].Obj);

            // an object of a type already present is not created again
            var second = ObjectNeedingBackground(typeof(TreatmentObject_FilmBackgroundBlank));
            tc.TObjAdd(second);
            Assert.Equal(3, tc.TObj.Length);
            Assert.Same(tc.TObj[0], second.Dependence[0].Obj);

            ITreatmentObject background = tc.TObj[0];
            tc.TObjRemove(background);
            Assert.Null(user.Dependence[0].Obj);
            Assert.Null(background.ParentCase);
            Assert.Equal(2, tc.TObj.Length);
        }

        // Saved data naming the retired DoseFromFilm or DoseFromFilm01 read back as DoseFromFilm02,
        // here a case template saved by an older program.
        [Fact]
        public void RetiredTreatmentObjectTypesAreReadAsDoseFromFilm02()
        {
            // the program registers the conversion as soon as it uses the object types
            Assert.NotEmpty(TreatmentObjectTypes.Types);
            var old = new TreatmentCaseTemplate("Old plan check", typeof(TreatmentObject_DoseFromFilm), typeof(TreatmentObject_DoseFromFilm01), typeof(TreatmentObject_DoseToPlanComparison));
            var read = RecurSerializable.DeserializeFromMem(RecurSerializable.SerializeToMem(old)) as TreatmentCaseTemplate;
            Assert.Equal("Old plan check", read.Name);
            Assert.Equal(new[] { typeof(TreatmentObject_DoseFromFilm02), typeof(TreatmentObject_DoseFromFilm02), typeof(TreatmentObject_DoseToPlanComparison) }.OrderBy(tx => tx.FullName),
                (~read.TreatmentObjectTypes).OrderBy(tx => tx.FullName));
        }

        // An image of the given size and resolution whose red channel runs across the columns as
        // Red(x); green and blue are 0.4.
        static BitmapManaged Scan(int Width, int Height, PointF Dpi, SourceInfo Source, Func<int, double> Red)
        {
            var bm = new BitmapManaged(new Size(Width, Height), Dpi) { Name = "Scan" };
            IBitmap64 b = bm.Bitmap64;
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    b[x, y] = Color64.FromArgb(Color64.Clip(Red(x) * Color64.ColorChannelMax), Color64.Clip(0.4 * Color64.ColorChannelMax), Color64.Clip(0.4 * Color64.ColorChannelMax));
            bm.Bitmap64 = b;
            bm.ImageContext.SourceInfo = Source;
            return bm;
        }

        // Lateral correction: a coefficient file as the case tree writes it maps every
        // column with the offset and slope interpolated between the strips.
        [Fact]
        public void LateralCorrectionFileIsAppliedAcrossTheColumns()
        {
            Directory.CreateDirectory(LateralCorrectionToolForm.pathName);
            string name = "owna-" + Guid.NewGuid().ToString("N");
            string file = Path.Combine(LateralCorrectionToolForm.pathName, name + ".txt");
            // strips at columns 0 and 100 of a 100 dpi scan; red: 1000 + 1·v on the left, 0 + 2·v on the right
            File.WriteAllText(file, "[Info]\t100\t101\t100\r\n"
                + "[Anchor]\t0\r\n[R]\t1000\t1\r\n[G]\t0\t1\r\n[B]\t0\t1\r\n"
                + "[Anchor]\t100\r\n[R]\t0\t2\r\n[G]\t0\t1\r\n[B]\t0\t1\r\n");
            try
            {
                // the film is scanned at 50 dpi, so its column 25 lies at column 50 of the strips
                BitmapManaged film = Scan(60, 2, new PointF(50, 50), null, x => 10000.0 / Color64.ColorChannelMax);
                BitmapManaged corrected = LateralCorrectionToolForm.correctImageWithLateralCorretionFactor(film, name);
                IBitmap64 b = corrected.Bitmap64;
                Assert.Equal(11000, b[0, 1].R);
                Assert.Equal(15500, b[25, 1].R);
                Assert.Equal(20000, b[55, 1].R);
                Assert.Equal(film.Bitmap64[25, 1].G, b[25, 1].G);
                // the original image stays as it is
                Assert.Equal(10000, film.Bitmap64[25, 1].R);
            }
            finally { File.Delete(file); }
        }

        // Background compensation by scanner linearization: a film the scanner reads darker
        // towards the borders is calibrated against the middle of the scanner, and the calibration
        // then evens out a scan of the same scanner.
        [Fact]
        public void LateralBackgroundCalibrationEvensOutTheScanner()
        {
            // a 4 in x 4 in scanner frame at 25 dpi gives 100 x 100 pixels
            PointF dpi = new PointF(25, 25);
            var source = new SourceInfo { Manufacturer = "Test", ProductName = "Flatbed", FrameWidth = 0.1016f, FrameHeight = 0.1016f, FullFrameWidth = 0.1016f, FullFrameHeight = 0.1016f };
            Func<int, double> red = x => 0.5 * (1 - 0.2 * Math.Abs(x - 50) / 50.0);
            BitmapManaged scan = Scan(100, 100, dpi, source, red);
            scan.Frames = new ArrayReadOnlyScalar<BitmapRegionSelector>(new[] { new BitmapRegionSelector { Frame = new RectangleF(0, 0, 100, 100) } });
            var background = new TreatmentObject_FilmBackgroundLateralCorrection();
            // the scan is loaded into the object's scan slot, as the case tree does
            background.FilmScan[0].AssignFrom(scan);
            background.CalibrationCreate();
            Assert.True(background.ScannerCalibration.IsInitialized);
            Assert.True(background.ScannerCalibration.GridDataPointCount > 0);
            Assert.True(background.ApplicableToSource(source));

            BitmapManaged film = Scan(100, 100, dpi, source, red);
            background.CorrectBackground(film);
            IBitmap64 b = film.Bitmap64;
            foreach (int x in new[] { 3, 20, 50, 80, 96 })
                Assert.InRange(b[x, 50].R / (double)Color64.ColorChannelMax, 0.49, 0.51);
        }

        // Hyper scan calibration: patches of known dose on one film give the reciprocal linear
        // calibration; the film has the same thickness everywhere, so no pixel needs scaling.
        [Fact]
        public void HyperScanCalibrationFitsThePatchDoses()
        {
            // X(D) = 0.2 + 0.5 / (D + 1) in every channel
            double[] dose = { 0, 1, 2, 4, 8 };
            Func<double, double> x = d => 0.2 + 0.5 / (d + 1);
            var film = new BitmapManaged(new Size(10 * dose.Length, 10), new PointF(72, 72));
            IBitmap64 b = film.Bitmap64;
            for (int k = 0; k < dose.Length; k++)
                for (int py = 0; py < 10; py++)
                    for (int px = 10 * k; px < 10 * k + 10; px++)
                    {
                        int v = Color64.Clip(x(dose[k]) * Color64.ColorChannelMax);
                        b[px, py] = Color64.FromArgb(v, v, v);
                    }
            film.Bitmap64 = b;
            film.Frames = new ArrayReadOnlyScalar<BitmapRegionSelector>(dose.Select((dx, k) => new BitmapRegionSelector
            {
                Frame = new RectangleF(10 * k + 2, 2, 6, 6),
                RegionType = BitmapRegionSelector.RegionTypes.VolumeOfInterest,
                UnitValue = dx,
                UnitId = UnitId.RadiationAbsorbedDose,
            }).ToArray());

            var cal = new CalibrationFromHyperScan_ReciprocalLinear();
            cal.Assign(film);
            Assert.True(cal.Correlate());
            Assert.True(cal.IsValid);
            foreach (double dx in new[] { 1.0, 4.0 })
            {
                Assert.InRange(cal.CalibrationFunction.FromRed.Fct(x(dx)), 0.97 * dx, 1.03 * dx);
                Assert.InRange(cal.CalibrationFunction.FromBlue.Fct(x(dx)), 0.97 * dx, 1.03 * dx);
            }
            Assert.All(cal.BitmapCalibration_Δd, bmx => Assert.InRange(bmx[3, 3], 0.99, 1.01));
        }

        // Scanner data: the scanner list keeps one entry per scanner, finds a scanner by the
        // size of a full scan and survives saving and loading.
        [Fact]
        public void ScannerListKeepsAndFindsScanners()
        {
            ScannerHeaderColl.Remove(ScannerHeaderColl.Query(shx => true));
            PointF dpi = new PointF(72, 72);
            SizeF a4 = new Size(595, 842).ToSizeAbs(dpi);
            var epson = new ScannerHeader() { Manufacturer = "Epson", ProductName = "10000XL", FrameWidth = a4.Width, FrameHeight = a4.Height, FullFrameWidth = a4.Width, FullFrameHeight = a4.Height };
            var other = new ScannerHeader() { Manufacturer = "Microtek", ProductName = "9800XL", FrameWidth = 2 * a4.Width, FrameHeight = a4.Height };
            ScannerHeaderColl.Add(epson);
            ScannerHeaderColl.Add(other);
            // the same scanner again replaces its entry
            var epsonAgain = new ScannerHeader(epson);
            ScannerHeaderColl.Add(epsonAgain);
            Assert.Equal(2, ScannerHeaderColl.Length);
            Assert.Same(epsonAgain, ScannerHeaderColl.ScannerHeaderAvailable[0]);
            Assert.True(ScannerHeaderColl.DataChanged);

            // a full scan at 72 dpi is recognised by its size, as the case tree does for images
            // without source information
            Rectangle fullScan = new Size(595, 842).ToRectangle();
            ScannerHeader[] found = ScannerHeaderColl.Query(shx => shx.FramePix(dpi) == fullScan);
            Assert.Single(found);
            Assert.Equal("10000XL", found[0].ProductName);
            Assert.Equal(0, found[0].CompareTo(found[0].ToSourceInfo().ToScannerHeader()));
            Assert.NotEqual(string.Empty, found[0].CompareToMessage(other));

            string file = TempFile(".ScannerColl");
            try
            {
                Assert.True(ScannerHeaderColl.Save(file));
                Assert.False(ScannerHeaderColl.DataChanged);
                ScannerHeaderColl.Remove(ScannerHeaderColl.Query(shx => true));
                Assert.True(ScannerHeaderColl.Access(file));
                Assert.Equal(2, ScannerHeaderColl.Length);
                Assert.Equal(0, ScannerHeaderColl.ScannerHeaderAvailable[0].CompareTo(epson));
            }
            finally { File.Delete(file); ScannerHeaderColl.Remove(ScannerHeaderColl.Query(shx => true)); }
        }
    }
}
