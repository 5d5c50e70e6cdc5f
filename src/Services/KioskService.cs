using System.Security.Cryptography;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace ZENVIRIX.MAUIMobile.Services
{
    /// <summary>
    /// Kiosk mode: the device lands on the kiosk page, and the full app opens only behind a
    /// PIN. An opened admin area falls back to the kiosk page after a spell of no activity.
    /// </summary>
    public class KioskService
    {
        // Remembers whether kiosk mode is on: Start() sets it, Stop() clears it.
        private const string EnabledKey = "Kiosk.Enabled";

        /// <summary>
        /// Backed by Preferences, so the flag outlives the process and a restarted app can see that
        /// kiosk mode was left on.
        /// </summary>
        public static bool IsEnabled
        {
            get => Preferences.Get(EnabledKey, false);
            private set => Preferences.Set(EnabledKey, value);
        }

        // The salted PIN hash and its salt, kept across restarts.
        private const string PinHashKey = "Kiosk.PinHash";
        private const string PinSaltKey = "Kiosk.PinSalt";

        public const int MinPinLength = 4;

        /// <summary>
        /// Five wrong guesses in a row trigger the lockout; the counter lives on this instance, so
        /// a new KioskService starts from zero.
        /// </summary>
        private const int MaxFailedAttempts = 5;
        private static readonly TimeSpan LockoutDuration = TimeSpan.FromSeconds(60);

        /// <summary>How long the admin area may stay idle before the device falls back to
        /// the kiosk page.</summary>
        public static readonly TimeSpan AdminIdleTimeout = TimeSpan.FromMinutes(2);

        private int _failedAttempts;
        /// <summary>
        /// MinValue means no lockout is active, so the first check passes straight through.
        /// </summary>
        private DateTime _lockedOutUntilUtc = DateTime.MinValue;

        /// <summary>
        /// Whether native lock-task pinning of the device is supported. It is not, so
        /// this is always false.
        /// </summary>
        public static bool IsSupported => false;

        /// <summary>True while the kiosk page is shown instead of the full app.</summary>
        public static bool AtClockRoot { get; private set; }

        /// <summary>Whether a PIN has been set yet.</summary>
        public bool HasPin => !string.IsNullOrEmpty(Preferences.Get(PinHashKey, ""));

        /// <summary>
        /// Static so NotifyUserActivity can be called from anywhere without an instance; every
        /// instance's idle timer reads this one value.
        /// </summary>
        private static DateTime _lastTouchUtc = DateTime.UtcNow;

        private IDispatcherTimer? _idleTimer;

        /// <summary>
        /// Set the PIN that opens the full app. Stores a salted hash, never the PIN itself.
        /// </summary>
        public void SetPin(string pin)
        {
            // A fresh random salt on every call, so setting the same PIN twice stores two
            // different hashes.
            var salt = RandomNumberGenerator.GetBytes(16);
            // The salt is written before the hash; CheckPin needs both keys, and with the salt
            // missing it counts every attempt as wrong.
            Preferences.Set(PinSaltKey, Convert.ToBase64String(salt));
            Preferences.Set(PinHashKey, Hash(pin, salt));
        }

        /// <summary>
        /// Checks the supplied PIN against the stored hash, with a short lockout after
        /// repeated wrong guesses. Returns null on success, or a user-facing message on
        /// failure.
        /// </summary>
        public string? CheckPin(string pin)
        {
            if (DateTime.UtcNow < _lockedOutUntilUtc)
            {
                // Rounded up, so 0.2 s left reads as "1 s" and never as "0 s".
                var secondsLeft = (int)Math.Ceiling((_lockedOutUntilUtc - DateTime.UtcNow).TotalSeconds);
                return $"Too many wrong attempts - try again in {secondsLeft} s.";
            }

            var saltBase64 = Preferences.Get(PinSaltKey, "");
            var storedHash = Preferences.Get(PinHashKey, "");
            // An empty PIN or a missing salt skips the comparison and falls through as a wrong
            // guess, counting toward the lockout.
            if (!string.IsNullOrEmpty(pin) && !string.IsNullOrEmpty(saltBase64))
            {
                var computed = Hash(pin, Convert.FromBase64String(saltBase64));
                // Compares the base64 strings in constant time. Unequal lengths, such as an empty
                // stored hash, simply return false.
                var pinMatches = CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(computed),
                    System.Text.Encoding.ASCII.GetBytes(storedHash));
                if (pinMatches)
                {
                    _failedAttempts = 0;
                    return null;
                }
            }

            // The counter goes back to zero when the lockout starts, so once it ends the user gets
            // another five tries.
            if (++_failedAttempts >= MaxFailedAttempts)
            {
                _failedAttempts = 0;
                _lockedOutUntilUtc = DateTime.UtcNow + LockoutDuration;
                return $"Wrong PIN. Locked for {(int)LockoutDuration.TotalSeconds} s.";
            }
            return "Wrong PIN.";
        }

        /// <summary>
        /// Returns a reason users can read why the device can't be pinned here, so the UI
        /// can explain rather than silently degrade.
        /// </summary>
        public string? EnsureDevicePrerequisites() => "Kiosk mode is only available on Android.";

        /// <summary>
        /// Turns kiosk mode on and shows the kiosk page.
        /// </summary>
        public void Start()
        {
            IsEnabled = true;
            // Also stops any running idle timer and sets AtClockRoot before navigating.
            ReturnToClock();
        }

        /// <summary>
        /// Opens the full app from the kiosk page and starts the admin idle timer.
        /// </summary>
        public void OpenFullApp()
        {
            AtClockRoot = false;
            // Opening the admin area restarts its idle countdown, so the full idle window
            // is available from the start.
            NotifyUserActivity();
            AppNavigation.GoToShell();
            // Started after navigation. StartIdleTimer stops any earlier timer first, so calling
            // this repeatedly never leaves two timers running.
            StartIdleTimer();
        }

        /// <summary>
        /// Returns to the kiosk page, also when the admin area has had no interaction for
        /// a while, so an unlocked phone can't be left at the admin UI.
        /// Cancels any running idle timer either way.
        /// </summary>
        public void ReturnToClock()
        {
            StopIdleTimer();
            AtClockRoot = true;
            AppNavigation.GoToKiosk();
        }

        /// <summary>
        /// Turns kiosk mode off and returns to the app's normal shell. The admin idle timer
        /// is cancelled.
        /// </summary>
        public void Stop()
        {
            IsEnabled = false;
            // Cleared as well, so the app is not treated as sitting on the kiosk page while the
            // normal shell is shown.
            AtClockRoot = false;
            StopIdleTimer();
            AppNavigation.GoToShell();
        }

        /// <summary>
        /// Resets the idle countdown, giving the admin area a fresh
        /// <see cref="AdminIdleTimeout"/> with every interaction.
        /// </summary>
        public static void NotifyUserActivity() => _lastTouchUtc = DateTime.UtcNow;

        private void StartIdleTimer()
        {
            StopIdleTimer();
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                // No dispatcher - no idle timer.
                return;
            }

            _idleTimer = dispatcher.CreateTimer();
            // Checked every 15 s, so the fall-back happens between 2:00 and about 2:15 after the
            // last touch.
            _idleTimer.Interval = TimeSpan.FromSeconds(15);
            _idleTimer.Tick += (_, _) =>
            {
                // Only fall back while kiosk mode is on and the admin area is open.
                if (IsEnabled
                    && !AtClockRoot
                    && DateTime.UtcNow - _lastTouchUtc > AdminIdleTimeout)
                {
                    ReturnToClock();
                }
            };
            _idleTimer.Start();
        }

        private void StopIdleTimer()
        {
            // Stopping and dropping the timer lets its Tick handler go, so a stale timer can't
            // bounce the user back later.
            _idleTimer?.Stop();
            _idleTimer = null;
        }

        private static string Hash(string pin, byte[] salt)
        {
            var pinBytes = System.Text.Encoding.UTF8.GetBytes(pin);
            // The buffer is salt bytes followed by the UTF-8 PIN bytes. With a 16-byte salt and
            // the PIN "1234", that is 20 bytes, hashed once with SHA-256.
            var combined = new byte[salt.Length + pinBytes.Length];
            salt.CopyTo(combined, 0);
            pinBytes.CopyTo(combined, salt.Length);
            return Convert.ToBase64String(SHA256.HashData(combined));
        }
    }
}
