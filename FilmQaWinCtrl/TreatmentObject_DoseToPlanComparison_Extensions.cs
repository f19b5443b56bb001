/*
 * Turns each fiducial pattern assignment mode of the dose-to-plan comparison into text for the
 * user: a short label and a longer explanation. Both extension methods switch over the same four
 * named modes and return the mode's enum name for any other value, so every mode value yields some
 * text.
 */
namespace FilmQaWinCtrl {
  using BasicsWinCtrl;
  using System.ComponentModel;

  public static class TreatmentObject_DoseToPlanComparison_Extensions {
    /// <summary>
    /// Display name of the fiducial pattern assignment mode.
    /// </summary>
    //---
    public static string DisplayName(this TreatmentObject_DoseToPlanComparison.RegistrationFiducialPatternAssignmentModes Mode) {
      // Each named mode maps to a fixed label; the two methods must be kept in step when modes are
      // added.
      switch (Mode) {
      case TreatmentObject_DoseToPlanComparison.RegistrationFiducialPatternAssignmentModes.Always: return "Always assign";
      case TreatmentObject_DoseToPlanComparison.RegistrationFiducialPatternAssignmentModes.PlansWithoutFiducialsOnly: return "Assign to plans without fiducials";
      case TreatmentObject_DoseToPlanComparison.RegistrationFiducialPatternAssignmentModes.PlansWithInproperFiducialNumber: return "Assign to plans with inproper fiducials";
      case TreatmentObject_DoseToPlanComparison.RegistrationFiducialPatternAssignmentModes.Never: return "Never assign";
      // Any value not matched above falls back to Enum.ToString, which gives the member name or,
      // for an undefined value, its number.
      default: return Mode.ToString();
      }
    }
    /// <summary>
    /// Description of the fiducial pattern assignment mode.
    /// </summary>
    //---
    public static string Description(this TreatmentObject_DoseToPlanComparison.RegistrationFiducialPatternAssignmentModes Mode) {
      // These texts contain embedded "\n" line breaks, so they show as several lines wherever they
      // are displayed.
      switch (Mode) {
      case TreatmentObject_DoseToPlanComparison.RegistrationFiducialPatternAssignmentModes.Always: return "Always assign fiducial pattern attached to the registration template to the plan.\nExisting plan fiducials will be overwritten!";
      case TreatmentObject_DoseToPlanComparison.RegistrationFiducialPatternAssignmentModes.PlansWithoutFiducialsOnly: return "Assign fiducial pattern attached to the registration template only to plans\nthat have no fiducials assigned.\nOnly general, horizontal, vertical fiducials and markers are considered.";
      case TreatmentObject_DoseToPlanComparison.RegistrationFiducialPatternAssignmentModes.PlansWithInproperFiducialNumber: return "Assign fiducial pattern attached to the registration template to plans\nthat have no or an inproper number of fiducials assigned.\nOnly general, horizontal, vertical fiducials and markers are considered.";
      case TreatmentObject_DoseToPlanComparison.RegistrationFiducialPatternAssignmentModes.Never: return "Never assign any fiducials to the plan.";
      // Same fallback as in DisplayName.
      default: return Mode.ToString();
      }
    }
  }
}
