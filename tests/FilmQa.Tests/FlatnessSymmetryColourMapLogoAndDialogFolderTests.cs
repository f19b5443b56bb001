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
    // The flatness/symmetry protocols, copies of the colour maps of the dose-from-film objects,
    // the report logos and the stored file dialog folders (configuration).
    public class FlatnessSymmetryColourMapLogoAndDialogFolderTests
    {
        static FlatnessSymmetryProfile Profile(Func<double, double> Dose, int Step, Type Flatness, Type Symmetry)
        {
            double[] x = Enumerable.Range(-100 / Step, 200 / Step + 1).Select(i => (double)(i * Step)).ToArray();
            var data = new FlatnessSymmetryData
            {
                ProfileNormalizationMode = FlatnessSymmetryProfileNormalizationModes.NoneRangeValue,
                ProtocolTypeFlatness = Flatness,
                ProtocolTypeSymmetry = Symmetry,
                ProtocolTypePenumbra = typeof(FlatnessSymmetryProfilePenumbraProtocol_AAPM47),
            };
            return new FlatnessSymmetryProfile(x, x.Select(Dose).ToArray(), Dose(0), FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight, data);
        }

        [Fact]
        public void MaximumRelativeDifferenceSymmetryOfATiltedField()
        {
            // top y = 1 + 0.001 x between -40 and 40, penumbras down to 0 at -60 and 60
            Func<double, double> Dose = x => x <= -60 || x >= 60 ? 0 : x < -40 ? 0.96 * (x + 60) / 20 : x > 40 ? 1.04 * (60 - x) / 20 : 1 + 0.001 * x;
            var p = Profile(Dose, 1, typeof(FlatnessSymmetryProfileFlatnessProtocol_AAPM47), typeof(FlatnessSymmetryProfileSymmetryProtocol_MaxRel));

            // samples -39 to 40 lie in 80 % of the FWHM; the outermost pair has the largest
            // relative difference (1.04 - 0.961) / (1.04 + 0.961)
            Assert.Equal((1.04 - 0.961) / (1.04 + 0.961), p.Symmetry, 6);
        }

        [Fact]
        public void RightEdgeCrossingsOfAFieldSampledEvery5()
        {
            // flat top 1 between -40 and 40, straight penumbras down to 0 at -60 and 60, sampled
            // every 5: the 90 % and 80 % levels lie between the last top sample and the next one
            Func<double, double> Dose = x => Math.Abs(x) >= 60 ? 0 : Math.Abs(x) > 40 ? (60 - Math.Abs(x)) / 20 : 1;
            var p = Profile(Dose, 5, typeof(FlatnessSymmetryProfileFlatnessProtocol_SFPH), typeof(FlatnessSymmetryProfileSymmetryProtocol_AAPM47));

            // SFPH: 90 % at -42 and 42, 50 % at -50 and 50
            Assert.Equal(84.0 / 100.0, p.Flatness, 6);
            // AAPM 47 penumbra, 80 % to 20 %: right edge from 44 to 56, as the left one from -56 to -44
            Assert.Equal(-56, p.PenumbraRangeLeftX.Min, 6);
            Assert.Equal(-44, p.PenumbraRangeLeftX.Max, 6);
            Assert.Equal(44, p.PenumbraRangeRightX.Min, 6);
            Assert.Equal(56, p.PenumbraRangeRightX.Max, 6);
        }

        [Fact]
        public void ColourMapsWithoutCalibrationAreCopied()
        {
            var thickness = new BitmapColorMapTripleFromDosePixelToRelThickness();
            var thicknessCopy = (BitmapColorMapTripleFromDosePixelToRelThickness)thickness.Clone();
            Assert.Null(thicknessCopy.CalibrationFunction);

            var consistency = new BitmapColorMapFromDoseMapToConsistencyNorm();
            consistency.RangeRelative[ColorChannel.Green] = new RangeScalar(0, 0.05);
            var consistencyCopy = (BitmapColorMapFromDoseMapToConsistencyNorm)consistency.Clone();
            Assert.Equal(0.05, consistencyCopy.RangeRelative[ColorChannel.Green].Max);
        }

        [Fact]
        public void TemplateLogoSurvivesOpeningTheReportParameters()
        {
            var FlatnessSymmetry = new FlatnessSymmetryDocumentor { CustomerLogo = new Bitmap(8, 4) };
            var PicketFence = new PicketFenceDocumentor { CustomerLogo = new Bitmap(8, 4) };

            Assert.NotNull(FlatnessSymmetry.ParameterPanel);
            Assert.NotNull(PicketFence.ParameterPanel);

            Assert.Equal(new Size(8, 4), FlatnessSymmetry.CustomerLogo.Size);
            Assert.Equal(new Size(8, 4), PicketFence.CustomerLogo.Size);
        }

        [Fact]
        public void FoldersOfLegacySettingsSurviveTheNextSaveAndLoad()
        {
            string folder = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
            FileDialogsFilmQa.ValidFileName("touch");   // hooks the class into FileDialogs' settings

            // settings of format version 2: one folder a dialog, case load dialog first
            var legacy = new RecurSerializable_BinaryFormatter();
            legacy.AddValue("cfg_0", 0);
            legacy.AddValue("cfg_1", new FileDialogs.FileDialogData[0]);
            legacy.AddValue("cfg_2_0", 2);
            legacy.AddValue("cfg_2_20", new string[] { folder });
            FileDialogs.SetObjectData("cfg", legacy, legacy);
            Assert.Equal(folder, FileDialogsFilmQa.TreatmentCaseFileSelectionDialog.InitialDirectory);

            // saved again (most dialogs never opened), then loaded at the next start
            var saved = new RecurSerializable_BinaryFormatter();
            FileDialogs.GetObjectData("cfg", saved, saved);
            FileDialogsFilmQa.TreatmentCaseFileSelectionDialog.InitialDirectory = Path.GetPathRoot(folder);
            FileDialogs.SetObjectData("cfg", saved, saved);

            Assert.Equal(folder, FileDialogsFilmQa.TreatmentCaseFileSelectionDialog.InitialDirectory);
        }
    }
}
