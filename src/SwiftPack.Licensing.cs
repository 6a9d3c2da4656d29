/*
 * Plain data carriers for license checks: LicenseResult reports a status, message and optional
 * token together with trial, grace and session limits, and LicenseSession holds a user and
 * instance with the same limits.
 */
using System.Net.Http;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SwiftPack.Views
{
    // ------------------------------------------------------------------
    // RESULT TYPES
    // ------------------------------------------------------------------
    public sealed class LicenseResult
    {
        public LicenseStatus Status       { get; init; }
        public string        Message      { get; init; } = "";
        public string?       Token        { get; init; }
        public int           DaysLeft     { get; init; }
        public string?       TrialEnd     { get; init; }
        public string?       InstanceId   { get; init; }
        public string        LicenseType  { get; init; } = "Trial";
        /// <summary>
        /// Unless set at initialization, 7 grace days and 10 session hours apply, the same defaults
        /// LicenseSession uses.
        /// </summary>
        public int           GraceDays    { get; init; } = 7;
        public int           SessionHours { get; init; } = 10;
        public bool          Offline      { get; init; }
    }

    public sealed class LicenseSession
    {
        /// <summary>
        /// Being required, Username and InstanceId must be set in every object initializer or the
        /// code does not compile.
        /// </summary>
        public required string Username    { get; init; }
        public required string InstanceId   { get; init; }
        public int             DaysLeft     { get; init; }
        public string          TrialEnd     { get; init; } = "";
        public string          LicenseType  { get; init; } = "Trial";
        public int             GraceDays    { get; init; } = 7;
        public int             SessionHours { get; init; } = 10;
        public bool            Offline      { get; init; }
    }
}
