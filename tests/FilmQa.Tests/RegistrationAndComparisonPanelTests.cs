/*
 * Runs the registration and comparison panels end to end on gray images built in memory: a 72 dpi
 * plan and a 144 dpi film, each carrying fiducials. The film's fiducials map plan pixel (x, y) to
 * film pixel (2x - 60, 2y - 50), so the film covers plan pixels 30..79 x 25..74. Tests assign the
 * plan and film to a panel, force the map tab into being, and then read back the registration
 * matrix, the comparison map's pass counts, the chosen mapping and its parameter panel, or the
 * profile path.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    public class RegistrationAndComparisonPanelTests
    {
        /// <summary>
        /// The film's resolution is twice the plan's, which is why every registration matrix below
        /// scales by 2.
        /// </summary>
        static readonly PointF Dpi72 = new PointF(72, 72), Dpi144 = new PointF(144, 144);

        // gray image of the value, with fiducials at the points
        static BitmapManaged Image(Size size, PointF dpi, Func<int, int, double> value, params PointF[] fiducials)
        {
            var b = new BitmapManaged(size, dpi);
            // Each value is a fraction of the channel maximum, clipped to the channel range and
            // written to R, G and B alike with full alpha.
            for (int y = 0; y < size.Height; y++)
                for (int x = 0; x < size.Width; x++) { ushort v = Color64.Clip(value(x, y) * Color64.ColorChannelMax); b.Bitmap64[x, y] = new Color64 { A = Color64.ColorChannelMax, R = v, G = v, B = v }; }
            // Only points typed as fiducials are used for registration, so each one is wrapped as
            // a Fiducial selector.
            b.Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(fiducials.Select(p => new BitmapPointSelector { Point = p, PointType = BitmapPointSelector.PointTypes.Fiducial }).ToArray());
            return b;
        }

        // a 120x100 plan of 0.5 and a film at twice its resolution over plan pixels 30..79 x 25..74,
        // 2 % too high in its top ten plan rows; fiducials at plan (40,35), (70,65)
        static BitmapManaged Plan() => Image(new Size(120, 100), Dpi72, (x, y) => .5, new PointF(40, 35), new PointF(70, 65));
        /// <summary>
        /// Film rows 0..19 are plan rows 25..34 at half the film's pixel pitch, and 0.51 against
        /// the plan's 0.5 is 2 % high.
        /// </summary>
        static BitmapManaged Film() => Image(new Size(100, 100), Dpi144, (x, y) => y < 20 ? .51 : .5, new PointF(20, 20), new PointF(80, 80));

        // the tab is made when it is selected, which the control tells once it has a handle
        static void ShowMapTab(BitmapManagedRegistrationAndResultTabWinCtrl panel)
        {
            // Reading Handle creates the window handle; the selection change that builds the tab
            // is only told once a handle exists.
            IntPtr handle = panel.Handle;
            panel.TabControlSelectedTabPos = 1;
        }

        // compared pixels of the map and those within 1 %
        static int[] Compared(BitmapManagedRegistrationAndResultTabWinCtrl panel)
        {
            // The map is read after ShowMapTab, because the map tab builds it.
            BitmapManaged map = panel.WinTabCtrlMap.ComparisonMap;
            IRangeScalar r = map.ImageContext.ImageInfo.Range[ColorChannel.R];
            int n = 0, pass = 0;
            for (int y = 0; y < map.Size.Height; y++)
                for (int x = 0; x < map.Size.Width; x++)
                    if (map.Bitmap64[x, y].A != 0) { n++; if (Math.Abs(r.Min + map.Bitmap64[x, y].R / (double)Color64.ColorChannelMax * r.Width) <= .01) pass++; }
            return new[] { n, pass };
        }

        // End to end: registered from fiducials, only film pixels inside the chosen frame are compared.
        [Fact]
        public void ComparisonCountsFilmPixelsInsideTheFrameOnly()
        {
            using (var panel = new BitmapManagedRegistrationAndResultTabWinCtrl())
            {
                panel.Assign(Plan(), Film(), null);
                ShowMapTab(panel);
                // Plan fiducial (40, 35) goes to 2 * 40 - 60 = 20 and 2 * 35 - 50 = 20, the film's
                // first fiducial.
                Assert.Equal(new float[] { 2, 0, 0, 2, -60, -50 }, panel.WinCtrlRegistration.CoordinateSystemRegistrationDisplayed.Matrix.Elements);
                // default frame: plan 30..89 x 25..74, of which the film covers 50x50; 10 rows fail
                Assert.Equal(new[] { 2500, 2000 }, Compared(panel));
                // Narrowing the frame to 30 columns gives 30 x 50 = 1500 compared, of which 10 x
                // 30 = 300 fail.
                panel.WinCtrlRegistration.BitmapManagedReferenceSelectionFrame.Frame = new RectangleF(30, 25, 30, 50);
                Assert.Equal(new[] { 1500, 1200 }, Compared(panel));
            }
        }

        // A 5-px mark is found at its centre, and the registration follows.
        [Fact]
        public void FiducialDetectionFindsTheMarkCentres()
        {
            // The two dark 5 x 5 px marks are centred at (54, 53) and (94, 83); the templates
            // below sit one pixel off in both axes.
            var film = Image(new Size(120, 100), Dpi144, (x, y) => Math.Abs(x - 54) <= 2 && Math.Abs(y - 53) <= 2 || Math.Abs(x - 94) <= 2 && Math.Abs(y - 83) <= 2 ? .1 : .9);
            var template = new RegistrationTemplate
            {
                TemplateResolution_dpi = Dpi144, SearchRadius_mm = 1.5,
                Templates = new[] { new BitmapPointSelector { Point = new PointF(55, 52), PointType = BitmapPointSelector.PointTypes.RegistrationTemplate }, new BitmapPointSelector { Point = new PointF(93, 84), PointType = BitmapPointSelector.PointTypes.RegistrationTemplate } },
            };
            BitmapPointSelector[] found = template.Detect(film.Bitmap64, null)[0].FiducialsAndMarkers;
            Assert.Equal(new[] { new PointF(54, 53), new PointF(94, 83) }, found.Select(f => f.Point).ToArray());

            film.Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(found);
            var plan = Image(new Size(60, 50), Dpi72, (x, y) => .5, new PointF(25, 25), new PointF(45, 40));
            // Plan (25, 25) maps to (2 * 25 + 4, 2 * 25 + 3) = (54, 53), and (45, 40) maps to (94,
            // 83): the detected centres.
            Assert.Equal(new float[] { 2, 0, 0, 2, 4, 3 }, BitmapManagedRegistrationWinCtrl.CoordinateSystemFromBitmap(plan, film).Matrix.Elements);
        }

        // A comparison without a mapping of its own is compared with the mapping the button shows.
        [Fact]
        public void NewComparisonHasTheMappingTheButtonShows()
        {
            using (var panel = new BitmapManagedRegistrationAndResultTabWinCtrl())
            {
                // Single also asserts that the panel holds exactly one mapping button.
                var button = panel.Controls.OfType<BitmapComparerMappingButtonWinCtrl>().Single();
                panel.Assign(Plan(), Film(), null);
                // With a null mapping, the panel takes the mapping the button holds.
                Assert.NotNull(panel.BitmapComparerMapping);
                Assert.Same(button.BitmapComparerMapping, panel.BitmapComparerMapping);

                var own = new BitmapComparerMapping_Difference { Absolute = true };
                // A mapping passed in replaces the button's mapping, and the button's text follows
                // it.
                panel.Assign(Plan(), Film(), own);
                Assert.Same(own, panel.BitmapComparerMapping);
                Assert.Equal("Dose difference (absolute)", button.Text);
            }
        }

        // The mapping's parameter panel is shown with the button and its edits reach the results.
        [Fact]
        public void MappingParameterPanelIsShownAndEditsTheMapping()
        {
            using (var panel = new BitmapManagedRegistrationAndResultTabWinCtrl())
            {
                panel.Assign(Plan(), Film(), null);
                ShowMapTab(panel);
                var mapping = (BitmapComparerMapping_Difference)panel.BitmapComparerMapping;
                var parameters = Assert.IsType<BitmapComparerParameterAbsoluteWinCtrl>(mapping.ParameterPanel);
                // The mapping's parameter control is hosted directly by the panel.
                Assert.Same(panel, parameters.Parent);

                // Setting the control writes through to the mapping, and the comparison map's name
                // changes with it.
                parameters.Absolute = true;
                Assert.True(mapping.Absolute);
                Assert.Equal("Dose difference (absolute)", panel.WinTabCtrlMap.ComparisonMap.Name);

                // A new mapping detaches the old parameter control and parents its own.
                panel.Assign(Plan(), Film(), new BitmapComparerMapping_Difference());
                Assert.Null(parameters.Parent);
                Assert.Same(panel, panel.BitmapComparerMapping.ParameterPanel.Parent);
            }
        }

        // A manual or loaded registration stays until the images or fiducials change.
        [Fact]
        public void RegistrationIsRecomputedOnlyForOtherImagesOrFiducials()
        {
            BitmapManaged plan = Plan(), film = Film();
            // This offset differs from the fiducial result (-60, -50), so seeing it again shows
            // that no recomputation happened.
            var manual = new CoordinateSystemF(new System.Drawing.Drawing2D.Matrix(2, 0, 0, 2, -54, -46));
            using (var view = new BitmapManagedRegistrationWinCtrl())
            {
                view.Assign(plan, film);
                view.ImageRegistrationWinCtrl.CoordinateSystemRegistration = manual;
                // Assigning the same plan and film again keeps the manual registration.
                view.Assign(plan, film);
                Assert.Equal(manual.Matrix.Elements, view.CoordinateSystemRegistrationDisplayed.Matrix.Elements);

                byte[] saved = RecurSerializable.SerializeToMem(view);
                using (var loaded = (BitmapManagedRegistrationWinCtrl)RecurSerializable.DeserializeFromMem(saved))
                {
                    // Fresh plan and film instances with the same content keep the loaded
                    // registration.
                    loaded.Assign(Plan(), Film());
                    Assert.Equal(manual.Matrix.Elements, loaded.CoordinateSystemRegistrationDisplayed.Matrix.Elements);
                }

                // The film fiducials move 2 px right, so 2 * 40 + tx = 22 gives tx = -58, while ty
                // stays -50.
                film.Fiducials = new ArrayReadOnlyScalar<BitmapPointSelector>(new[] { new BitmapPointSelector { Point = new PointF(22, 20), PointType = BitmapPointSelector.PointTypes.Fiducial }, new BitmapPointSelector { Point = new PointF(82, 80), PointType = BitmapPointSelector.PointTypes.Fiducial } });
                view.Assign(plan, film);
                Assert.Equal(new float[] { 2, 0, 0, 2, -58, -50 }, view.CoordinateSystemRegistrationDisplayed.Matrix.Elements);
            }
        }

        // The line drawn on the reference of the registration view is the profile tab's path.
        [Fact]
        public void ProfileLineIsDrawnOnTheRegistrationView()
        {
            using (var panel = new BitmapManagedRegistrationAndResultTabWinCtrl())
            {
                panel.Assign(Plan(), Film(), null);
                ImageAreaControl area = panel.WinCtrlRegistration.ImageAreaWithAxisWinCtrl_Reference.ClientControl;
                // The mouse handlers are protected, so reflection calls them to fake a left-button
                // drag.
                Action<string, int, int> mouse = (name, x, y) => typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(area, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
                mouse("OnMouseDown", 10, 40);
                mouse("OnMouseUp", 90, 40);

                BitmapPathSelector path = panel.WinTabCtrlProfile.BitmapPathSelector;
                // The profile path holds the drag's ends, converted from client to image
                // coordinates.
                Assert.Equal(new[] { area.ClientToImage(new Point(10, 40)), area.ClientToImage(new Point(90, 40)) }, path.Path.Points);
                // The registrant view's only path is the very same selector object, not a copy.
                Assert.Same(path, panel.WinCtrlRegistration.ImageAreaWithAxisWinCtrl_Registrant.ClientControl.Paths.Single());
            }
        }
    }
}
