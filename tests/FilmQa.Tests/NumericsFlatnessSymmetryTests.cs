using System;
using System.Linq;
using FilmQaWinCtrl;
using Numerics;
using Xunit;

namespace FilmQa.Tests
{
    // Flatness and symmetry: FlatnessSymmetryProfile, a PointArrayDbl, runs
    // the flatness, symmetry and penumbra protocols on a profile. The made profile has known answers.
    public class NumericsFlatnessSymmetryTests
    {
        // Field from -60 to 60 with a tilted top y = 1 + 0.001 x between -40 and 40 and straight
        // penumbras down to 0: left from 0.96 at -40 to 0 at -60, right from 1.04 at 40 to 0 at 60.
        static double Dose(double x)
        {
            if (x <= -60 || x >= 60) return 0;
            if (x < -40) return 0.96 * (x + 60) / 20;
            if (x > 40) return 1.04 * (60 - x) / 20;
            return 1 + 0.001 * x;
        }

        [Fact]
        public void ProtocolsOfATiltedField()
        {
            double[] x = Enumerable.Range(-100, 201).Select(i => (double)i).ToArray();
            double[] y = x.Select(Dose).ToArray();
            var data = new FlatnessSymmetryData
            {
                ProfileNormalizationMode = FlatnessSymmetryProfileNormalizationModes.NoneRangeValue,
                ProtocolTypeFlatness = typeof(FlatnessSymmetryProfileFlatnessProtocol_AAPM47),
                ProtocolTypeSymmetry = typeof(FlatnessSymmetryProfileSymmetryProtocol_AAPM47),
                ProtocolTypePenumbra = typeof(FlatnessSymmetryProfilePenumbraProtocol_AAPM47),
            };
            var p = new FlatnessSymmetryProfile(x, y, Dose(0), FlatnessSymmetryAnalysisPathTypes.MiddleLeft2MiddleRight, data);

            // half value 0.52 (middle of 0 and 1.04): left at -60 + 20 * 0.52 / 0.96, right at 50
            Assert.Equal(-60 + 20 * 0.52 / 0.96, p.RangeX_HalfValue.Min, 6);
            Assert.Equal(50, p.RangeX_HalfValue.Max, 6);
            // base line through the ends of the profile, which lie at 0
            Assert.Equal(0, p.BaseLine.YfromX(0), 6);

            // AAPM 47 flatness over 80 % of the FWHM, -39.25 to 40.08: samples -39 to 39 give
            // (1.039 - 0.961) / (1.039 + 0.961)
            Assert.Equal(0.078 / 2.0, p.Flatness, 6);
            // AAPM 47 symmetry at the outermost samples in that range, -39 and 40
            Assert.Equal((1.04 - 0.961) / (1.04 + 0.961), p.Symmetry, 6);
            // 20 % to 80 % of the CAX value 1: left edge from -60 + 20 * 0.2 / 0.96 to -60 + 20 * 0.8 / 0.96,
            // right edge from 60 - 20 * 0.8 / 1.04 to 60 - 20 * 0.2 / 1.04
            Assert.Equal(-60 + 20 * 0.2 / 0.96, p.PenumbraRangeLeftX.Min, 6);
            Assert.Equal(-60 + 20 * 0.8 / 0.96, p.PenumbraRangeLeftX.Max, 6);
            Assert.Equal(60 - 20 * 0.8 / 1.04, p.PenumbraRangeRightX.Min, 6);
            Assert.Equal(60 - 20 * 0.2 / 1.04, p.PenumbraRangeRightX.Max, 6);
        }
    }
}
