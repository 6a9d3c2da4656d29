/*
 * Enumerates license check outcomes: Ok, or one of six failure reasons.
 */
using System.Windows;

namespace SwiftPack.Views
{
    public enum LicenseStatus
    {
        Ok,
        InvalidCredentials,
        NotVerified,
        TrialExpired,
        SeatConflict,
        ServerUnreachable,
        Error,
    }
}
