using System;
using System.Windows;
using System.Windows.Threading;

namespace SwiftPack.Views
{
    /// <summary>
    /// Sends a heartbeat every 5 minutes for the current session. If the account is
    /// logged in on another machine, or the trial has expired, the app locks and closes.
    /// </summary>
    public sealed class LicenseHeartbeat
    {
        private readonly DispatcherTimer _timer;
        private readonly LicenseSession _session;
        private bool _stopping;
        private bool _offlineWarningShown;
        /// <summary>
        /// This fixes the moment this object was built, so a heartbeat started late in the process
        /// gives a later fallback anchor.
        /// </summary>
        private readonly DateTime _sessionStartUtc = DateTime.UtcNow;   // fallback anchor if there's never been a server contact

        public LicenseHeartbeat(LicenseSession session)
        {
            _session = session;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            // DispatcherTimer raises Tick on the UI thread; the async lambda lets the awaited
            // heartbeat run without blocking it.
            _timer.Tick += async (_, _) => await TickAsync();
            _timer.Start();
        }

        private string ExpiredMessage() => _session.LicenseType == "Paid"
            ? "Your subscription has ended.\n\nPlease renew to continue using SwiftPack Studio."
            : "Your trial period has ended.\n\nPlease contact Solvelix Solutions to continue using SwiftPack Studio.";

        private async System.Threading.Tasks.Task TickAsync()
        {
            // After lock-out or Stop, any further tick does nothing.
            if (_stopping) return;

            // Trial end date may have passed since launch — re-check locally
            if (DateTime.TryParseExact(_session.TrialEnd, "yyyy-MM-dd", null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime end)
                && DateTime.UtcNow.Date >= end.Date)
            {
                // The local date check runs before any network call, so expiry is enforced even
                // while offline.
                LockAndExit(ExpiredMessage());
                return;
            }

            // Error (other 4xx) falls to the else branch: it neither locks the app nor counts as
            // offline.
            LicenseStatus status = await LicenseClient.HeartbeatAsync(_session.Username, _session.InstanceId);
            if (status == LicenseStatus.SeatConflict)
                LockAndExit("This account was logged in on another machine.\n\nSwiftPack Studio will close on this machine.");
            else if (status == LicenseStatus.TrialExpired)
                LockAndExit(ExpiredMessage());
            else if (status == LicenseStatus.ServerUnreachable)
            {
                // Offline (no reachable server). Hold the session for the offline session
                // duration, anchored on the last confirmed server contact.
                int sessionHours = _session.SessionHours;
                // The contact time is reread every tick, since each successful heartbeat moves it
                // forward.
                DateTime? lastServer = LicenseClient.LastContactUtc(_session.Username);
                // Anchor on this launch's start if there's never been a confirmed server
                // contact on record, or if the cached contact predates this launch.
                DateTime anchorUtc = (!lastServer.HasValue || lastServer.Value < _sessionStartUtc)
                    ? _sessionStartUtc : lastServer.Value;
                // Zero or negative session hours lock the app at the first failed heartbeat.
                if (sessionHours <= 0 || (DateTime.UtcNow - anchorUtc) > TimeSpan.FromHours(sessionHours))
                {
                    LockAndExit("The connection to the license server has been lost.\n\nPlease sign in again to continue using SwiftPack Studio.");
                    return;
                }
                // A gentle heads-up shortly before the session ends, so the user has a
                // chance to save their work before being signed out. Shown once per outage.
                TimeSpan expiresAt = anchorUtc + TimeSpan.FromHours(sessionHours) - DateTime.UtcNow;
                // With 5-minute ticks, the warning fires on the first tick inside the last 15
                // minutes, usually 10 to 15 minutes before lock-out.
                if (!_offlineWarningShown && expiresAt <= OfflineWarningLeadTime)
                {
                    _offlineWarningShown = true;
                    // The remaining time is rounded up and held to at least 1, so the message
                    // never says "0 minutes".
                    int minutes = Math.Max(1, (int)Math.Ceiling(expiresAt.TotalMinutes));
                    Application.Current.Dispatcher.Invoke(() =>
                        LicenseDialog.Show("Session ending soon",
                            $"SwiftPack Studio has been working offline and this session ends in about {minutes} minute{(minutes == 1 ? "" : "s")}.\n\n" +
                            "You are currently using SwiftPack Studio in offline mode. Please save your work, then sign out and sign in again. Otherwise, you will be signed out automatically, and any unsaved work will need to be repeated.",
                            false));
                }
            }
            else
            {
                // Any non-offline outcome re-arms the warning, including Ok and Error.
                _offlineWarningShown = false;  // contact restored — re-arm for any future outage
            }
        }

        private static readonly TimeSpan OfflineWarningLeadTime = TimeSpan.FromMinutes(15);

        /// <summary>
        /// The flag is set before the timer stops and the dialog opens, so a tick that lands
        /// mid-shutdown cannot show a second dialog.
        /// </summary>
        private void LockAndExit(string message)
        {
            if (_stopping) return;
            _stopping = true;
            _timer.Stop();
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The dialog is shown before Shutdown so the reason appears before the app closes.
                LicenseDialog.Show("Session ended", message, true);
                Application.Current.Shutdown();
            });
        }

        /// <summary>
        /// Only stops checks. No logout is sent, so the server seat stays held until the caller
        /// signs out.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            _timer.Stop();
        }
    }
}
