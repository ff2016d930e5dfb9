/*
 * Holds the outcome of one device scan: flags for each stage that was found, the device and
 * storage names, and a status message.
 */
namespace SelnoBex.Models
{
    public sealed class DeviceScanResult
    {
        public bool DeviceDetected { get; set; }
        public bool StorageDetected { get; set; }
        public bool AndroidDetected { get; set; }
        public bool DjiFlyDetected { get; set; }
        public bool WaypointDetected { get; set; }
        public string DeviceName { get; set; } = "";
        public string StorageName { get; set; } = "";
        public string Message { get; set; } = "";
    }
}
