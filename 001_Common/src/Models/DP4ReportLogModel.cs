namespace Common.Models
{
    /// <summary>
    /// A HID report as it is kept for the logs: its read status, whether it exists, its id and its data
    /// as hex text.
    /// </summary>
    public class DP4ReportLogModel
    {
        public string Status { get; set; }
        public bool Exists { get; set; }
        public byte ReportId { get; set; }
        public string Data { get; set; }
    }
}
