namespace Common.Models
{
    /// <summary>
    /// One device report: the command, the parameter (an address or a sub-command) and the data that
    /// follows them. DataCounter tells how many bytes of Data belong to the report.
    /// </summary>
    public class HidCommandModel
    {
        public byte Command { get; set; }
        public ushort Parameter { get; set; }
        public byte DataCounter { get; set; }
        public byte[] Data { get; set; } = new byte[0];
    }
}
