/*
 * Turns phone location updates into SprayGpsFix events for spray tracking. StartAsync asks for
 * when-in-use permission, subscribes to LocationChanged and starts listening at best accuracy once
 * a second; Stop undoes both and forgets the last fix. Each update takes speed and heading from
 * the device when it reports them, or else derives them from the previous fix. Progress text goes
 * out through StatusChanged.
 */
using ZENVIRIX.MAUIMobile.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;

namespace ZENVIRIX.MAUIMobile.Services
{
    /// <summary>
    /// Phone-GPS <see cref="IGpsSource"/>. Requests location permission, then drives
    /// .NET MAUI's Geolocation.LocationChanged with foreground (screen-on)
    /// listening only.
    /// </summary>
    public class PhoneGpsSource : IGpsSource, IDisposable
    {
        /// <summary>
        /// Previous fix, used only to derive speed and heading when the device leaves them out. It
        /// is cleared on Stop, so a restart never measures across the gap.
        /// </summary>
        private Location? _lastLocation;
        private bool _isListening;

        public event EventHandler<SprayGpsFix>? FixReceived;
        public event EventHandler<string>? StatusChanged;

        /// <inheritdoc />
        public async Task<bool> StartAsync()
        {
            // A second StartAsync while already listening returns true at once, so the handler is
            // never attached twice.
            if (_isListening)
            {
                return true;
            }

            try
            {
                var status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                if (status != PermissionStatus.Granted)
                {
                    StatusChanged?.Invoke(this, "Location permission denied");
                    return false;
                }

                Geolocation.Default.LocationChanged += OnLocationChanged;
                // Subscribes before listening starts; on a device without a GPS fix the
                // LocationChanged handler simply never fires.
                var request = new GeolocationListeningRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(1));
                _isListening = await Geolocation.Default.StartListeningForegroundAsync(request);
                if (!_isListening)
                {
                    // Listening was refused, so the handler is dropped and a retry won't attach it
                    // twice.
                    Geolocation.Default.LocationChanged -= OnLocationChanged;
                }
                StatusChanged?.Invoke(this, _isListening ? "GPS Fix" : "GPS unavailable");
                return _isListening;
            }
            catch (Exception)
            {
                // Removing a handler that was never added has no effect, so this cleanup works
                // whichever step threw.
                Geolocation.Default.LocationChanged -= OnLocationChanged;
                StatusChanged?.Invoke(this, "GPS error");
                return false;
            }
        }

        /// <inheritdoc />
        public void Stop()
        {
            if (!_isListening)
            {
                return;
            }
            // A throw from the platform stop is swallowed, so the handler is still detached and
            // the state below is still reset.
            try { Geolocation.Default.StopListeningForeground(); }
            catch (Exception) { /* best-effort stop */ }
            Geolocation.Default.LocationChanged -= OnLocationChanged;
            _isListening = false;
            _lastLocation = null;
        }

        private void OnLocationChanged(object? sender, GeolocationLocationChangedEventArgs e)
        {
            var location = e.Location;

            double speedKmh;
            if (location.Speed.HasValue)
            {
                // Location.Speed is meters/second - convert to km/h.
                speedKmh = location.Speed.Value * 3.6;
            }
            else if (_lastLocation is not null)
            {
                var seconds = (location.Timestamp - _lastLocation.Timestamp).TotalSeconds;
                var meters = Location.CalculateDistance(_lastLocation, location, DistanceUnits.Kilometers) * 1000;
                // Example: 20 m covered between fixes 2 s apart is 10 m/s, or 36 km/h. Gaps of 0.1
                // s or less give 0 instead of dividing by a near-zero time.
                speedKmh = seconds > 0.1 ? (meters / seconds) * 3.6 : 0;
            }
            else
            {
                speedKmh = 0;
            }

            double heading;
            if (location.Course.HasValue)
            {
                heading = location.Course.Value;
            }
            else if (_lastLocation is not null)
            {
                // When a fix has no course, the bearing from the previous fix is used instead.
                heading = CalculateBearing(_lastLocation, location);
            }
            else
            {
                heading = 0;
            }

            // Saved only after both values are derived, so the next update compares against this
            // fix.
            _lastLocation = location;

            // Heading is folded into the 0 to 360 range: a derived -90 becomes ((-90 % 360) + 360)
            // % 360 = 270. A missing accuracy is reported as 0.
            FixReceived?.Invoke(this, new SprayGpsFix
            {
                Timestamp = location.Timestamp,
                Latitude = location.Latitude,
                Longitude = location.Longitude,
                SpeedKmh = speedKmh,
                HeadingDeg = ((heading % 360) + 360) % 360,
                AccuracyMeters = location.Accuracy ?? 0,
            });
        }

        /// <summary>
        /// Initial great-circle bearing from one point to the other. Atan2 yields -180 to 180
        /// degrees, and the caller folds that into 0 to 360. Example: heading due east along the
        /// equator gives x = 0 and y = sin of the longitude change, so the result is 90.
        /// </summary>
        private static double CalculateBearing(Location from, Location to)
        {
            var lat1 = DegreesToRadians(from.Latitude);
            var lat2 = DegreesToRadians(to.Latitude);
            var deltaLon = DegreesToRadians(to.Longitude - from.Longitude);

            var y = Math.Sin(deltaLon) * Math.Cos(lat2);
            var x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(deltaLon);

            return RadiansToDegrees(Math.Atan2(y, x));
        }

        private static double DegreesToRadians(double deg) => deg * Math.PI / 180.0;
        private static double RadiansToDegrees(double rad) => rad * 180.0 / Math.PI;

        /// <summary>
        /// Disposing only stops listening; a second Dispose does nothing, because Stop returns
        /// early when not listening.
        /// </summary>
        public void Dispose() => Stop();
    }
}
