/*
 * Reads the device's details over HID, and writes one of them, with one command per exchange.
 * Every method goes through Send, which packs a command byte, a 16-bit parameter and an optional
 * payload into a HidCommandModel and passes it to PlatformDiagprog4Device.ReadHidReport with
 * response checking turned on. Fixed details come through READ_DEVICE_DETAILS, where the parameter
 * selects the detail, while the registration text and the server-message counter sit in memory
 * blocks addressed through READ_MEMORY_BLOCK. Multi-byte numbers in replies are big-endian, and
 * values that span several replies are gathered until long enough and then cut to size.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Common;
using Common.Models;
using Common.Services;
using HidLibrary;

namespace LorriTia.Services.DeviceInitialization
{
    /// <summary>
    /// Reads the device's details through the open device handle. Every read checks that the device
    /// did not report a failure.
    /// </summary>
    public class DeviceInitializationService : IDeviceInitializationService
    {
        /// <summary>
        /// Size of the payload written by SetNewServerMessagesCounter; the whole block is sent even
        /// though the counter fills only two bytes.
        /// </summary>
        private const int MemoryBlockSize = 16;

        /// <summary>
        /// Lists HID devices that match the vendor ID and either of the two product IDs.
        /// </summary>
        public IEnumerable<IHidDevice> GetHidDevices()
        {
            return HidDevices.Enumerate(AppConsts.HIDVendorId, AppConsts.HIDProductId1, AppConsts.HIDProductId2);
        }

        /// <summary>
        /// Four bytes, big-endian: the user serial number; the last three are the serial number text.
        /// </summary>
        public Task<byte[]> GetDeviceSerialNumberData() => ReadDeviceDetail(DiagProdCommandParameter.SERIAL_NUMBER);

        public async Task<string> GetDeviceUniqueSerialNumber()
        {
            // Convert.ToHexString gives two uppercase hex digits per byte, so the bytes 0x0A, 0xFF
            // become "0AFF".
            return Convert.ToHexString(await ReadDeviceDetail(DiagProdCommandParameter.UNIQUE_SERIAL_NUMBER));
        }

        public async Task<uint> GetDeviceActivationCounter()
        {
            // Only the first four reply bytes are read, big-endian: 00 00 01 02 gives 258. A
            // shorter reply throws ArgumentOutOfRangeException.
            return BinaryPrimitives.ReadUInt32BigEndian(await ReadDeviceDetail(DiagProdCommandParameter.ACTIVATION_COUNTER));
        }

        public async Task<uint> GetDeviceTimestamp()
        {
            // Read like the activation counter, as a big-endian 32-bit value from the first four
            // bytes.
            return BinaryPrimitives.ReadUInt32BigEndian(await ReadDeviceDetail(DiagProdCommandParameter.TIMESTAMP));
        }

        public Task<VersionUpdateModel> GetDeviceSoftwareUpdateVersion() => ReadVersion(DiagProdCommandParameter.SOFTWARE_VERSION);

        public async Task<string> GetDeviceHardwareUpdateVersion()
        {
            // Only Major.Minor.Release is kept: bytes 2, 1, 7 give "2.1.7", and the build
            // timestamp is dropped. The firmware read below works the same way.
            return (await ReadVersion(DiagProdCommandParameter.HARDWARE_VERSION)).SoftwareVersionAsString;
        }

        public async Task<string> GetDeviceFirmwareUpdateVersion()
        {
            return (await ReadVersion(DiagProdCommandParameter.FIRMWARE_VERSION)).SoftwareVersionAsString;
        }

        /// <summary>
        /// Every program's limit byte, read in as many exchanges as the device needs.
        /// </summary>
        public async Task<byte[]> GetDeviceProgramLimits()
        {
            // The program count is the first two reply bytes, big-endian; a count of zero skips
            // the loop and returns an empty array.
            int programsCount = BinaryPrimitives.ReadUInt16BigEndian(await ReadDeviceDetail(DiagProdCommandParameter.PROGRAMS_COUNT));
            List<byte> limits = new(programsCount);

            // Each request asks for limits starting at the number already collected. If every
            // reply carried 16 bytes, 40 programs would take offsets 0, 16 and 32 and yield 48
            // bytes.
            while (limits.Count < programsCount)
            {
                limits.AddRange(await Send(DiagProdCommand.READ_PROGRAM_LIMITS, (ushort)limits.Count));
            }

            // Cuts off any overshoot from the last reply, so the 48 bytes in the example above
            // become 40.
            return limits.Take(programsCount).ToArray();
        }

        public async Task<ushort> GetRegistrationDataCounter()
        {
            return BinaryPrimitives.ReadUInt16BigEndian(await ReadDeviceDetail(DiagProdCommandParameter.REGISTRATION_DATA_COUNTER));
        }

        public async Task<byte> GetDeviceLanguage()
        {
            // Only the first reply byte is used.
            return (await ReadDeviceDetail(DiagProdCommandParameter.LANGUAGE))[0];
        }

        public async Task<bool> IsDeviceRegistered()
        {
            // True only when ReadRegistrationText finds a non-zero length and a matching CRC-32.
            return await ReadRegistrationText() != null;
        }

        /// <summary>
        /// The registration text split back into its fields (one a line).
        /// </summary>
        public async Task<RegistrationDataModel> GetRegistrationInformations()
        {
            // With no valid registration the empty string splits into one empty line, so Name
            // becomes "" and the other four fields null. Lines beyond the fifth are ignored.
            string[] fields = (await ReadRegistrationText() ?? string.Empty).Split('\n');

            return new RegistrationDataModel
            {
                Name = fields.ElementAtOrDefault(0),
                LastName = fields.ElementAtOrDefault(1),
                Company = fields.ElementAtOrDefault(2),
                Email = fields.ElementAtOrDefault(3),
                Country = fields.ElementAtOrDefault(4),
            };
        }

        public async Task<ushort> GetServerMessagesCounter()
        {
            // The enum value doubles as a memory-block address, and the counter is the block's
            // first two bytes, big-endian.
            return BinaryPrimitives.ReadUInt16BigEndian(await ReadMemoryBlock((ushort)DiagProdCommandParameter.SERVER_MESSAGES_COUNTER));
        }

        public async Task SetNewServerMessagesCounter(ushort serverMessagesCounter)
        {
            // The block starts zeroed, so every byte after the counter is written as zero.
            byte[] block = new byte[MemoryBlockSize];
            // For example, 300 is stored as 0x01 0x2C followed by fourteen zero bytes.
            BinaryPrimitives.WriteUInt16BigEndian(block, serverMessagesCounter);
            await Send(DiagProdCommand.WRITE_MEMORY_BLOCK, (ushort)DiagProdCommandParameter.SERVER_MESSAGES_COUNTER, block);
        }

        /// <summary>
        /// The stored registration text when the stored length and CRC-32 match it; null when the
        /// device holds no valid registration.
        /// </summary>
        private static async Task<string> ReadRegistrationText()
        {
            // Byte 0 of this block holds the text length (at most 255) and bytes 1 to 4 hold the
            // expected CRC-32.
            byte[] checksumBlock = await ReadMemoryBlock((ushort)DiagProdCommandParameter.REGISTRATION_CHECKSUM);
            int length = checksumBlock[0];

            // A stored length of zero means no registration, and no data blocks are read.
            if (length == 0)
            {
                return null;
            }

            List<byte> text = new();
            // Reads consecutive blocks from the data address until at least length bytes have
            // arrived. If blocks were 16 bytes each, a length of 40 would read three blocks.
            for (ushort address = (ushort)DiagProdCommandParameter.REGISTRATION_DATA; text.Count < length; address++)
            {
                text.AddRange(await ReadMemoryBlock(address));
            }

            // Cut to the stored length, so 48 gathered bytes become 40.
            byte[] registrationBytes = text.Take(length).ToArray();
            using Crc32ChecksumCalculationService crc32 = new();

            // The computed hash is compared byte for byte with bytes 1 to 4 of the checksum block.
            // Any difference returns null, exactly as an empty registration does.
            return crc32.ComputeHash(registrationBytes).SequenceEqual(checksumBlock.Skip(1).Take(4))
                ? Encoding.UTF8.GetString(registrationBytes)
                : null;
        }

        private static async Task<VersionUpdateModel> ReadVersion(DiagProdCommandParameter version)
        {
            // The reply must hold at least seven bytes: three version bytes, then a big-endian
            // 32-bit timestamp starting at byte 3.
            byte[] data = await ReadDeviceDetail(version);

            return new VersionUpdateModel
            {
                Major = data[0],
                Minor = data[1],
                Release = data[2],
                BuildTimestamp = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(3)),
            };
        }

        /// <summary>
        /// Detail reads send no payload; the parameter alone selects which detail the device
        /// returns.
        /// </summary>
        private static Task<byte[]> ReadDeviceDetail(DiagProdCommandParameter detail) => Send(DiagProdCommand.READ_DEVICE_DETAILS, (ushort)detail);

        /// <summary>
        /// Memory-block reads send no payload; the parameter is the block address.
        /// </summary>
        private static Task<byte[]> ReadMemoryBlock(ushort address) => Send(DiagProdCommand.READ_MEMORY_BLOCK, address);

        private static Task<byte[]> Send(DiagProdCommand command, ushort parameter, byte[] data = null)
        {
            // A missing payload becomes an empty array, so DataCounter is zero for every read.
            data ??= new byte[0];

            // DataCounter is the payload length cast to a byte; the only payload sent here is the
            // 16-byte block.
            return PlatformDiagprog4Device.ReadHidReport(new HidCommandModel
            {
                Command = (byte)command,
                Parameter = parameter,
                DataCounter = (byte)data.Length,
                Data = data
            }, checkResponseValidity: true);
        }
    }
}
