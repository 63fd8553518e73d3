namespace Common.Models
{
    /// <summary>
    /// Command numbers of the DiagProg4 reports. The device answers a command with the command + 64 and
    /// the same parameter bytes; a reply that carries no data reports that the command failed.
    /// </summary>
    public enum DiagProdCommand : byte
    {
        /// <summary>Reads one device detail, named by the parameter.</summary>
        READ_DEVICE_DETAILS = 3,
        /// <summary>Applies the update files on the SD card and restarts; the device sends no reply.</summary>
        UPDATE_AND_RESTART = 17,
        /// <summary>Writes the newest log files to the SD card.</summary>
        STORE_LOG = 21,
        /// <summary>Reads the 16-byte memory block at the address in the parameter.</summary>
        READ_MEMORY_BLOCK = 45,
        /// <summary>Stores a 16-byte block at the address in the parameter; the reply's first byte is 1
        /// when the block was accepted.</summary>
        WRITE_MEMORY_BLOCK = 46,
        /// <summary>Reads the limit bytes of the programs from the program number in the parameter on,
        /// as many as one reply holds.</summary>
        READ_PROGRAM_LIMITS = 47,
    }
}
