using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Basics;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Numerics;
using Xunit;

namespace FilmQa.Tests
{
    public class FixesTests
    {
        static BitmapManaged Star(int w, int h)
        {
            var b = new BitmapManaged(new Size(w, h), new PointF(72, 72));
            var p = b.Bitmap64;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int v = (Math.Abs(x - w / 2) < 4 || Math.Abs(y - h / 2) < 4 || Math.Abs((x - w / 2) - (y - h / 2)) < 4) ? 60000 : 8000;
                p[x, y] = Color64.FromArgb(v, v, v);
            }
            return b;
        }

        [Fact]
        public void ScratchRender()
        {
            var Documentor = new StarShotDocumentor();
            Documentor.BitmapManaged = Star(200, 160);
            var ssd = new StarShotData();
            ssd.IsoCenterMachine = new PointF(100, 80);
            ssd.BitmapManagedResolutionDpi = new PointF(72, 72);
            ssd.Lines = new[] { new LineF(0, 20, 200, 140), new LineF(30, 0, 170, 160) };
            ssd.LineIntersections = new[] { new PointF(100, 80) };
            ssd.AnglesOfIntersectingLines = new float[] { 90 };
            ssd.IsoCenter = new PointF(100, 80);
            ssd.RadiusMax = 2; ssd.RadiusAve = 1.5f; ssd.RadiusMin = 1;
            Documentor.StarShotData = ssd;
            var c = new BitmapStarShotRegistrationWinCtrl();
            c.Size = new Size(600, 500);
            c.BitmapManagedStarShot = Documentor.BitmapManaged;
            c.StarShotData = ssd;
            var v = c.BitmapManagedRegistrationToCenterWinCtrl.ImageAreaWithAxisWinCtrl_Registrant;
            Console.WriteLine("img " + (v.Image == null ? "null" : v.Image.Size + " " + v.Image.PixelFormat) + " sf " + v.StretchFactorOverlay + " area " + v.ClientControl.Bounds + " view " + v.Bounds + " ssd " + (c.StarShotData != null));
            c.ExceptionOccurred += (s, ex) => Console.WriteLine("EXC " + ex);
            int painted = 0; v.ClientControl.Paint += (s, e) => painted++;
            Console.WriteLine("lines " + c.StarShotData.Lines.Length + " " + c.StarShotData.Lines[0] + " same " + ReferenceEquals(c.StarShotData, ssd) + " bm " + (c.BitmapManagedStarShot != null));
            var bb = new Bitmap(600, 500);
            c.DrawContentToBitmap(bb, new Rectangle(0, 0, 600, 500));
            bb.Save("/tmp/fixes-out/direct.png", ImageFormat.Png);
            Console.WriteLine("painted " + painted);
            var a = v.ClientControl;
            Console.WriteLine("range " + (a.ColorRange == null ? "null" : a.ColorRange.RangeR + " " + a.ColorRange.RangeG) + " matrix " + (a.ColorMatrixBase != null) + " shown " + a.ChannelsShown + " gray " + a.Gray);
            var b2 = new Bitmap(300, 300);
            using (var g = Graphics.FromImage(b2)) a.DrawContent(g);
            b2.Save("/tmp/fixes-out/area.png", ImageFormat.Png);
            a.ColorMatrixBase = null;
            var b3 = new Bitmap(300, 300);
            using (var g = Graphics.FromImage(b3)) a.DrawContent(g);
            b3.Save("/tmp/fixes-out/area_nomatrix.png", ImageFormat.Png);
            a.ColorMatrixBase = new ColorMatrix(new[] { new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 1, 0, 0, 0 }, new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 1, 0 }, new float[] { 0, 0, 0, 0, 1 } });
            var b4 = new Bitmap(300, 300);
            using (var g = Graphics.FromImage(b4)) using (var at = new ImageAttributes()) { at.SetColorMatrix(a.ColorMatrixBase); g.DrawImage(v.Image, new Rectangle(0,0,200,160), 0,0,200,160, GraphicsUnit.Pixel, at); }
            b4.Save("/tmp/fixes-out/plain_matrix.png", ImageFormat.Png);
            var fresh = new ImageAreaControl { Image = v.Image };
            Console.WriteLine("overlay " + (a.ImageOverlay != null) + " op " + a.ImageOverlayOpacity + " cs " + a.CoordinateSystem.Matrix.Elements.Aggregate("", (x, y) => x + " " + y) + " frames " + a.Frames.Length + " points " + a.Points.Length + " paths " + a.Paths.Length + " interp " + a.InterpolationMode);
            var ov = a.ImageOverlay; a.ImageOverlay = null;
            var b6 = new Bitmap(300, 300);
            using (var g = Graphics.FromImage(b6)) a.DrawContent(g);
            Console.WriteLine("no overlay " + b6.GetPixel(20, 20));
            a.ImageOverlay = ov; a.Frames = new BitmapRegionSelector[0];
            var b7 = new Bitmap(300, 300);
            using (var g = Graphics.FromImage(b7)) a.DrawContent(g);
            Console.WriteLine("no frames " + b7.GetPixel(20, 20));
            var b5 = new Bitmap(300, 300);
            using (var g = Graphics.FromImage(b5)) fresh.DrawContent(g);
            b5.Save("/tmp/fixes-out/fresh.png", ImageFormat.Png);
            Console.WriteLine("pix fresh " + b5.GetPixel(20, 20) + " " + b5.GetPixel(100, 80) + " plain " + b4.GetPixel(20, 20) + " " + b4.GetPixel(100, 80) + " area " + b3.GetPixel(20, 20) + " " + b3.GetPixel(100, 80)+ " src " + ((Bitmap)v.Image).GetPixel(20, 20) + " " + ((Bitmap)v.Image).GetPixel(100, 80));
            ((Bitmap)v.Image).Save("/tmp/fixes-out/img.png", ImageFormat.Png);
            Documentor.DocumentImages = new EnumSet<StarShotDocumentImages>(new[] { StarShotDocumentImages.StarShotImage });
            var Writer = new DocumentWriterBmp();
            Documentor.Create(Writer, null);
            (~Writer.Pages)[0].Save("/tmp/fixes-out/starshot.png", ImageFormat.Png);
        }
    }
}
