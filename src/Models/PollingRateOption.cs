namespace SyveTix.Models
{
    /// <summary>One report-rate choice: the label shown and the byte the firmware takes.</summary>
    public sealed class PollingRateOption
    {
        public string Label { get; set; }
        public byte Value { get; set; }
    }
}
