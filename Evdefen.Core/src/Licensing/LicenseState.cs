/*
 * Lists the outcomes a license check can report, each with a fixed numeric value.
 */
namespace Evdefen.Licensing {

internal enum LicenseState {
  None = 0,
  Valid = 1,
  Expired = 2,
  OtherProduct = 3,
  Invalid = 4,
  ClockRolledBack = 5,
  NoProfile = 6,
  EmailMismatch = 7,
  NotActivated = 8
}
}
