/*
 * Three version bytes and a timestamp; SoftwareVersionAsString formats the bytes 2, 1, 7 as
 * "2.1.7".
 */
namespace Common.Models
{
    public class VersionUpdateModel
    {
        public byte Major { get; set; }
        public byte Minor { get; set; }
        public byte Release { get; set; }
        public uint BuildTimestamp { get; set; }

        public string SoftwareVersionAsString => $"{Major}.{Minor}.{Release}";
    }
}
