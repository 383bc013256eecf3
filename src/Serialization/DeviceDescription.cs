using System.Xml.Serialization;

namespace Brimerel.MIP.Reader.AscentBase.Instrument.Serialization
{
    /// <summary>
    /// The reader's identification, the payload of a GetDeviceIdentification response.
    /// </summary>
    [XmlRoot("DeviceDescription", Namespace = "")]
    public class DeviceDescription
    {
        public string DeviceFirmwareVersion { get; set; }

        public string DeviceManufacturer { get; set; }

        public string DeviceName { get; set; }

        public string DeviceSerialNumber { get; set; }
    }
}
