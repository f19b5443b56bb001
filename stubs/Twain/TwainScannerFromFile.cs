// Stand-in for a TWAIN scanner and its driver (a device, see README). It implements the program's
// own ITwain: the "scanner" is the image file that the environment variable FILMQA_SCANNER_IMAGE
// names. A scan reads that file and delivers it labelled with the resolution and light path asked
// for and, as a driver does, with its source (this stand-in, framing the whole file at that
// resolution); its pixel format is the file's own, so the program's format check applies. With the
// variable unset, or naming no file, there is no scanner. The host registers the type:
// TwainAcquisitionWinCtrl.TwainType = typeof(TwainStandIn.TwainScannerFromFile).
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace TwainStandIn
{
    public class TwainScannerFromFile : ObjectBaseExceptionRequester, ITwain
    {
        #region Constants
        public const string SourceVariable = "FILMQA_SCANNER_IMAGE";
        #endregion Constants

        #region Internal vars
        private readonly Control Owner;
        private string SourceOpen;
        #endregion Internal vars

        #region Events
        public event EventHandler<CancelTransferEventArgs> AcquireStarting;
        public event EventHandler<ImageTransferEventArgs> AcquiredImage;
        public event EventHandler AcquireFinished;
        public event EventHandler AcquireCancelled;
        #endregion Events

        #region Properties
        public ImageInfo ImageInfoTarget { get; set; }
        public bool IsBusy { get; private set; }
        /// <summary>The file is delivered as it stands, so there is no device rotation to undo.</summary>
        public bool AutoRotate { get; set; }
        public bool DetectDeviceAutoRotate { get; set; }

        /// <summary>The image file the environment variable names, or null when there is none.</summary>
        public static string Source
        {
            get
            {
                string FileName = EnvironmentVariable.Get(SourceVariable);
                return !string.IsNullOrEmpty(FileName) && File.Exists(FileName) ? Path.GetFullPath(FileName) : null;
            }
        }
        #endregion Properties

        #region Constructors
        public TwainScannerFromFile()
        {
        }

        /// <param name="Owner">The control that scans; it owns the device's dialogs.</param>
        public TwainScannerFromFile(Control Owner)
        {
            this.Owner = Owner;
        }
        #endregion Constructors

        #region ITwain
        /// <summary>A file never comes rotated, so detection finds no rotation.</summary>
        public void DetectDeviceAutoRotateNow()
        {
            AutoRotate = false;
        }

        /// <summary>Shows the one source there is, or that there is no scanner.</summary>
        public void SelectSourceDialog()
        {
            string FileName = Source;
            MessageBox.Show(Owner,
              FileName != null ? "Scanner: image file '" + FileName + "'." : NoScanner,
              "Select Twain source", MessageBoxButtons.OK, FileName != null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        public bool OpenSource()
        {
            SourceOpen = Source;
            if (SourceOpen == null) ExceptionRequest(NoScanner);
            return SourceOpen != null;
        }

        public void Acquire()
        {
            if (SourceOpen == null)
            {
                ExceptionRequest("TwainScannerFromFile.Acquire: No source open.");
                return;
            }
            IsBusy = true;
            try
            {
                // The parameter panel of a driver: here a confirmation of what will be scanned.
                if (TwainConfigurationManager.AcquireUsingInterfaceAlways &&
                    MessageBox.Show(Owner, "Scan '" + SourceOpen + "' at " + Describe(ImageInfoTarget) + "?", "Twain scanner", MessageBoxButtons.OKCancel) != DialogResult.OK)
                {
                    Cancelled();
                    return;
                }

                BitmapManaged Scan = BitmapManaged.New();
                Scan.BitmapFromFile(SourceOpen);
                Scan.Name = Path.GetFileNameWithoutExtension(SourceOpen);
                Scan.Uri = new Uri(SourceOpen);
                ImageInfo Info = Scan.ImageContext.ImageInfo;
                if (ImageInfoTarget != null)
                {
                    Info.Resolution = ImageInfoTarget.Resolution;
                    Info.LightPathMode = ImageInfoTarget.LightPathMode;
                }
                SizeF Frame = Scan.Size.ToSizeAbs(Info.Resolution);
                Scan.ImageContext.SourceInfo = new SourceInfo { Manufacturer = "TwainStandIn", ProductName = nameof(TwainScannerFromFile),
                    FrameWidth = Frame.Width, FrameHeight = Frame.Height, FullFrameWidth = Frame.Width, FullFrameHeight = Frame.Height };

                var Starting = new CancelTransferEventArgs() { ImageInfo = Info };
                AcquireStarting?.Invoke(this, Starting);
                if (Starting.Cancel)
                {
                    Cancelled();
                    return;
                }
                AcquiredImage?.Invoke(this, new ImageTransferEventArgs() { BitmapManaged = Scan });
                IsBusy = false;
                AcquireFinished?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                ExceptionRequest("TwainScannerFromFile.Acquire: Exception scanning '" + SourceOpen + "'.", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void CloseSource()
        {
            SourceOpen = null;
        }
        #endregion ITwain

        #region Private Methods
        private static string NoScanner
        {
            get { return "No scanner: set the environment variable " + SourceVariable + " to the image file the scanner delivers."; }
        }

        private void Cancelled()
        {
            IsBusy = false;
            AcquireCancelled?.Invoke(this, EventArgs.Empty);
        }

        private static string Describe(ImageInfo Info)
        {
            return Info == null ? "the file's own resolution" : Info.Resolution.X + " x " + Info.Resolution.Y + " dpi, " + Info.LightPathMode;
        }
        #endregion Private Methods
    }
}
