namespace Common.Models
{
    /// <summary>
    /// The parameters of DiagProdCommand: the details READ_DEVICE_DETAILS reads, the sub-commands, and
    /// the memory addresses of READ_MEMORY_BLOCK and WRITE_MEMORY_BLOCK.
    /// </summary>
    public enum DiagProdCommandParameter : ushort
    {
        /// <summary>Four bytes, big-endian: the user serial number.</summary>
        SERIAL_NUMBER = 0x0001,
        /// <summary>The unique serial number bytes.</summary>
        UNIQUE_SERIAL_NUMBER = 0x0002,
        /// <summary>Four bytes, big-endian.</summary>
        ACTIVATION_COUNTER = 0x0003,
        /// <summary>Four bytes, big-endian.</summary>
        TIMESTAMP = 0x0004,
        /// <summary>Major, minor, release, then the four-byte big-endian build timestamp; the same
        /// layout for the three versions.</summary>
        SOFTWARE_VERSION = 0x0005,
        HARDWARE_VERSION = 0x0006,
        FIRMWARE_VERSION = 0x0007,
        /// <summary>One byte.</summary>
        LANGUAGE = 0x0008,
        /// <summary>Two bytes, big-endian.</summary>
        REGISTRATION_DATA_COUNTER = 0x0009,
        /// <summary>Two bytes, big-endian: how many programs have a limit byte.</summary>
        PROGRAMS_COUNT = 0x000A,

        /// <summary>Sub-command of UPDATE_AND_RESTART.</summary>
        APPLY_UPDATE_AND_RESTART = 0x0002,
        /// <summary>Sub-command of STORE_LOG.</summary>
        STORE_LOG = 0x0010,

        /// <summary>First block of the registration text ("name\nlast name\ncompany\ne-mail\ncountry\n",
        /// UTF-8, 160 bytes at most); the following blocks take the next addresses.</summary>
        REGISTRATION_DATA = 0xF193,
        /// <summary>The registration text's length, then its CRC-32 as four big-endian bytes.</summary>
        REGISTRATION_CHECKSUM = 0xF19F,
        /// <summary>Two bytes, big-endian: how many server messages the device has shown.</summary>
        SERVER_MESSAGES_COUNTER = 0xF1A0,
    }
}
