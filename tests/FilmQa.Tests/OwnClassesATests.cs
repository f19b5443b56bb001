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

        // Open/save case (C1, C2) and manage/link objects (C10, C11): objects added to a case are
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

        // A type list saved under the retired DoseFromFilm01 is read back as DoseFromFilm02.
        [Fact]
        public void RetiredTreatmentObjectTypeIsReadAsDoseFromFilm02()
        {
            Assert.NotEmpty(TreatmentObjectTypes.Types);
            byte[] data = RecurSerializable.SerializeFlatToMem((prefix, info, context) =>
            {
                prefix += "_";
                info.AddValue(prefix + 1, new TypeLoaderWinCtrl.NamedType[] { new TypeLoaderWinCtrl.NamedType(typeof(TreatmentObject_DoseFromFilm01)) });
                info.AddValue(prefix + 2, true);
            });
            RecurSerializable.DeserializeFlatFromMem(data, TreatmentObjectTypes.SetObjectData);
            Assert.DoesNotContain(TreatmentObjectTypes.Types, ntx => ntx.Type == typeof(TreatmentObject_DoseFromFilm01));
            Assert.Single(TreatmentObjectTypes.Types, ntx => ntx.Type == typeof(TreatmentObject_DoseFromFilm02));
        }

        // Scanner data (C8): the scanner list keeps one entry per scanner, finds a scanner by the
        // size of a full scan and survives saving and loading.
        [Fact]
        public void ScannerListKeepsAndFindsScanners()
        {
            ScannerHeaderColl.Clear();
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
                ScannerHeaderColl.Clear();
                Assert.True(ScannerHeaderColl.Access(file));
                Assert.Equal(2, ScannerHeaderColl.Length);
                Assert.Equal(0, ScannerHeaderColl.ScannerHeaderAvailable[0].CompareTo(epson));
            }
            finally { File.Delete(file); ScannerHeaderColl.Clear(); }
        }
    }
}
