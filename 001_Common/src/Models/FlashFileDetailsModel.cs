/*
 * Property bag that holds a file name, a server address, a local path and an unsigned CRC.
 */
namespace Common.Models
{
    public class FlashFileDetailsModel
    {
        public string Filename { get; set; }
        public string ServerUrl { get; set; }
        public string LocalPath { get; set; }
        public uint Crc { get; set; }
    }
}
