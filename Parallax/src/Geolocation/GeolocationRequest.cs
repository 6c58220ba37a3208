/*
 * Carries the accuracy and timeout for a location request; the three constructors differ only in
 * which of the two they set, and Timeout stays at TimeSpan.Zero unless one is passed in.
 */
using System;

namespace Parallax.Geolocation
{
    public class GeolocationRequest
    {
        public GeolocationRequest()
        {
            Timeout = TimeSpan.Zero;
            DesiredAccuracy = GeolocationAccuracy.Default;
        }

        public GeolocationRequest(GeolocationAccuracy accuracy)
        {
            Timeout = TimeSpan.Zero;
            DesiredAccuracy = accuracy;
        }

        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            Timeout = timeout;
            DesiredAccuracy = accuracy;
        }

        public TimeSpan Timeout { get; set; }

        public GeolocationAccuracy DesiredAccuracy { get; set; }

        /// <summary>
        /// Formats as "DesiredAccuracy: &lt;value&gt;, Timeout: &lt;value&gt;" for logging.
        /// </summary>
        public override string ToString() => $"{nameof(DesiredAccuracy)}: {DesiredAccuracy}, {nameof(Timeout)}: {Timeout}";
    }
}
