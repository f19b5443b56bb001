using System;
using System.ComponentModel;
using Basics;
using BasicsWinCtrl;
namespace FilmQaWinCtrl
  {
  /// <summary> Calibration function dose vs color channel value and vice versa.
  /// </summary>
  [Description("Calibration function Dose vs Color channel value and vice versa.")]
  [DisplayNameInterface("Hyper scan calibration")]
  public interface ICalibrationFromHyperScanRef
    {
    /// <summary>
    /// Typed as the base class, so any CalibrationFromHyperScanBase subclass can be held; the event
    /// reports replacement.
    /// </summary>
    CalibrationFromHyperScanBase CalibrationFromHyperScan {get;set;}
    event EventHandler CalibrationFromHyperScanChanged;
    }
  }
