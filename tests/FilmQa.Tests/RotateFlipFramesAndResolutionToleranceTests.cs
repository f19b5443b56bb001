using System;
using System.Drawing;
using Basics;
using BasicsWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    public class RotateFlipFramesAndResolutionToleranceTests
    {
        // The dose map of a dose-to-plan comparison is turned by DoseMapRotate, then mirrored by
        // DoseMapFlip (TreatmentObject_DoseToPlanComparison.DoseMapRotateFlip).
        [Fact]
        public void RotateAndFlipGiveTheSystemDrawingTypeOfRotatingThenFlipping()
        {
            foreach (RotateType r in Enum.GetValues(typeof(RotateType)))
                foreach (FlipType f in Enum.GetValues(typeof(FlipType)))
                {
                    using (var once = Numbered())
                    using (var twice = Numbered())
                    {
                        once.RotateFlip(r.ToRotateFlipType(f));
                        twice.RotateFlip((RotateFlipType)((int)r / 90));
                        if (f == FlipType.Horizontal) twice.RotateFlip(RotateFlipType.RotateNoneFlipX);
                        if (f == FlipType.Vertical) twice.RotateFlip(RotateFlipType.RotateNoneFlipY);
                        Assert.Equal(twice.Size, once.Size);
                        for (int y = 0; y < once.Height; y++)
                            for (int x = 0; x < once.Width; x++)
                                Assert.True(once.GetPixel(x, y).ToArgb() == twice.GetPixel(x, y).ToArgb(), r + " " + f + " at " + x + "," + y);
                    }
                }
        }

        // 3x2 image whose pixels all differ
        static Bitmap Numbered()
        {
            var b = new Bitmap(3, 2);
            for (int y = 0; y < 2; y++) for (int x = 0; x < 3; x++) b.SetPixel(x, y, Color.FromArgb(255, 40 * (x + 3 * y), 0, 0));
            return b;
        }

        // The film calibration filters its film only inside the calibration frames
        // (TreatmentObject_FilmCalibrationFromBitmapNoBackground: Convolve(source, target, frames, null)).
        [Fact]
        public void ConvolutionWithFramesFiltersEachFrameFromItsOwnPixelsOnly()
        {
            var source = new BitmapFloatARGB(new Size(12, 12), new PointF(72, 72));
            for (int y = 0; y < 12; y++) for (int x = 0; x < 12; x++) source[x, y] = ColorF.FromArgb(1, .1f, .1f, .1f);
            for (int y = 3; y < 9; y++) for (int x = 3; x < 9; x++) source[x, y] = ColorF.FromArgb(1, .8f, .8f, .8f);
            source[5, 5] = ColorF.FromArgb(1, 1, 1, 1);
            source[10, 10] = ColorF.FromArgb(1, 1, 1, 1);
            var median = new BitmapFConvolution_Median(BitmapFConvolution_Median.MedianModes.MedianPixel3);
            var frame = new BitmapRegionSelector { Frame = new RectangleF(3, 3, 6, 6) };

            var target = (IBitmapF)source.Clone();
            median.Convolve(source, target, new[] { frame }, null);
            Assert.Equal(.8f, target[5, 5].R, 5);   // noise inside the frame removed
            Assert.Equal(.8f, target[3, 3].R, 5);   // the patch corner is not mixed with the background
            Assert.Equal(1f, target[10, 10].R, 5);  // outside the frames nothing is filtered
            Assert.Equal(1f, source[5, 5].R, 5);

            var whole = (IBitmapF)source.Clone();
            median.Convolve(source, whole, new BitmapRegionSelector[0], null);
            Assert.Equal(.1f, whole[10, 10].R, 5);
            Assert.Equal(.1f, whole[3, 3].R, 5);
        }

        // The flatness/symmetry registration gives new frames its shape through FrameDefaultRequested
        // (BitmapFlatnessSymmetryRegistrationWinCtrl.ChildControlEvents.cs).
        [Fact]
        public void RegistrationGivesAnImageWithoutFrameTheDefaultFrameItsOwnerShapes()
        {
            using (var c = new BitmapManagedRegistrationToCenterWinCtrl())
            {
                int raised = 0;
                c.FrameDefaultRequested += (s, a) => { raised++; a.Data.Shape = BitmapRegionSelector.Shapes.OrthogonalCross; };
                c.Assign(new BitmapManaged(new Size(40, 20), new PointF(72, 72)));

                Assert.Equal(1, raised);
                Assert.Equal(new RectangleF(10, 5, 20, 10), c.BitmapManagedReferenceSelectionFrameFrame);
                Assert.Equal(BitmapRegionSelector.Shapes.OrthogonalCross, c.BitmapManagedReferenceSelectionFrame.Shape);
                Assert.Same(c.BitmapManagedReferenceSelectionFrame, c.ImageAreaWithAxisWinCtrl_Reference.ClientControl.Frames[0]);

                // a frame the user has keeps its place on the next image
                c.BitmapManagedReferenceSelectionFrame.Frame = new RectangleF(2, 2, 8, 8);
                c.Assign(new BitmapManaged(new Size(40, 20), new PointF(72, 72)));
                Assert.Equal(1, raised);
                Assert.Equal(new RectangleF(2, 2, 8, 8), c.BitmapManagedReferenceSelectionFrameFrame);
            }
        }

        // Background compensation accepts an image without source info only at the background's
        // resolution: 1e-6 dpi absolute in TreatmentObject_FilmBackground, -3 (0.1 per cent) in
        // TreatmentObject_FilmBackgroundMultipleBitmap.
        [Fact]
        public void ResolutionToleranceIsAbsoluteOrRelativeWhenNegative()
        {
            var dpi = new PointF(300, 300);
            Assert.True(dpi.SameAs(new PointF(300.2f, 299.8f), -3f));
            Assert.False(dpi.SameAs(new PointF(301, 300), -3f));
            Assert.False(dpi.SameAs(new PointF(300.2f, 300), 0.000001f));
            Assert.True(dpi.SameAs(new PointF(300, 300), 0.000001f));
        }
    }
}
