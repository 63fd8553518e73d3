// Stand-in for a DiagProg4 device on USB (no device here). It answers each report by the protocol that
// Common.Models names (DiagProdCommand, DiagProdCommandParameter) from its own state: what a write stores,
// a later read returns. A reply without data reports a failed command.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Threading.Tasks;
using Common.Models;
using static Common.Models.DiagProdCommandParameter;

namespace HidLibrary
{
    public class DiagProg4StandIn : IHidDevice
    {
        public const int VendorId = 0x283F;
        public const int ProductId = 0x4400;
        private const int ReportSize = 64;
        private const int BlockSize = 16;
        private const int RegistrationBlocks = REGISTRATION_CHECKSUM - REGISTRATION_DATA;

        private readonly Dictionary<ushort, byte[]> memoryBlocks = new();
        private byte[] pendingReply;

        public event RemovedEventHandler Removed;

        public uint UserSerialNumber { get; } = 0x0001E240;
        public byte[] UniqueSerialNumber { get; } = { 0x4B, 0x31, 0x07, 0xA2, 0x19, 0x5C, 0x00, 0x3E, 0x88, 0x21, 0xF0, 0x6D };
        public uint ActivationCounter { get; } = 5;
        public uint Timestamp { get; } = 1_700_000_000;
        /// <summary>Major, minor, release, build timestamp (big-endian).</summary>
        public byte[] SoftwareVersion { get; } = { 0, 14, 2, 0x65, 0x1F, 0x2A, 0x40 };
        public byte[] HardwareVersion { get; } = { 1, 2, 0, 0x5E, 0x0B, 0xE1, 0x00 };
        public byte[] FirmwareVersion { get; } = { 3, 1, 7, 0x64, 0xA0, 0x3C, 0x80 };
        public byte Language { get; } = 1;
        /// <summary>1 once the stored registration matches its stored checksum (user data only), else 0.</summary>
        public ushort RegistrationDataCounter => (ushort)(RegistrationMatchesChecksum() ? 1 : 0);
        /// <summary>One byte a program number; 0 marks an active program.</summary>
        public byte[] ProgramLimits { get; } = Enumerable.Range(0, 120).Select(program => (byte)(program is 1 or 2 ? 0 : 10)).ToArray();
        public int LogsStored { get; private set; }
        public int Restarts { get; private set; }

        public bool IsOpen { get; private set; }
        /// <summary>
        /// Always true here, whereas HidLibrary's HidDevice checks whether its device is still
        /// present.
        /// </summary>
        public bool IsConnected => true;
        /// <summary>
        /// Here it only decides whether Removed is raised on a restart; HidDevice starts monitoring
        /// the device's presence when it is set.
        /// </summary>
        public bool MonitorDeviceEvents { get; set; }

        /// <summary>
        /// The modes are ignored and no handle is opened; only IsOpen changes.
        /// </summary>
        public void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode) => IsOpen = true;

        public void CloseDevice()
        {
            IsOpen = false;
            pendingReply = null;
        }

        public void Dispose() => CloseDevice();

        /// <summary>
        /// The timeout is ignored: the reply is computed at once and held until the next read, and
        /// a second write before that read replaces it.
        /// </summary>
        public Task<bool> WriteReportAsync(HidReport report, int timeout)
        {
            if (!IsOpen)
            {
                return Task.FromResult(false);
            }

            byte[] written = report.Data;
            var command = (DiagProdCommand)written[1];
            ushort parameter = (ushort)(written[2] << 8 | written[3]);
            byte[] data = written.Skip(4).Take(Math.Max(0, written[0] - 3)).ToArray();

            if (command == DiagProdCommand.UPDATE_AND_RESTART && parameter == (ushort)APPLY_UPDATE_AND_RESTART)
            {
                // The device applies its update files and restarts: no reply, the handle is lost.
                Restarts++;
                CloseDevice();
                if (MonitorDeviceEvents)
                {
                    Removed?.Invoke();
                }
                return Task.FromResult(true);
            }

            byte[] answer = Answer(command, parameter, data);
            pendingReply = new byte[ReportSize];
            pendingReply[0] = (byte)(answer.Length + 3);
            pendingReply[1] = (byte)(written[1] + 64);
            pendingReply[2] = written[2];
            pendingReply[3] = written[3];
            answer.CopyTo(pendingReply, 4);
            return Task.FromResult(true);
        }

        /// <summary>
        /// The timeout is ignored: with no held reply this returns NoDataRead at once, where
        /// HidLibrary waits up to the timeout for an input report.
        /// </summary>
        public Task<HidReport> ReadReportAsync(int timeout)
        {
            var report = new HidReport(ReportSize)
            {
                ReadStatus = !IsOpen ? HidDeviceData.ReadStatus.NotConnected
                    : pendingReply == null ? HidDeviceData.ReadStatus.NoDataRead : HidDeviceData.ReadStatus.Success
            };

            if (IsOpen && pendingReply != null)
            {
                report.Data = pendingReply;
                pendingReply = null;
            }

            return Task.FromResult(report);
        }

        private byte[] Answer(DiagProdCommand command, ushort parameter, byte[] data)
        {
            switch (command)
            {
                case DiagProdCommand.READ_DEVICE_DETAILS:
                    return ReadDetail((DiagProdCommandParameter)parameter);
                case DiagProdCommand.STORE_LOG when parameter == (ushort)STORE_LOG:
                    LogsStored++;
                    return new byte[] { 1 };
                case DiagProdCommand.READ_MEMORY_BLOCK when IsMemoryAddress(parameter):
                    return ReadBlock(parameter);
                case DiagProdCommand.WRITE_MEMORY_BLOCK when IsMemoryAddress(parameter):
                    byte[] block = new byte[BlockSize];
                    Array.Copy(data, block, Math.Min(BlockSize, data.Length));
                    memoryBlocks[parameter] = block;
                    bool accepted = parameter != (ushort)REGISTRATION_CHECKSUM || RegistrationMatchesChecksum();
                    return new byte[] { (byte)(accepted ? 1 : 0) };
                case DiagProdCommand.READ_PROGRAM_LIMITS when parameter < ProgramLimits.Length:
                    return ProgramLimits.Skip(parameter).Take(ReportSize - 4).ToArray();
                default:
                    return Array.Empty<byte>();
            }
        }

        private byte[] ReadDetail(DiagProdCommandParameter detail) => detail switch
        {
            SERIAL_NUMBER => BigEndian(UserSerialNumber),
            UNIQUE_SERIAL_NUMBER => UniqueSerialNumber,
            ACTIVATION_COUNTER => BigEndian(ActivationCounter),
            TIMESTAMP => BigEndian(Timestamp),
            SOFTWARE_VERSION => SoftwareVersion,
            HARDWARE_VERSION => HardwareVersion,
            FIRMWARE_VERSION => FirmwareVersion,
            LANGUAGE => new[] { Language },
            REGISTRATION_DATA_COUNTER => BigEndian(RegistrationDataCounter),
            PROGRAMS_COUNT => BigEndian((ushort)ProgramLimits.Length),
            _ => Array.Empty<byte>()
        };

        private static bool IsMemoryAddress(ushort address)
        {
            return address >= (ushort)REGISTRATION_DATA && address <= (ushort)REGISTRATION_CHECKSUM || address == (ushort)SERVER_MESSAGES_COUNTER;
        }

        private byte[] ReadBlock(ushort address) => memoryBlocks.TryGetValue(address, out byte[] block) ? block.ToArray() : new byte[BlockSize];

        /// <summary>
        /// The stored length and CRC-32 (big-endian) against the stored registration text.
        /// </summary>
        private bool RegistrationMatchesChecksum()
        {
            byte[] checksumBlock = ReadBlock((ushort)REGISTRATION_CHECKSUM);
            byte[] text = Enumerable.Range(0, RegistrationBlocks)
                                    .SelectMany(block => ReadBlock((ushort)((int)REGISTRATION_DATA + block)))
                                    .Take(checksumBlock[0])
                                    .ToArray();

            return checksumBlock[0] > 0 && BigEndian(Crc32.HashToUInt32(text)).SequenceEqual(checksumBlock.Skip(1).Take(4));
        }

        private static byte[] BigEndian(uint value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            return bytes;
        }

        private static byte[] BigEndian(ushort value)
        {
            byte[] bytes = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
            return bytes;
        }
    }
}
