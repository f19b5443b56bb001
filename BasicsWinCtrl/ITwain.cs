using System;

using Basics;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A TWAIN image acquisition device. The host registers the device type in
    /// <see cref="TwainAcquisitionWinCtrl.TwainType"/>; controls create it and scan through it.
    /// A scan runs OpenSource, Acquire (raising AcquireStarting, then AcquiredImage and
    /// AcquireFinished, or AcquireCancelled) and CloseSource.
    /// </summary>
    public interface ITwain : IExceptionRequester
    {
        /// <summary>Raised before the transfer with the image information the device will deliver; Cancel stops the scan.</summary>
        event EventHandler<CancelTransferEventArgs> AcquireStarting;
        event EventHandler<ImageTransferEventArgs> AcquiredImage;
        event EventHandler AcquireFinished;
        event EventHandler AcquireCancelled;

        /// <summary>Pixel format, resolution and light path the next scan is asked for.</summary>
        ImageInfo ImageInfoTarget { get; set; }

        /// <summary>True while an acquisition is in progress.</summary>
        bool IsBusy { get; }

        /// <summary>The device rotates the image without saying so; the acquired image is turned back.</summary>
        bool AutoRotate { get; set; }

        /// <summary>Detect on the next scan whether the device rotates the image, and set AutoRotate.</summary>
        bool DetectDeviceAutoRotate { get; set; }

        /// <summary>Detects now whether the device rotates the image, and sets AutoRotate.</summary>
        void DetectDeviceAutoRotateNow();

        /// <summary>Lets the user pick the device source.</summary>
        void SelectSourceDialog();

        /// <summary>Opens the selected source; false when there is none.</summary>
        bool OpenSource();

        /// <summary>Scans one image from the open source.</summary>
        void Acquire();

        void CloseSource();
    }
}
