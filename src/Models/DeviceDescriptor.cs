/*
 * Holds the identifying and display fields of one device and derives a lookup key from its two
 * numeric ids.
 */
namespace SyveTix.Models
{
    public sealed class DeviceDescriptor
    {
        public ushort Vid { get; set; }
        public ushort Pid { get; set; }
        public string ProductName { get; set; }
        public string ProductCategory { get; set; }
        public string Subtitle { get; set; }
        public string SensorName { get; set; }
        public string IconGlyph { get; set; }

        public string Key
        {
            // Both ids are formatted as four upper-case hex digits, e.g. Vid 0x1A2B and Pid 0x0C
            // give "1A2B:000C".
            get { return string.Format("{0:X4}:{1:X4}", Vid, Pid); }
        }

        public override string ToString()
        {
            return ProductName + " (" + ProductCategory + ")";
        }
    }
}
