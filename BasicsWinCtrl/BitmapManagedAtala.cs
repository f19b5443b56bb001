/*
 * Keeps a 16-bit-per-channel Atalasoft image (48bpp BGR or 64bpp BGRA) together with an
 * ImageContext that holds per-channel names, ranges and units, resolution and frame. Every
 * replacement of the image goes through AtalaImage_set, which drops the cached pixel accessor,
 * checks resolution limits, converts or rejects the pixel format, stores the image and reconciles
 * resolution between image and context. BitmapFromFile decodes a file, builds a context from PNG
 * text chunks, TIFF tags or DICOM header tags, and then hands both to AtalaImage_set. BitmapToFile
 * writes PNG or TIFF with the context serialized into metadata, or a plain BMP. Serialization
 * stores the pixels as Deflate-compressed TIFF bytes. AccessLock and the Locked flag guard setting
 * and saving, and BitmapRow hands out row views over a PixelAccessor that stays cached until
 * BitmapRowRelease or the next image replacement.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;

using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Tiff;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.Metadata;
using Atalasoft.Imaging.Codec.Dicom;

using Basics;


namespace BasicsWinCtrl
{
    /// <summary>
    /// Description of BitmapManagedAtala.
    /// </summary>
    [LicenseProvider(typeof(BaseLicenseProvider))]

    public class BitmapManagedAtala
      : BasicsWinCtrl.BitmapManaged
    {
      #region Constraints

        private const int    ClassVersion = 0;
        private const uint   TagOrder = 0;

        /// <summary>
        /// Private TIFF tag under which TiffTagAddToColl stores the serialized ImageContext as a
        /// byte array and TiffTagCollFromFile reads it back; the tags below are stored as ASCII
        /// strings.
        /// </summary>
        private const int    TiffTagId = 41122;
        private const int    TiffTagIdTitle = 270;     // DocumentName
        private const int    TiffTagIdProgName = 305;  // Software
        private const int    TiffTagIdAuthor = 315;    // Artist
        /// <summary>
        /// The three scale tags receive each channel's range and SI unit as text, written by
        /// TiffTagAddToColl; TiffTagCollFromFile does not look them up.
        /// </summary>
        private const int    TiffTagIdScaleR = 335;
        private const int    TiffTagIdScaleG = 345;
        private const int    TiffTagIdScaleB = 355;

        /// <summary>
        /// PNG text chunk keywords: PngTagId carries the base64-serialized ImageContext, title and
        /// author are read back into Name and Origin, and the scale keys are only written by
        /// PngTagCollGet.
        /// </summary>
        private const string PngTagId = "FilmQA";
        private const string PngTagIdTitle = "EbtTitle";
        private const string PngTagIdProgName = "EbtProgName";
        private const string PngTagIdAuthor = "EbtAuthor";
        private const string PngTagIdScaleR = "EbtScaleR";
        private const string PngTagIdScaleG = "EbtScaleG";
        private const string PngTagIdScaleB = "EbtScaleB";

        // name value in case name is either missing or empty
        private const string NameNone = "N/A";
        /// <summary>
        /// Text for the TIFF Software tag: a fixed prefix followed by the full display name of the
        /// assembly that defines BitmapManaged.
        /// </summary>
        private static string ProgNameId
        { get { System.Reflection.Assembly A = typeof(BitmapManaged).Assembly;
                return("FilmQA Contoso Labs - " + A.FullName); } }



        // dicom protocol parsing requires the dicom tag definitions
        private      static DicomTagDefinition TagDef_PixelSpacing   = DicomTags.Tag("Pixel Spacing");
        /// <summary>
        /// Definitions are looked up once, when the type is initialized; BitmapFromFile uses the
        /// group and element ids of Pixel Spacing and matches parsed tags by the names of Pixel
        /// Data and Dose Grid Scaling.
        /// </summary>
        private      static DicomTagDefinition TagDef_DoseUnits      = DicomTags.Tag("Dose Units");
        private      static DicomTagDefinition TagDef_DoseScaling    = DicomTags.Tag("Dose Grid Scaling");
        private      static DicomTagDefinition TagDef_PixelData      = DicomTags.Tag("Pixel Data");

      #endregion


      #region Constructors/Destructors

        /// <summary>
        /// Registers the DICOM decoder so that the AtalaImage(fileName) constructor used in
        /// BitmapFromFile can decode .dcm files; it runs once, before any instance is created.
        /// </summary>
        static BitmapManagedAtala()
        {
          try
          {
            RegisteredDecoders.Decoders.Add(new DicomDecoder());
          }
          catch { /* most likely exception because of preexisting decoder */ }

        } /// constructor


        /// <summary>
        /// The file is loaded first and Name is set again afterwards, because BitmapFromFile can
        /// overwrite Name from a TIFF DocumentName tag or a PNG title chunk; the caller's name
        /// wins.
        /// </summary>
        public BitmapManagedAtala(String BitmapFileName, String Name)
          : this(Name)
        {
          BitmapFromFile(BitmapFileName);
          base.Name = Name;

        } /// constructor


        /// <summary>
        /// Chains to the bitmap constructor with no Uri and no Name, so the image is stored in its
        /// own pixel format without conversion.
        /// </summary>
        public BitmapManagedAtala(Atalasoft.Imaging.AtalaImage AtalaImage)
          : this(AtalaImage, null, null)
        {

        } /// constructor


        public BitmapManagedAtala(Atalasoft.Imaging.AtalaImage AtalaImage, Uri Uri)
          : this(AtalaImage, Uri, null)
        {

        } /// constructor


        /// <summary>
        /// Serializes AtalaImage_set and BitmapToFile; the Locked flag of the base class is raised
        /// while either of them runs.
        /// </summary>
        private object AccessLock = new object();

        // bitmap image is cached in Atala ctrl for viewing
        private Atalasoft.Imaging.AtalaImage AtalaImage_;
        /// <summary>
        /// Row accessor acquired lazily by BitmapRow; it points into the current image's pixel
        /// memory, so AtalaImage_set and BitmapRowRelease dispose it and set it to null.
        /// </summary>
        private Atalasoft.Imaging.Memory.PixelAccessor PixelAccessor;

        // default ctor - should be called by all other ctors
        protected BitmapManagedAtala()
        {
          // valid license is mandatory for this class
          if (LicenseManager.Validate(typeof(BitmapManagedAtala), this).LicenseKey.CompareTo(typeof(BitmapManagedAtala).GUID.ToString())!=0)
            throw new Exception("License for '" + GetType().FullName + "' was not granted.");

        } /// constructor


        // ctor
        public BitmapManagedAtala(String Name)
          : this()
        {
          base.Name = Name;

        } /// constructor


        // data ctor
        public BitmapManagedAtala(Size Size, PointF Resolution)
          : this()
        {
          // Dimensions are normalized with Abs before allocation; the new 48bpp BGR image carries
          // the requested resolution in dots per inch and still passes through the resolution
          // limits of AtalaImage_set.
          Size = Size.Abs();

          AtalaImage_set(new Atalasoft.Imaging.AtalaImage(Size.Width, Size.Height,
                                                          Atalasoft.Imaging.PixelFormat.Pixel48bppBgr)
          { Resolution = new Atalasoft.Imaging.Dpi(Resolution.X, Resolution.Y, Atalasoft.Imaging.ResolutionUnit.DotsPerInch) }
                      , null);

        } /// constructor


        // data ctor
        public BitmapManagedAtala(Size Size, PointF Resolution, Boolean EnforceARGB)
          : this()
        {
          Size = Size.Abs();

          // EnforceARGB picks 64bpp BGRA instead of 48bpp BGR; the cross-type constructor passes
          // true when the source has 8 bytes per pixel.
          AtalaImage_set(new Atalasoft.Imaging.AtalaImage(Size.Width, Size.Height, EnforceARGB ? Atalasoft.Imaging.PixelFormat.Pixel64bppBgra : Atalasoft.Imaging.PixelFormat.Pixel48bppBgr)
          { Resolution = new Atalasoft.Imaging.Dpi(Resolution.X, Resolution.Y, Atalasoft.Imaging.ResolutionUnit.DotsPerInch) }
                        , null);

        } /// constructor


        // bitmap ctor
        public BitmapManagedAtala(Atalasoft.Imaging.AtalaImage AtalaImage, Uri Uri, String Name)
          : base(Uri, Name)
        {
          // Passing true skips the pixel-format switch in AtalaImage_set, so any format is kept as
          // is, but the resolution limits are still checked.
          AtalaImage_set(AtalaImage, null, true);

        } /// constructor



        // copy ctor
        public BitmapManagedAtala(BitmapManagedAtala From)
          : base(From)
        {
          // valid license is mandatoty
          if (LicenseManager.Validate(typeof(BitmapManagedAtala), this).LicenseKey.CompareTo(typeof(BitmapManagedAtala).GUID.ToString()) != 0)
            throw new Exception("License for '" + GetType().FullName + "' was not granted.");

          // Only a source that holds an image gets one here: a non-empty image is cloned, while an
          // empty-size image is replaced by a fresh 0x0 48bpp image.
          if (From.AtalaImage_ != null)
            AtalaImage_ = From.AtalaImage_ != null && !From.AtalaImage_.Size.IsEmpty ? From.AtalaImage_.CloneSmart() : new Atalasoft.Imaging.AtalaImage(0, 0, Atalasoft.Imaging.PixelFormat.Pixel48bppBgr);

        } /// constructor



        // cross type copy ctor - 8/16bpp => 16bpp, 24bpp => 48bpp
        public BitmapManagedAtala(IBitmap64 From, ImageContext ImageContext) : this(From.Size, From.Resolution, From.BytesPerPixel == 8)
        {
          // traps uninitialized image context object => newed bitmap info, pull size and resolution from bitmap
          if (ImageContext == null)
            ImageContext = new ImageContext() { ImageInfo = new ImageInfo(From.Size, System.Drawing.Imaging.PixelFormat.Format48bppRgb) { Resolution = From.Resolution } };

          // A context whose frame has zero area is given the full bitmap rectangle, for example
          // (0, 0, 640, 480) for a 640x480 source, so that the size check below can pass.
          if (ImageContext.ImageInfo.Frame.Size.Area() == 0 && From.Size.Area() > 0)
            ImageContext.ImageInfo.Frame = From.Size.ToRectangle();

          // The context is assigned before the consistency checks, so it stays in place even when
          // one of them throws.
          this.ImageContext = ImageContext;

          // check consistency
          if (ImageContext.ImageInfo.Resolution != From.Resolution)
            throw new Exception("BitmapManagedAtala.ctor: Resolution mixmatch, ImageContext.ImageInfo.Resolution = " + ImageContext.ImageInfo.Resolution.ToString() + ", (bitmap) From.Resolution = " + From.Resolution.ToString() + ".");

          // Sizes are compared after Abs on both sides, so a frame stored with negative extents
          // still matches the bitmap.
          if (ImageContext.ImageInfo.Frame.Size.Abs() != From.Size.Abs())
            throw new Exception("BitmapManagedAtala.ctor: Size mixmatch, ImageContext.ImageInfo.Frame.Size = " + ImageContext.ImageInfo.Frame.Size.ToString() + ", (bitmap) From.Size = " + From.Size.ToString() + ".");

          // The image was allocated in the chained constructor with the source size and
          // resolution; the pixel transfer is left to the Bitmap64 setter of the base class.
          Bitmap64 = From;
        } /// constructor


        // bitmap translation ctor
        public BitmapManagedAtala(Image From)
          : this(From.Size, new PointF(From.HorizontalResolution, From.VerticalResolution))
        {
          // The System.Drawing image is drawn at the origin onto the freshly allocated 48bpp
          // image, which already has the source's size and resolution; the Graphics is disposed
          // before the constructor returns.
          Graphics GraphicsAtala = AtalaImage.GetGraphics();
          GraphicsAtala.DrawImage(From, 0, 0);
          GraphicsAtala.Dispose();

        } /// constructor

      #endregion


      #region Serialization

        /// <summary>
        /// Key layout for a prefix such as "Bmp": "Bmp_1" holds the int[1] layout marker, "Bmp_1a"
        /// the TIFF bytes, "Bmp_1b" the pixel format as int, "Bmp_2" the ImageContext, and the base
        /// class writes under "Bmp_0".
        /// </summary>
        public override void GetObjectData(String prefix, ISerializationInfo info, IStreamingContext context)
        {
          prefix += "_";

          // serialize image data
          Byte[] AtalaImageData = null;
          // Default format recorded when no image exists; in that case the data stays null, while
          // an image of zero area gives an empty byte array.
          Atalasoft.Imaging.PixelFormat AtalaPixelFormat = Atalasoft.Imaging.PixelFormat.Pixel48bppBgr;
          if (AtalaImage_ != null)
          {
            AtalaPixelFormat = AtalaImage_.PixelFormat;
            if (AtalaImage_.Height*AtalaImage_.Width>0)
            {
              // Capacity of area times 8 bytes matches uncompressed 64bpp pixels; the stream grows
              // if needed, and only its written content is kept by ToArray.
              MemoryStream MemoryStream = new MemoryStream(AtalaImage_.Height*AtalaImage_.Width*8);
              MemoryStream.Position = 0;
              TiffEncoder TiffEncoder = new TiffEncoder();
              TiffEncoder.Compression = TiffCompression.Deflate;
              AtalaImage_.Save(MemoryStream, TiffEncoder, null);
              AtalaImageData = MemoryStream.ToArray();
            }
            else
              AtalaImageData = new Byte[0];
          }

          // SetObjectData tells layouts apart by the type of this value: an int[] means the TIFF
          // layout with the "a" and "b" keys, while plain bytes under this key are read directly.
          info.AddValue(prefix + 1.ToString()     , new int[1]); // serialize as tiff compressed => upward compatible with future evolution of compression method
          info.AddValue(prefix + 1.ToString() + "a", AtalaImageData);
          info.AddValue(prefix + 1.ToString() + "b", (int)AtalaPixelFormat);
          info.AddValue(prefix + 2.ToString()     , ImageContext);
          base.GetObjectData(prefix + 0.ToString(), info, context);

        } /// method


        /// <summary>
        /// Reads the keys written by GetObjectData; the current image is disposed first, and the
        /// restored image is assigned directly instead of through AtalaImage_set, so no resolution
        /// or pixel format checks run.
        /// </summary>
        public override void SetObjectData(String prefix, ISerializationInfo info, IStreamingContext context)
        {
          prefix += "_";

          if (AtalaImage_ != null)
            AtalaImage_.Dispose();
          AtalaImage_ = null;

          // version 0 of serialized data
          Object AtalaImageDataObject = info.GetValue(prefix + 1.ToString(), typeof(Object));
          Int32 Size = 0;
          Byte[] AtalaImageData = null;
          Atalasoft.Imaging.PixelFormat AtalaPixelFormat = Atalasoft.Imaging.PixelFormat.Pixel48bppBgr;
          if (AtalaImageDataObject is int[])
          {
            Size = (AtalaImageDataObject as int[])[0];
            AtalaImageData = info.GetValue(prefix + 1.ToString() + "a", typeof(Byte[])) as Byte[];
            AtalaPixelFormat = (Atalasoft.Imaging.PixelFormat) info.GetInt32(prefix + 1.ToString() + "b");
          }
          else
            AtalaImageData = AtalaImageDataObject as Byte[];

          if (AtalaImageData != null)
          {
            // Empty data restores a 0x0 48bpp image, null data leaves no image, and any other data
            // is decoded as a TIFF stream by the registered decoders.
            if (AtalaImageData.Length == 0)
              AtalaImage_ = new Atalasoft.Imaging.AtalaImage(0, 0, Atalasoft.Imaging.PixelFormat.Pixel48bppBgr);
            else
            {
              MemoryStream MemoryStream = new MemoryStream(AtalaImageData);
              MemoryStream.Position = 0;
              AtalaImage_ = new Atalasoft.Imaging.AtalaImage(MemoryStream);
            }
          }
          // The context stored under prefix_2 replaces the current one, whatever happened with the
          // image data.
          ImageContext = info.GetValue(prefix + 2.ToString(), typeof(BasicsWinCtrl.ImageContext)) as ImageContext;
          base.SetObjectData(prefix + 0.ToString(), info, context);

        } /// method

      #endregion


      #region Properties - Bitmap

        // data members
        public override Bitmap Bitmap                        { get { if (AtalaImage_==null || AtalaImage_.Size.IsEmpty) return(null);
                                                                else
                                                                { Bitmap Bitmap = AtalaImage_.GetChangedPixelFormat(Atalasoft.Imaging.PixelFormat.Pixel24bppBgr).ToBitmap();
                                                                  // Each get builds a new 24bpp Bitmap converted from
                                                                  // the 16-bit data and tags it with "Name - Origin";
                                                                  // the caller gets a separate object on every call.
                                                                  Bitmap.Tag = Name + " - " + Origin;
                                                                  return(Bitmap); }
                                                              }
                                                     // Writes are ignored, so the image can only be
                                                     // replaced through AtalaImage_set, which itself
                                                     // resets the base Bitmap.
                                                     protected set { } }

        // atala image access
        public  Atalasoft.Imaging.AtalaImage AtalaImage      { get { return this.AtalaImage_; } }
        /// <summary>
        /// Short form that keeps the pixel-format checks active.
        /// </summary>
        protected void AtalaImage_set(Atalasoft.Imaging.AtalaImage AtalaImage, ImageContext ImageContext)
        { AtalaImage_set(AtalaImage, ImageContext, false); }
        /// <summary>
        /// Rejected images do not throw from this method: ExceptionRequest is called and both the
        /// image and the context are set to null, so the stored image becomes null and a fresh
        /// context is built. PixelFormatLoadable_Ignore true keeps any pixel format, while the
        /// resolution limits still apply unless LoadRestrictionsSuspend is set.
        /// </summary>
        protected void AtalaImage_set(Atalasoft.Imaging.AtalaImage AtalaImage, ImageContext ImageContext, Boolean PixelFormatLoadable_Ignore)
        {
          // This check is made before taking AccessLock; while Locked is raised the call returns
          // at once and the passed image is not stored.
          if (Locked)
            return; // wait for current lock to be released

          lock (AccessLock)
          {
            try
            {
              Locked = true;

              // flush accessor
              if (PixelAccessor != null)
              {
                // The accessor refers to the outgoing image's pixel memory, so it is released
                // before the image is swapped; errors on dispose are ignored.
                try { PixelAccessor.Dispose(); }
                catch { }
                PixelAccessor = null;
              }

              // resolution restrictions check:
              if (AtalaImage != null)
              {
                // With known units the resolution is converted to dots per inch; with undefined
                // units the raw X and Y values are taken as they are.
                PointF Dpi = AtalaImage.Resolution.Units != Atalasoft.Imaging.ResolutionUnit.Undefined ? AtalaImage.Resolution.ToPointDpi() : new PointF (AtalaImage.Resolution.X.ToFloat(), AtalaImage.Resolution.Y.ToFloat());

                //    resolution checks: min
                if (!LoadRestrictionsSuspend)
                {
                  // Both axes are tested against the limits; for example, with a minimum of (50,
                  // 50) an image at 72x30 dpi fails on Y and is rejected.
                  if (Dpi.X < ResolutionDpiMinLoadable.X || Dpi.Y < ResolutionDpiMinLoadable.Y)
                  {
                    ExceptionRequest("BitmapManagedAtala.AtalaImage_set: Image resolution = " + ImageToolBase.ToStringConverter_Resolution(Dpi) + " below allowed minimim = " + ImageToolBase.ToStringConverter_Resolution(ResolutionDpiMinLoadable) + ".");
                    ImageContext = null;
                    AtalaImage = null;
                  }
                  //    resolution checks: max
                  else if (Dpi.X > ResolutionDpiMaxLoadable.X || Dpi.Y > ResolutionDpiMaxLoadable.Y)
                  {
                    ExceptionRequest("BitmapManagedAtala.AtalaImage_set: Image resolution = " + ImageToolBase.ToStringConverter_Resolution(Dpi) + " above allowed maximim = " + ImageToolBase.ToStringConverter_Resolution(ResolutionDpiMaxLoadable) + ".");
                    ImageContext = null;
                    AtalaImage = null;
                  }
                }
              }


              // Formats that are kept pass untouched, 32bpp formats are always widened to 48bpp
              // BGR, and 24bpp, 16bpp gray and 8bpp gray are widened only when their
              // PixelFormatLoadable flag is set.
              if (AtalaImage != null && !PixelFormatLoadable_Ignore)
              {
                switch (AtalaImage.PixelFormat)
                {
                  // pixel format 48bppRGB (16bpp x3) and 64bppARGB (16bpp w/Alpha): supported as is
                  case Atalasoft.Imaging.PixelFormat.Pixel48bppBgr:
                  case Atalasoft.Imaging.PixelFormat.Pixel64bppBgra:  break;

                  // pixel format 32bppRGB / 32bppARGB gets aut0matically converted to 48bppRGB
                  case Atalasoft.Imaging.PixelFormat.Pixel32bppBgr:
                  // The alpha channel of 32bpp BGRA is not kept, because the target format is
                  // 48bpp BGR.
                  case Atalasoft.Imaging.PixelFormat.Pixel32bppBgra:  AtalaImage = AtalaImage.GetChangedPixelFormat(Atalasoft.Imaging.PixelFormat.Pixel48bppBgr); break;

                  // pixel format  24bppRGB gets aut0matically converted to 48bppRGB
                  case Atalasoft.Imaging.PixelFormat.Pixel24bppBgr:       if (PixelFormatLoadable_24bppRgb) AtalaImage = AtalaImage.GetChangedPixelFormat(Atalasoft.Imaging.PixelFormat.Pixel48bppBgr); else goto default; break;

                  // pixel format 16bppGray gets aut0matically converted to 48bppRGB
                  case Atalasoft.Imaging.PixelFormat.Pixel16bppGrayscale: if (PixelFormatLoadable_16bppGray) AtalaImage = AtalaImage.GetChangedPixelFormat(Atalasoft.Imaging.PixelFormat.Pixel48bppBgr); else goto  default; break;

                  // pixel format 8bppGrey gets aut0matically converted to 48bppRGB
                  case Atalasoft.Imaging.PixelFormat.Pixel8bppGrayscale:  if (PixelFormatLoadable_8bppGray) AtalaImage = AtalaImage.GetChangedPixelFormat(Atalasoft.Imaging.PixelFormat.Pixel48bppBgr);              else goto  default; break;

                  // bitonal and unhandled image formats
                  case Atalasoft.Imaging.PixelFormat.Pixel1bppIndexed:
                  // 1bpp, any format not listed, and any 24/16/8bpp format whose flag is off all
                  // land here; for example, an 8bpp gray image with PixelFormatLoadable_8bppGray
                  // false is reported as not supported and dropped.
                  default:                         ExceptionRequest("BitmapManagedAtala.AtalaImage_set: Pixel format '" + AtalaImage.PixelFormat.ToString() + "' not supported.");
                                                   ImageContext = null;
                                                   AtalaImage = null;
                                                   break;
                }
              }


              // push to data fields
              AtalaImage_ = AtalaImage;

              // imagecontext: decorate taking into account stored (tif or png) values
              if (ImageContext == null)
              {
                // Without a context a new one is built for this object, and its resolution is
                // taken from the image's raw X and Y values.
                ImageContext = new ImageContext(this);
                if (AtalaImage_ != null)
                  ImageContext.ImageInfo.Resolution = new PointF((Single) AtalaImage_.Resolution.X, (Single) AtalaImage_.Resolution.Y);
              }

              else if (ImageContext.ImageInfo != null && AtalaImage_ != null)
              {
                // A non-empty context resolution overrides the image's: a context at (300, 300)
                // with an image at 72 dpi leaves the image at 300 dpi.
                if (!ImageContext.ImageInfo.Resolution.IsEmpty)
                  AtalaImage_.Resolution = new Atalasoft.Imaging.Dpi(ImageContext.ImageInfo.Resolution.X, ImageContext.ImageInfo.Resolution.Y, Atalasoft.Imaging.ResolutionUnit.DotsPerInch);
              }

              this.ImageContext = ImageContext;

              // Set on every pass that reaches this point, including one that stored a null image
              // after rejection.
              DataChanged = true;

              Locked = false;
              base.Bitmap = null;
            }
            catch (Exception f)
            {
              // Exceptions from any step are reported together with the caught exception; the
              // finally block clears Locked on both paths.
              ExceptionRequest("BitmapManaged.get_Bitmap64: Exception accessing bitmap '" + Name + "'.", f);
            }
            finally
            {
              Locked = false;
            }
          }

        } /// method


        // access functions
        public override Size Size                            { get { if (AtalaImage_ == null) return Size.Empty; else return AtalaImage_.Size; } }
        /// <summary>
        /// With no image, -1 cast to PixelFormat is returned, a value outside the defined formats,
        /// which callers can test for.
        /// </summary>
        public override System.Drawing.Imaging.PixelFormat PixelFormat { get { if (AtalaImage_ == null) return(System.Drawing.Imaging.PixelFormat) (-1); else return AtalaImage_.PixelFormat.ToPixelFormat(); } }


        // bitmap information
        public override ImageInfo ImageInfoFromBitmapData()
        {
          // With no image an empty ImageInfo is returned; otherwise resolution follows the same
          // unit rule as AtalaImage_set and the frame covers the full image from the origin.
          ImageInfo ImageInfo = new ImageInfo();
          if (AtalaImage_ != null)
          {
            ImageInfo.Resolution  = AtalaImage.Resolution.Units != Atalasoft.Imaging.ResolutionUnit.Undefined ? AtalaImage.Resolution.ToPointDpi() : new PointF (AtalaImage.Resolution.X.ToFloat(), AtalaImage.Resolution.Y.ToFloat());
            ImageInfo.PixelFormat = AtalaImage_.PixelFormat.ToPixelFormat();
            ImageInfo.Frame       = new Rectangle(new Point(), AtalaImage_.Size);
          }
          return(ImageInfo);
        }

      #endregion


      #region Methods - Bitmap-related

        /// <summary>
        /// An image of this type is cloned and installed together with the source's context; any
        /// other type is encoded as BMP through its Bitmap property into memory and decoded again,
        /// so a fresh context is built.
        /// </summary>
        public override void CopyFrom(BitmapManaged BitmapManaged)
        {
          if (BitmapManaged is BitmapManagedAtala)
          {
            AtalaImage_set((BitmapManaged as BitmapManagedAtala).AtalaImage_.Clone() as Atalasoft.Imaging.AtalaImage, BitmapManaged.ImageContext);
          }
          else
          {
            MemoryStream StreamNew = new MemoryStream();
            StreamNew.Position = 0;
            BitmapManaged.Bitmap.Save(StreamNew, System.Drawing.Imaging.ImageFormat.Bmp);
            StreamNew.Position = 0;
            AtalaImage_set(new Atalasoft.Imaging.AtalaImage(StreamNew), null);
            StreamNew.Dispose();
          }

          // copy frames
          Frames    = (~BitmapManaged.Frames   ).CloneArray();
          Fiducials = (~BitmapManaged.Fiducials).CloneArray();

        } /// method


        /// <summary>
        /// Returns true only when the base accepts the source and the source is of this type: the
        /// image reference is moved, not cloned, because the source's image is set to null through
        /// AtalaImage_set, which does not dispose it, and this object then installs it.
        /// </summary>
        public override Boolean AssignFrom(BitmapManaged BitmapManaged)
        {
          if (!base.AssignFrom(BitmapManaged))
            return(false);

          else if (BitmapManaged is BitmapManagedAtala)
          {
            // capture data
            ImageContext ImageContext = null;
            // The context is cloned and the Uri rebuilt from the source's absolute or file path
            // before the source is emptied.
            if (BitmapManaged.ImageContext != null)
              ImageContext = BitmapManaged.ImageContext.Clone() as ImageContext;
            if (BitmapManaged.Uri != null)
              Uri = new Uri(BitmapManaged.Uri.AbsoluteOrFilePath());
            Atalasoft.Imaging.AtalaImage AtalaImage = (BitmapManaged as BitmapManagedAtala).AtalaImage;
            var FramesReadOnly    = ~BitmapManaged.Frames;
            var FiducialsReadOnly = ~BitmapManaged.Fiducials;

            // release members
            (BitmapManaged as BitmapManagedAtala).AtalaImage_set(null, null);
            BitmapManaged.Frames = null; // no longer needed

            // restore data
            AtalaImage_set(AtalaImage, ImageContext);
            return(true);
          }

          // both non-empty, copy associated bitmap
          if (BitmapManaged.IsNotNullOrEmpty())
          {
            // A non-empty source of another type is copied, yet false is still returned, the same
            // as for the clearing path below.
            CopyFrom(BitmapManaged);
            return(false);
          }
          
          // clear
          BitmapClear();
          return(false);

        } /// method


        /// <summary>
        /// The image is disposed only when the object is not ReadOnly; base.BitmapClear runs in
        /// both cases.
        /// </summary>
        public override void BitmapClear()
        {
          if (!ReadOnly)
          {
            if (AtalaImage_ != null)
            {
              AtalaImage_.Dispose();
              AtalaImage_ = null;
            }
          }
          else
            ExceptionReadOnly("BitmapClear");

          base.BitmapClear();

        } /// method

        #region Bitmap File Read

        /// <summary>
        /// A ReadOnly object reports and returns without touching the file.
        /// </summary>
        public override void BitmapFromFile(String BitmapFileName)
        {
          if (ReadOnly)
          {
            ExceptionReadOnly("BitmapFromFile");
            return;
          }

          // Origin is cleared first so that a TIFF Artist tag or PNG author chunk can set it; if
          // none does, Origin_Default is applied. The Uri is set to the full path only after
          // decoding and tag parsing, and AtalaImage_set runs last.
          try
          {
            // interframe data erased => asume origin = patient and private information
            Origin = String.Empty;

            // parse tags
            String Suffix = Path.GetExtension(BitmapFileName);

            // Decoding happens before tag parsing, so the TIFF branch can compare a stored frame
            // with the decoded size; .dcm decoding relies on the decoder registered in the static
            // constructor.
            Atalasoft.Imaging.AtalaImage AtalaImageNew = new Atalasoft.Imaging.AtalaImage(BitmapFileName);
            
            // The DICOM branch writes into ImageInfo fields of an existing context, so it starts
            // from the current ImageContext; the other formats start with none.
            ImageContext ImageContextNew = Suffix.ToLower() == ".dcm" ? ImageContext : null;

            switch (Suffix.ToLower())
            {

              // A failure while reading PNG chunks is reported and ignored, and the null context
              // makes AtalaImage_set build a default one.
              case ".png":  try { ImageContextNew = PngTagCollFromFile (BitmapFileName); }
                            catch (Exception f)
                            { ExceptionRequest("BitmapManagedAtala.BitmapFromFile.png: Exception parsing png tags. Exception ignored.", f);
                              ImageContextNew = null; }
                            break;

              case ".tif":
              // The decoded size is passed along so that a stored context whose frame no longer
              // matches the pixels is discarded.
              case ".tiff": try { ImageContextNew = TiffTagCollFromFile(BitmapFileName, AtalaImageNew.Size); }
                            catch (Exception f)
                            { ExceptionRequest("BitmapManagedAtala.BitmapFromFile.tif: Exception parsing tif tags. Exception ignored.", f);
                              ImageContextNew = null; }
                            break;

              // The file is opened a second time as a read-only, read-shared stream for header
              // parsing; the stream and parser are disposed in finally.
              case ".dcm":  var StreamDicom = File.Open(BitmapFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                            var DicomHeaderParser   = new Atalasoft.Imaging.Codec.Dicom.DicomHeaderParser(StreamDicom);
                            // Any exception in this block is reported and BitmapFromFile returns,
                            // leaving the current image and Uri unchanged.
                            try
                            {
                              // dicom DoseUnitRange equals (0.0f, DoseScaling * DoseMap maximum)
                              double px_dmm   = 1 / DicomHeaderParser.GetDouble(TagDef_PixelSpacing.GroupId, 0, TagDef_PixelSpacing.ElementId, 0);
                              // The px/mm value is passed through the Basics unit table entry
                              // "dpmm", and the result becomes the image resolution for both axes.
                              double DpmmX    = Basics.Unit.Resolution["dpmm"].ToSI(px_dmm);
                              AtalaImageNew.Resolution = new Atalasoft.Imaging.Dpi(DpmmX, DpmmX, Atalasoft.Imaging.ResolutionUnit.DotsPerInch); // dominating resolution, dpmm

                              // default empty attributes
                              IUnitId       DoseUnitId    = UnitId.Reduced;
                              IRangeScalar  DoseUnitRange = RangeScalar.Zero2One;
                              String        DoseUnitNameSuffix = "Relative dose map ", DoseUnitNamePrefix = String.Empty;

                              // dicom image or dose map tags
                              IDicom DicomAccessor = Dicom.Accessor;
                              // All available tags are parsed from the stream, and the two tags
                              // needed are picked out by their definition names.
                              var Tags      = DicomAccessor.ParseTags(StreamDicom, DicomAccessor.ParseTagsAvailable(StreamDicom));
                              var TagPixel  = Tags.First(dtdx=>dtdx.Name == TagDef_PixelData   .Name);
                              var TagDose   = Tags.First(dtdx=>dtdx.Name == TagDef_DoseScaling .Name);

                              if (TagPixel != null && TagDose != null)
                              {
                                // Each value is read from Data when it is a Double and otherwise
                                // parsed from its string form.
                                Double PixelData   = TagPixel.Data is Double ? Convert.ToDouble(TagPixel.Data) : Double.Parse(TagPixel.strData);
                                Double DoseData    = TagDose .Data is Double ? Convert.ToDouble(TagDose .Data) : Double.Parse(TagDose .strData);
                                // dose map: units in Gy specified for maximum range out of dose map
                                DoseUnitId         = UnitId.RadiationAbsorbedDose;
                                DoseUnitNameSuffix = "Dose map ";
                                // The upper bound of the range is scaling × pixel value ×
                                // ColorChannelMax; for example, a scaling of 0.0001 and a pixel
                                // value of 1 give 0.0001 × ColorChannelMax.
                                DoseUnitRange      = new RangeScalar(0, DoseData * PixelData * Color64.ColorChannelMax);
                              }
                              // dicom image: implicitly unitary range
                              else
                              {
                                DoseUnitId         = UnitId.ColorChannel;
                                DoseUnitNameSuffix = "Dicom image ";
                                DoseUnitRange      = RangeScalar.Zero2One;
                              }

                              // assign range to dicom grey channel
                              if (AtalaImageNew.PixelFormat == Atalasoft.Imaging.PixelFormat.Pixel16bppGrayscale)
                                AtalaImageNew = AtalaImageNew.GetChangedPixelFormat(Atalasoft.Imaging.PixelFormat.Pixel48bppBgr);

                              // R, G and B get the same name, unit and range, each range cloned so
                              // that channels do not share one instance; a dose map channel is
                              // named "Dose map " followed by the channel's display name.
                              if (AtalaImageNew.PixelFormat == Atalasoft.Imaging.PixelFormat.Pixel48bppBgr)
                              {
                                ColorChannel[] ColorChannelIndex = new ColorChannel[] { ColorChannel.R, ColorChannel.G, ColorChannel.B };
                                ImageContextNew.ImageInfo.Name       = new ArrayOfAnyType<ColorChannel, String>
                                                                           (ColorChannelIndex, ColorChannelIndex.Convert<ColorChannel, String>(ccx => DoseUnitNameSuffix + ccx.DisplayName() + DoseUnitNamePrefix) );
                                ImageContextNew.ImageInfo.Range      = new ArrayOfAnyType<ColorChannel, IRangeScalar>
                                                                           (ColorChannelIndex, ColorChannelIndex.Convert<ColorChannel, IRangeScalar>(ccx => DoseUnitRange                                                  .CloneSmart()) );
                                ImageContextNew.ImageInfo.UnitId     = new ArrayOfAnyType<ColorChannel, IUnitId>
                                                                           (ColorChannelIndex, ColorChannelIndex.Convert<ColorChannel, IUnitId >(ccx => DoseUnitId                                                       ) );
                                // The same px/mm value goes into the context resolution, which
                                // AtalaImage_set later writes back onto the image.
                                ImageContextNew.ImageInfo.Resolution = new PointF((Single)DpmmX, (Single)DpmmX);
                                ImageContextNew.ImageInfo.PixelFormat = AtalaImageNew.PixelFormat.ToPixelFormat();
                                ImageContextNew.ImageInfo.Frame       = new Rectangle(new Point(), AtalaImageNew.Size);
                              }
                            }
                            catch (Exception f) { ExceptionRequest(GetType().Name + ".DicomDataFromFile: Exception parsing dicom stream.", f); return; }
                            finally { if (StreamDicom != null) StreamDicom.Dispose(); if (DicomHeaderParser != null) DicomHeaderParser.Dispose(); }

                            break;
            }


            // successfully loaded: capture uri
            Uri = new Uri(Path.GetFullPath(BitmapFileName));

            // wrap with file save time
            DateTime FileSaveTime = DateTime.Now;

            // wrap with default origin
            if (this.Origin.IsNullOrTrimmedEmpty())
              this.Origin = ObjectBase.Origin_Default;

            // update data content
            AtalaImage_set(AtalaImageNew, ImageContextNew);
          }
          catch (Exception f)
          {
            // Failures here, including a file that cannot be decoded, are reported and leave the
            // current image unchanged.
            ExceptionRequest("BitmapManagedAtala.BitmapFromFile: Exception reading file data from '" + BitmapFileName + "'.", f);
          }

        } /// method


        // tiff-tag application methods:
        private ImageContext TiffTagCollFromFile(String TiffFileName, System.Drawing.Size ImageSize)
        { return(TiffTagCollFromFile(TiffFileName, ImageSize, 0) ); }
        /// <summary>
        /// Reads only the directory at ImageIndex. The context is null when the private tag is
        /// missing, has a type other than Byte, or holds a frame whose size differs from ImageSize,
        /// and the caller then gets a fresh context. Name and Origin are set from DocumentName and
        /// Artist when they hold text.
        /// </summary>
        private ImageContext TiffTagCollFromFile(String TiffFileName, System.Drawing.Size ImageSize, int ImageIndex)
        {
          if (!File.Exists(TiffFileName))
          {
            ExceptionRequest("BitmapManagedAtala.TiffTagCollFromFile: File not found, '" + TiffFileName + "'.");
            return(null);
          }

          ImageContext ImageContext = null;


          // Create a TiffFile object.
          TiffFile TiffFile = new TiffFile();
          // Codec errors during reading are reported through this handler rather than returned.
          TiffFile.CodecError += (object sender, CodecErrorEventArgs e) => { ExceptionRequest("Tiff file codec error accessing '" + TiffFileName + "'. \n" + e.Description); };

          // Create a FileStream object that points to the Tiff file.
          System.IO.FileStream FileStream = new System.IO.FileStream(TiffFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

          try
          {
            TiffFile.Read(FileStream);
            TiffTagCollection TiffTagColl = TiffFile.Images[ImageIndex].Tags;

            TiffTag TiffTag = TiffTagColl.LookupTag(TiffTagId);
            if (TiffTag == null) 
              ImageContext = null; // newed in next segment
            
            else if (TiffTag.Type == TiffTagDataType.Byte)
            // expecting tiff tag type to be byte array ([ImageContext]) encoded as tiff tag type byte
            {
              Byte[] Data = TiffTag.Data as Byte[];
              // The stored bytes are deserialized back into an ImageContext by the same serializer
              // TiffTagAddToColl uses for writing.
              ImageContext = RecurSerializable.DeserializeFromMem(Data) as ImageContext;
              
              // handles potential image source change outside of application
              if (ImageContext.ImageInfo.Frame.Size.Abs() != ImageSize.Abs())
              {
                // The pixels changed outside the program, so the stored context no longer matches
                // them and is dropped.
                ImageContext = null;
              }
            }
            else // should not happen
              ExceptionRequest("BitmapManagedAtala.TiffTagCollSet: '" + this + "' tiff tag is of type '" + TiffTag.Type.ToString() + "', expected is 'byte'.");


            // replicate name from tiff tag; or use one in registers
            String TagString = TiffTagStringGetFromColl(TiffTagColl, TiffTagIdTitle); // DocumentName

            // Line breaks are flattened: "Plan A\r\nfield 2" becomes "Plan A field 2".
            if (!TagString.IsNullOrTrimmedEmpty())
              Name = TagString.Replace("\n", " ").Replace("\r", "").Trim();


            // replicate origin from tiff tag; or use one in registers
            TagString = TiffTagStringGetFromColl(TiffTagColl, TiffTagIdAuthor);  // Author, or Origin, or CreatedBy, or Creator, or...

            if (!TagString.IsNullOrTrimmedEmpty())
              Origin = TagString;

            return(ImageContext);
          }
          catch (Exception f)
          {
            ExceptionRequest(GetType().Name + ".TiffTagCollFromFile: Tiff file tag exception accessing '" + TiffFileName + "'.", f);
            return(null);
          }
          finally
          {
            // The stream opened above is closed on every path, including the early returns in try
            // and catch.
            FileStream.Close();
          }
        } /// method


        /// <summary>
        /// A missing tag yields String.Empty, and a tag whose data is not a string yields null;
        /// callers test for both with IsNullOrTrimmedEmpty.
        /// </summary>
        private String TiffTagStringGetFromColl(TiffTagCollection TiffTagColl, int TagId)
        {
          try
          {
            TiffTag TiffTag = TiffTagColl.LookupTag(TagId);
            if (TiffTag != null) 
              return(TiffTag.Data as String);
          }
          catch (Exception f)
          { ExceptionRequest("BitmapManagedAtala.TiffTagStringGetFromColl: Exception accessing tiff tag '" + TagId.ToString() + "' of '" + this + "'.", f); }

          return(String.Empty);
        }


        /// <summary>
        /// Writes Software, DocumentName and Artist, using NameNone or Origin_Default for null
        /// values. The serialized context and the three scale strings are written only when
        /// ImageInfo is valid, and an existing private tag is removed first so it appears once.
        /// </summary>
        private void TiffTagAddToColl(TiffTagCollection TiffTagColl)
        {
          TiffTagStringAddToColl(TiffTagColl, TiffTagIdProgName, ProgNameId);

          TiffTagStringAddToColl(TiffTagColl, TiffTagIdTitle, Name != null ? Name : NameNone);

          TiffTagStringAddToColl(TiffTagColl, TiffTagIdAuthor, this.Origin != null ? this.Origin : ObjectBase.Origin_Default);
              
          try
          {
            if (ImageContext.ImageInfo.IsNotNullAndValid())
            {
              TiffTag TiffTag = TiffTagColl.LookupTag(TiffTagId);

              if (TiffTag != null)
                TiffTagColl.Remove(TiffTag);
              // serialized image context stored as byte tag
              TiffTagColl.Add(new TiffTag(TiffTagId, RecurSerializable.SerializeToMem(ImageContext), TiffTagDataType.Byte));

              ArrayOfAnyType<ColorChannel, IRangeScalar> R = ImageContext.ImageInfo.Range;
              ArrayOfAnyType<ColorChannel, IUnitId     > U = ImageContext.ImageInfo.UnitId;

              TiffTagStringAddToColl(TiffTagColl, TiffTagIdScaleR, ToStringConverter_Range(R[ColorChannel.R], U[ColorChannel.R].SI));
              TiffTagStringAddToColl(TiffTagColl, TiffTagIdScaleG, ToStringConverter_Range(R[ColorChannel.G], U[ColorChannel.G].SI));
              TiffTagStringAddToColl(TiffTagColl, TiffTagIdScaleB, ToStringConverter_Range(R[ColorChannel.B], U[ColorChannel.B].SI));
            }
          }
          catch (Exception f)
          { ExceptionRequest("BitmapManagedAtala.TiffTagAddToColl: Exception creating tiff tag '" + TiffTagId.ToString() + "' of '" + this + "'.", f); }

        } /// method


        /// <summary>
        /// Removing any tag with the same id before adding keeps a single entry per id, stored as
        /// ASCII.
        /// </summary>
        private void TiffTagStringAddToColl(TiffTagCollection TiffTagColl, int TagId, String Text)
        {
          try
          {
            TiffTag TiffTag = TiffTagColl.LookupTag(TagId);
            if (TiffTag != null)
              TiffTagColl.Remove(TiffTag);
            TiffTagColl.Add(new TiffTag(TagId, Text, TiffTagDataType.Ascii));
          }
          catch (Exception f)
          { ExceptionRequest("BitmapManagedAtala.TiffTagStringAddToColl: Exception creating tiff tag '" + TagId.ToString() + "' of '" + this + "'.", f); }
        } /// method


        /// <summary>
        /// Builds a single-directory TIFF with default compression from the current image, adds the
        /// metadata tags to that directory and saves by path; failures are reported, not thrown.
        /// </summary>
        private void SaveTiffFile(String TiffFileName)
        {
          // Create a TiffFile object.
          TiffFile TiffFile = new TiffFile();
          TiffFile.CodecError += (object sender, CodecErrorEventArgs e) => { ExceptionRequest("Tiff file codec error accessing '" + TiffFileName + "'. \n" + e.Description); };

          try
          {
            TiffFile.Images.Add(new TiffDirectory(AtalaImage_, TiffCompression.Default));

            TiffTagAddToColl(TiffFile.Images[0].Tags);

            TiffFile.Save(TiffFileName);
          }
          catch (Exception f)
          {
            ExceptionRequest("BitmapManagedAtala.SaveTiffFile: Exception writing to file '" + TiffFileName + "'.", f);
          }

        } /// method


        // png chunk application methods:
        private ImageContext PngTagCollFromFile(String PngFileName)
        {
          // A missing file is reported and yields null, the same result as a parse failure.
          if (!File.Exists(PngFileName))
          {
            ExceptionRequest(GetType().Name + ".PngTagCollFromFile: File not found, '" + PngFileName + "'.");
            return(null);
          }


          try
          {
            ComTextParser     C = new Atalasoft.Imaging.Metadata.ComTextParser();
            ComTextCollection T = C.ParseFromImage(PngFileName);

            // collect string valued tags of interest
            ComTextTag ComTagDataBmtx = null;
            ComTextTag ComTagAuthor   = null;
            ComTextTag ComTagTitle    = null;

            // Chunks are matched by exact keyword; when a keyword repeats, the last chunk wins.
            // Without a data chunk a new context is built for this object, otherwise it is
            // deserialized from base64.
            for (int i = 0; i < T.Count; i++)
            {
              if (PngTagId.CompareTo(T[i].Key) == 0)       ComTagDataBmtx = T[i];
              else if (PngTagIdAuthor.CompareTo(T[i].Key) == 0) ComTagAuthor   = T[i];
              else if (PngTagIdTitle.CompareTo(T[i].Key) == 0)  ComTagTitle    = T[i];
            }


            // collect data on success
            ImageContext ImageContext = ComTagDataBmtx == null ? new ImageContext(this) : RecurSerializable.DeserializeFromBase64(ComTagDataBmtx.Text) as ImageContext;

            // Name and Origin change only when their chunks are present.
            if (ComTagTitle  != null) Name   = ComTagTitle .Text;
            if (ComTagAuthor != null) Origin = ComTagAuthor.Text;
            return(ImageContext);
          }
          catch (Exception f)
          {
            ExceptionRequest(GetType().Name + ".PngTagCollFromFile: Png file tag exception accessing '" + PngFileName + "'.", f);
            return(null);
          }
        } /// method


        /// <summary>
        /// The data, author and title chunks are always added; the per-channel scale text only when
        /// ImageInfo is valid.
        /// </summary>
        private ComTextCollection PngTagCollGet()
        {
          ComTextCollection C = new ComTextCollection();
          C.Add(new ComTextTag(RecurSerializable.SerializeToBase64(ImageContext), PngTagId));
          C.Add(new ComTextTag(Origin, PngTagIdAuthor));
          C.Add(new ComTextTag(Name,   PngTagIdTitle));
          if (ImageContext.ImageInfo.IsNotNullAndValid())
          {
            ArrayOfAnyType<ColorChannel, IRangeScalar> R = ImageContext.ImageInfo.Range;
            ArrayOfAnyType<ColorChannel, IUnitId     > U = ImageContext.ImageInfo.UnitId;
            C.Add(new ComTextTag(ToStringConverter_Range(R[ColorChannel.R], U[ColorChannel.R].SI), PngTagIdScaleR));
            C.Add(new ComTextTag(ToStringConverter_Range(R[ColorChannel.G], U[ColorChannel.G].SI), PngTagIdScaleG));
            C.Add(new ComTextTag(ToStringConverter_Range(R[ColorChannel.B], U[ColorChannel.B].SI), PngTagIdScaleB));
          }
          return(C);

        } /// method


        /// <summary>
        /// The chunk collection is attached to the encoder so that the metadata is embedded when
        /// the image is saved.
        /// </summary>
        private void SavePngFile(String PngFileName)
        {
          try
          {
            PngEncoder PngEncoder    = new PngEncoder();
            PngEncoder.ComText       = PngTagCollGet();
            AtalaImage_.Save(PngFileName, PngEncoder, null);
          }
          catch (Exception f)
          {
            ExceptionRequest("BitmapManagedAtala.SavePngFile: Exception writing to file '" + PngFileName + "'.", f);
          }
        } /// method


        /// <summary>
        /// Unlike AtalaImage_set, the Locked test here runs inside AccessLock and reports the
        /// conflict. The context resolution is stamped onto the image before encoding, the path
        /// goes through PathManagerBitmap and becomes the new Uri, and DataChanged is cleared only
        /// after a handled extension has been written.
        /// </summary>
        public override void BitmapToFile(String BitmapFileName)
        {
          lock (AccessLock)
          {
            if (Locked)
            { ExceptionRequest("Unable to access locked image '" + Name + "'."); return; }

            try
            {
              Locked = true;

              if (AtalaImage_ == null)
              { ExceptionRequest("Unable to save empty image '" + Name + "'."); return; }

              // resolution restrictions check:
              if (ImageContext.ImageInfo != null)
              {
                if (!ImageContext.ImageInfo.Resolution.IsEmpty)
                  AtalaImage_.Resolution = new Atalasoft.Imaging.Dpi(ImageContext.ImageInfo.Resolution.X, ImageContext.ImageInfo.Resolution.Y, Atalasoft.Imaging.ResolutionUnit.DotsPerInch);
              }


              // create parent folder, if not there
              BitmapFileName = FileDialogs.PathManagerBitmap.Path(BitmapFileName);
              Uri = new Uri(BitmapFileName);


              // extract file extension
              String Suffix = Path.GetExtension(BitmapFileName);

              switch (Suffix.ToLower())
              {
                case ".png":  SavePngFile(BitmapFileName); break;
                case ".tif":
                case ".tiff": SaveTiffFile(BitmapFileName); break;
                // BMP gets no metadata, so the context is not stored with the pixels.
                case ".bmp":  AtalaImage_.Save(BitmapFileName, new BmpEncoder(), null); break;

                // An unhandled extension returns before DataChanged is cleared, yet the Uri
                // already points to the new name.
                default:  ExceptionRequest("Unhandled file extension '" + Suffix + "', image not saved.");
                          return;
              }

              DataChanged = false;
            }
            catch (Exception f)
            {
              ExceptionRequest("BitmapManagedAtala.BitmapToFile: Exception writing file data to '" + BitmapFileName + "'.", f);
            }
            finally
            {
              Locked = false;
            }
          }
        } /// method


        /// <summary>
        /// Takes one channel out of the split result for the requested color, wraps it in a
        /// temporary object through the constructor that keeps any pixel format, copies SourceInfo,
        /// saves it under the usual extension rules and disposes it.
        /// </summary>
        public override void BitmapChannelToFile(String BitmapFileName, ColorChannel ColorChannel)
        {
          AtalaImage Atala = null;
          switch (ColorChannel)
          {
            case ColorChannel.R: Atala = AtalaImage_.SplitChannels(Atalasoft.Imaging.ImageProcessing.ChannelFlags.Red)[2]; break;
            case ColorChannel.G: Atala = AtalaImage_.SplitChannels(Atalasoft.Imaging.ImageProcessing.ChannelFlags.Green)[1]; break;
            case ColorChannel.B: Atala = AtalaImage_.SplitChannels(Atalasoft.Imaging.ImageProcessing.ChannelFlags.Blue)[0]; break;
            case ColorChannel.A: Atala = AtalaImage_.SplitChannels(Atalasoft.Imaging.ImageProcessing.ChannelFlags.Alpha)[3]; break;
          }

          BitmapManagedAtala BitmapManagedAtala = new BitmapManagedAtala(Atala);
          BitmapManagedAtala.ImageContext.SourceInfo = ImageContext.SourceInfo;   // copy info from original bitmap
          BitmapManagedAtala.ImageContext.ImageInfo = null;         // erase image info, save behavior will recreate
          BitmapManagedAtala.BitmapToFile(BitmapFileName);
          BitmapManagedAtala.Dispose();

        } /// method


        // linear pixel access
        public override BitmapRow BitmapRow(int iRow)
        {
          // The accessor is acquired once and reused while Valid; row views exist only for 48bpp
          // and 64bpp images, and any other format gives null.
          if (AtalaImage_ == null)          return null;
          if (PixelAccessor == null || !PixelAccessor.Valid) PixelAccessor = AtalaImage_.PixelMemory.AcquirePixelAccessor();
          switch (AtalaImage_.PixelFormat)
          {
            case Atalasoft.Imaging.PixelFormat.Pixel48bppBgr:  return new BitmapRow48bppRGBAtala  (PixelAccessor, iRow);
            case Atalasoft.Imaging.PixelFormat.Pixel64bppBgra: return new BitmapRow64bppARGBAtala (PixelAccessor, iRow);
          }

          return null;

        } /// method


        /// <summary>
        /// Releases the accessor cached by BitmapRow; the next BitmapRow call acquires a new one.
        /// </summary>
        public override void BitmapRowRelease()
        {
          if (PixelAccessor != null)
          {
            PixelAccessor.Dispose();
            PixelAccessor = null;
          }

        } /// method

      # endregion

      #endregion


      #region Properties - Graphics

        // (empty) bitmap check
        public override Boolean IsEmpty                      { get { return(AtalaImage_ == null || Disposed || Size.IsEmpty); } }


        // access functions
        public override Graphics Graphics                    { get { return AtalaImage_.GetGraphics(); } }


        // image manipulation functions
        public override BitmapManaged BitmapManagedUserSize(Size sz)
        {
          // Resamples to sz and scales the resolution by the size ratio so that the physical
          // extent stays the same. Name and the per-channel name, range and unit arrays are
          // carried over into the new object's context. If resampling fails, the image stays null,
          // the resolution assignment then fails, and the outer catch reports it before null is
          // returned.
          try
          {
            // interpolate from original source
            Atalasoft.Imaging.AtalaImage AtalaImage = null;
            try { AtalaImage = new Atalasoft.Imaging.ImageProcessing.ResampleCommand(sz).Apply(AtalaImage_).Image; }
            catch { /* AtalaImage remains null */ }

            // update of pixel-corresponding physical dimensions of bitmap in plane of bitmap
            Atalasoft.Imaging.Dpi Dpi = AtalaImage_.Resolution;
            // Example: width 1000 at 100 dpi resized to 500 gives 500 × 100 / 1000 = 50 dpi, and
            // height is scaled the same way.
            Atalasoft.Imaging.Dpi DpiNew = new Atalasoft.Imaging.Dpi(sz.Width * Dpi.X / AtalaImage_.Width, sz.Height * Dpi.Y / AtalaImage_.Height, Dpi.Units);
            AtalaImage.Resolution = DpiNew;

            // create destination bitmap and replicate image and bitmap-specific parameters
            BitmapManaged BitmapManagedNew = new BitmapManagedAtala(AtalaImage);
            BitmapManagedNew.Name = Name;
            ImageInfo ImageInfoNew = BitmapManagedNew.ImageContext.ImageInfo;
            // New containers are built from the source context's index and value arrays, so the
            // new object does not hold the same array objects.
            ImageInfoNew.Name       = new ArrayOfAnyType<ColorChannel, String>      (ImageContext.ImageInfo.Name       .ToIndexArray(), ImageContext.ImageInfo.Name       .ToObjectArray());
            ImageInfoNew.Range      = new ArrayOfAnyType<ColorChannel, IRangeScalar>(ImageContext.ImageInfo.Range      .ToIndexArray(), ImageContext.ImageInfo.Range      .ToObjectArray());
            ImageInfoNew.UnitId     = new ArrayOfAnyType<ColorChannel, IUnitId     >(ImageContext.ImageInfo.UnitId     .ToIndexArray(), ImageContext.ImageInfo.UnitId     .ToObjectArray());

            // return created object
            return(BitmapManagedNew);
          }
          catch (Exception f)
          { ExceptionRequest(GetType().Name + ".BitmapManagedUserSize: Exception interpolating '" + Name + "' to " + sz.ToString() + ".", f); }

          return(null);

        } /// method

      #endregion


      #region ICloneable

        /// <summary>
        /// Goes through the copy constructor, which checks the license again and clones the image.
        /// </summary>
        public override Object Clone()
        { return(new BitmapManagedAtala(this)); }

      #endregion


      #region IDisposable

        // dispose every data member
        public override void Dispose()
        {
          // A second call does nothing; the base class is disposed first and the image afterwards.
          if (Disposed) return;
          base.Dispose();

          if (AtalaImage_ != null)
          {
            AtalaImage_.Dispose();
            AtalaImage_ = null;
          }
        } /// method

      #endregion

    } /// class
} /// namespace
