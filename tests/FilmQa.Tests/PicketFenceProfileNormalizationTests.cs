using System;
using System.Linq;
using FilmQaWinCtrl;
using Numerics;
using Xunit;

namespace FilmQa.Tests
{
    // The multiple-film dose map (TreatmentObject_DoseFromMultipleFilm01 UpdateData and its worker)
    // is reachable only through an instance of that object, whose constructor validates the
    // licence, so it has no test here.
    public class PicketFenceProfileNormalizationTests
    {
        [Fact]
        public void PicketFenceProfileNormalizationModesSelectTheirProfileData()
        {
            // A picket fence like profile: peaks on a slope, so the normalized, equalized and
            // truncated profiles all differ.
            double[] x = Enumerable.Range(0, 400).Select(i => (double)i).ToArray();
            double[] y = x.Select(v => 0.4 + 0.2 * Math.Sin(v / 8) + 0.0005 * v).ToArray();
            var Profile = new ArrayLocalMinMax(x, y, 6, 6, ArrayLocalMinMax.ConsolidationModes.CutoffOnly, null, 0.2);
            Assert.NotEmpty(Profile.MinData);
            Assert.NotEmpty(Profile.MaxData);

            Assert.Equal(Profile.y, Profile.y_NormalizationMode(ProfileNormalizationModes.Raw));
            Assert.Equal(Profile.y_normalized, Profile.y_NormalizationMode(ProfileNormalizationModes.NormalizeByLeaf));
            Assert.Equal(Profile.y_equalized, Profile.y_NormalizationMode(ProfileNormalizationModes.Equalize));
            // Leaf opening detection starts from the parameter's default mode.
            Assert.Equal(Profile.y_truncated, Profile.y_NormalizationMode(new PicketFenceLeafAnalysisDataParameter().ProfileNormalizationMode));
            Assert.NotEqual(Profile.y_truncated, Profile.y_equalized);
            Assert.NotEqual(Profile.y_normalized, Profile.y_truncated);
        }
    }
}
