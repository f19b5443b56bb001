// Part of the Atalasoft DotImage stand-in: TIFF reading and writing through BitMiracle.LibTiff.NET,
// with the application's own tags (ASCII 270, 305, 315, 335, 355; byte array 41122).
using System;
using System.Collections.Generic;
using System.IO;

using BitMiracle.LibTiff.Classic;
using LibTiff = BitMiracle.LibTiff.Classic.Tiff;
using LT = BitMiracle.LibTiff.Classic.TiffTag;

namespace Atalasoft.Imaging.Codec.Tiff
{
  internal static class LibTiffCodec
  {
    private static readonly int[] AsciiTags = { 270, 305, 315, 335, 355 };
    private const int ByteTag = 41122;

    // tags LibTiff does not know are registered once for every file it opens
    private static readonly object ExtenderLock = new object();
    private static bool ExtenderSet;

    private static void SetExtender()
    {
      lock (ExtenderLock)
      {
        if (ExtenderSet) return;
        LibTiff.TiffExtendProc Parent = null;
        Parent = LibTiff.SetTagExtender(t =>
        {
          List<TiffFieldInfo> F = new List<TiffFieldInfo>();
          foreach (int a in AsciiTags)
            if (t.FieldWithTag((LT)a) == null) F.Add(new TiffFieldInfo((LT)a, -1, -1, TiffType.ASCII, FieldBit.Custom, true, false, "Tag" + a));
          if (t.FieldWithTag((LT)ByteTag) == null) F.Add(new TiffFieldInfo((LT)ByteTag, -3, -3, TiffType.BYTE, FieldBit.Custom, true, true, "Tag" + ByteTag));
          if (F.Count > 0) t.MergeFieldInfo(F.ToArray(), F.Count);
          Parent?.Invoke(t);
        });
        ExtenderSet = true;
      }
    }

    private class ErrorCatcher : TiffErrorHandler
    {
      public readonly List<string> Messages = new List<string>();
      public override void ErrorHandler(LibTiff tif, string method, string format, params object[] args) { Messages.Add(string.Format(format, args)); }
      public override void WarningHandler(LibTiff tif, string method, string format, params object[] args) { }
    }

    public static List<TiffDirectory> Read(byte[] Data, Action<string> Error)
    {
      SetExtender();
      ErrorCatcher E = new ErrorCatcher();
      LibTiff.SetErrorHandler(E);
      List<TiffDirectory> R = new List<TiffDirectory>();
      using (LibTiff T = LibTiff.ClientOpen("tiff", "r", new MemoryStream(Data), new TiffStream()))
      {
        if (T == null) throw new ImageLoadException("Not a TIFF image: " + string.Join("; ", E.Messages));
        do
        {
          TiffDirectory D = new TiffDirectory(ReadImage(T), TiffCompression.Default);
          // Only the five text tags and tag 41122 are copied into the directory's tags in this
          // stub, and every other tag in the file is dropped, unlike DotImage's TiffFile, whose
          // directories list the tags they read.
          foreach (int a in AsciiTags)
          {
            FieldValue[] v = T.GetField((LT)a);
            if (v != null && v.Length > 0 && T.FieldWithTag((LT)a).Type == TiffType.ASCII) D.Tags.Add(new TiffTag(a, v[0].ToString(), TiffTagDataType.Ascii));
          }
          FieldValue[] b = T.GetField((LT)ByteTag);
          if (b != null && b.Length > 1) D.Tags.Add(new TiffTag(ByteTag, b[1].GetBytes(), TiffTagDataType.Byte));
          R.Add(D);
        } while (T.ReadDirectory());
      }
      if (Error != null) foreach (string m in E.Messages) Error(m);
      return R;
    }

    private static AtalaImage ReadImage(LibTiff T)
    {
      int w = T.GetField(LT.IMAGEWIDTH)[0].ToInt(), h = T.GetField(LT.IMAGELENGTH)[0].ToInt();
      FieldValue[] f;
      int bits = (f = T.GetField(LT.BITSPERSAMPLE)) != null ? f[0].ToInt() : 1;
      int spp = (f = T.GetField(LT.SAMPLESPERPIXEL)) != null ? f[0].ToInt() : 1;
      Photometric ph = (f = T.GetField(LT.PHOTOMETRIC)) != null ? (Photometric)f[0].ToInt() : Photometric.MINISBLACK;
      if ((f = T.GetField(LT.PLANARCONFIG)) != null && (PlanarConfig)f[0].ToInt() != PlanarConfig.CONTIG)
        throw new ImageLoadException("TIFF with separate planes is not supported.");
      // This stub throws ImageLoadException for palette TIFFs and for any depth other than 1, 8 or
      // 16 bits per sample, unlike DotImage, which decodes indexed images such as 4 or 8 bit
      // palette TIFFs.
      if (!(bits == 8 || bits == 16 || (bits == 1 && spp == 1)) || ph == Photometric.PALETTE)
        throw new ImageLoadException("TIFF of " + bits + " bit " + ph + " pixels is not supported.");

      PixelFormat F = spp >= 3 ? (bits == 16 ? (spp == 4 ? PixelFormat.Pixel64bppBgra : PixelFormat.Pixel48bppBgr) : (spp == 4 ? PixelFormat.Pixel32bppBgra : PixelFormat.Pixel24bppBgr))
                              : bits == 16 ? PixelFormat.Pixel16bppGrayscale : bits == 8 ? PixelFormat.Pixel8bppGrayscale : PixelFormat.Pixel1bppIndexed;
      AtalaImage I = new AtalaImage(w, h, F);
      int n = AtalaImage.ChannelsOf(F), max = AtalaImage.MaxOf(F);
      byte[] Row = new byte[T.ScanlineSize()];
      for (int y = 0; y < h; y++)
      {
        T.ReadScanline(Row, y);
        for (int x = 0; x < w; x++)
        {
          Func<int, int> S = s => bits == 16 ? (Row[(x * spp + s) * 2] | Row[(x * spp + s) * 2 + 1] << 8)
                                  : bits == 8 ? Row[x * spp + s] : (Row[x >> 3] >> (7 - (x & 7))) & 1;
          int o = (y * w + x) * n;
          if (n == 1) { int v = S(0); I.Data[o] = (ushort)(ph == Photometric.MINISWHITE ? max - v : v); }
          else { I.Data[o] = (ushort)S(2); I.Data[o + 1] = (ushort)S(1); I.Data[o + 2] = (ushort)S(0); if (n == 4) I.Data[o + 3] = (ushort)(spp == 4 ? S(3) : max); }
        }
      }
      float rx = (f = T.GetField(LT.XRESOLUTION)) != null ? f[0].ToFloat() : 0, ry = (f = T.GetField(LT.YRESOLUTION)) != null ? f[0].ToFloat() : rx;
      ResUnit u = (f = T.GetField(LT.RESOLUTIONUNIT)) != null ? (ResUnit)f[0].ToInt() : ResUnit.INCH;
      I.Resolution = rx > 0 ? new Dpi(rx, ry, u == ResUnit.CENTIMETER ? ResolutionUnit.DotsPerCentimeter : u == ResUnit.NONE ? ResolutionUnit.Undefined : ResolutionUnit.DotsPerInch)
                            : new Dpi(0, 0, ResolutionUnit.Undefined);
      return I;
    }

    public static void Write(Stream Stream, TiffDirectory[] Directories) { Write(Stream, Directories, null); }

    public static void Write(Stream Stream, TiffDirectory[] Directories, Action<string> Error)
    {
      SetExtender();
      ErrorCatcher E = new ErrorCatcher();
      LibTiff.SetErrorHandler(E);
      MemoryStream M = new MemoryStream();
      using (LibTiff T = LibTiff.ClientOpen("tiff", "w", M, new TiffStream()))
      {
        foreach (TiffDirectory D in Directories)
        {
          AtalaImage I = D.Image;
          I.SyncShadow();
          int n = AtalaImage.ChannelsOf(I.PixelFormat), max = AtalaImage.MaxOf(I.PixelFormat);
          int bits = max == ushort.MaxValue ? 16 : max == 1 ? 1 : 8;
          int spp = n == 1 ? 1 : AtalaImage.HasAlpha(I.PixelFormat) ? 4 : 3;
          T.SetField(LT.IMAGEWIDTH, I.Width);
          T.SetField(LT.IMAGELENGTH, I.Height);
          T.SetField(LT.BITSPERSAMPLE, bits);
          T.SetField(LT.SAMPLESPERPIXEL, spp);
          T.SetField(LT.PHOTOMETRIC, spp == 1 ? Photometric.MINISBLACK : Photometric.RGB);
          T.SetField(LT.PLANARCONFIG, PlanarConfig.CONTIG);
          T.SetField(LT.ROWSPERSTRIP, Math.Max(1, 65536 / Math.Max(1, I.Width * spp * bits / 8)));
          if (spp == 4) T.SetField(LT.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
          T.SetField(LT.COMPRESSION, D.Compression == TiffCompression.NoCompression ? Compression.NONE : D.Compression == TiffCompression.Lzw ? Compression.LZW : Compression.DEFLATE);
          Dpi r = I.Resolution;
          if (r.X > 0 && r.Y > 0)
          {
            T.SetField(LT.XRESOLUTION, r.X);
            T.SetField(LT.YRESOLUTION, r.Y);
            T.SetField(LT.RESOLUTIONUNIT, r.Units == ResolutionUnit.DotsPerCentimeter ? ResUnit.CENTIMETER : r.Units == ResolutionUnit.Undefined ? ResUnit.NONE : ResUnit.INCH);
          }
          for (int i = 0; i < D.Tags.Count; i++)
          {
            TiffTag t = D.Tags[i];
            TiffFieldInfo fi = T.FieldWithTag((LT)t.Id);
            if (t.Type == TiffTagDataType.Ascii && fi != null && fi.Type == TiffType.ASCII)
              T.SetField((LT)t.Id, t.Data as string ?? string.Empty);
            else if (t.Type == TiffTagDataType.Byte && t.Data is byte[] && fi != null && fi.Type == TiffType.BYTE)
              T.SetField((LT)t.Id, ((byte[])t.Data).Length, t.Data);
            // else: a tag the TIFF library defines with another type (tag 345 is the numeric
            // YClipPathUnits) cannot carry this value and is left out; the text tags 335-355
            // only repeat the channel ranges that tag 41122 holds in full.
          }
          byte[] Row = new byte[T.ScanlineSize()];
          for (int y = 0; y < I.Height; y++)
          {
            Array.Clear(Row, 0, Row.Length);
            for (int x = 0; x < I.Width; x++)
            {
              int o = (y * I.Width + x) * n;
              Action<int, int> S = (s, v) =>
              {
                if (bits == 16) { Row[(x * spp + s) * 2] = (byte)(v & 0xff); Row[(x * spp + s) * 2 + 1] = (byte)(v >> 8); }
                else if (bits == 8) Row[x * spp + s] = (byte)v;
                else if (v != 0) Row[x >> 3] |= (byte)(0x80 >> (x & 7));
              };
              if (n == 1) S(0, I.Data[o]);
              else { S(0, I.Data[o + 2]); S(1, I.Data[o + 1]); S(2, I.Data[o]); if (spp == 4) S(3, I.Data[o + 3]); }
            }
            if (!T.WriteScanline(Row, y)) throw new IOException("TIFF row " + y + " not written: " + string.Join("; ", E.Messages));
          }
          T.WriteDirectory();
        }
      }
      // LibTiff closes its stream; the written bytes stay readable through ToArray
      byte[] Written = M.ToArray();
      Stream.Write(Written, 0, Written.Length);
    }
  }
}
