// Stand-in for the phone's location device (BRARIBEX.LocationService and
// System.Device.Location): the device's position is the one the embedding program sets in
// DevicePosition, and every answer comes as an event from a worker thread, as a device's does.
namespace System.Device.Location
{
    public enum GeoPositionAccuracy
    {
        Default,
    }
}

namespace BRARIBEX.LocationService
{
    using System.Device.Location;
    using System.Threading;

    public class LocationService
    {
        public delegate void ServiceDisabled();
        public delegate void StatusReady();
        public delegate void GeoPositionWatchTimeout();
        public delegate void ServiceNotAllowed();

        public event ServiceDisabled OnServiceDisabled;
        public event StatusReady OnStatusReady;
        public event GeoPositionWatchTimeout OnGeoPositionWatchTimeout;
        public event ServiceNotAllowed OnServiceNotAllowed;

        /// <summary>
        /// The position the device reports; null while location is turned off.
        /// </summary>
        public static (double Latitude, double Longitude)? DevicePosition { get; set; }

        public double Latitude { get; private set; }

        public double Longitude { get; private set; }

        /// <summary>
        /// Raises OnStatusReady with the device's position, or OnServiceDisabled when location is
        /// turned off.
        /// </summary>
        public void StartLocationService(GeoPositionAccuracy accuracy)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                (double Latitude, double Longitude)? position = DevicePosition;
                if (position == null)
                {
                    OnServiceDisabled?.Invoke();
                    return;
                }
                Latitude = position.Value.Latitude;
                Longitude = position.Value.Longitude;
                OnStatusReady?.Invoke();
            });
        }

        /// <summary>
        /// The user does not allow location use: raises OnServiceNotAllowed.
        /// </summary>
        public void StartLocationService_NotAllowed()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                OnServiceNotAllowed?.Invoke();
            });
        }
    }
}
