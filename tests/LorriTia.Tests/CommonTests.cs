/*
 * Checks the shared library without a device or server: packing a HidCommandModel into a 64-byte
 * report and back, hex text parsing, the reset of the static Diagprog4Device state, the CRC-32
 * hash, registration encryption and the gzip test on server files. Every test calls static
 * converters or services directly and reads only what they return, except the reset test, which
 * writes static state that the other test classes also reset in their constructors.
 */
using System;
using System.Linq;
using System.Text;
using Common;
using Common.Converters;
using Common.Exceptions;
using Common.Models;
using Common.Services;
using Xunit;

namespace LorriTia.Tests
{
    public class CommonTests
    {
        [Fact]
        public void CommandBecomesReportWithLengthCommandParameterHighByteFirstThenData()
        {
            byte[] buffer = HidCommandToBufferConverter.Convert(new HidCommandModel
            {
                Command = 46, Parameter = 0xF193, DataCounter = 2, Data = new byte[] { 7, 8 }
            });

            Assert.Equal(64, buffer.Length);
            // The first byte 5 is DataCounter 2 plus three for the command and the two parameter
            // bytes; 0xF193 goes high byte first as F1 93, then the data 7 and 8, and byte 6 stays
            // zero.
            Assert.Equal(new byte[] { 5, 46, 0xF1, 0x93, 7, 8, 0 }, buffer.Take(7));
        }

        [Fact]
        public void CommandWithMoreDataThanAReportHoldsIsCutAtSixtyBytes()
        {
            byte[] data = Enumerable.Range(1, 62).Select(i => (byte)i).ToArray();

            byte[] buffer = HidCommandToBufferConverter.Convert(new HidCommandModel { Command = 1, DataCounter = 62, Data = data });

            Assert.Equal(64, buffer.Length);
            // Data starts at byte 4, so the 64-byte report has room for data bytes 1 to 60 of the
            // 62, and its last byte is 60.
            Assert.Equal(60, buffer[63]);
        }

        [Fact]
        public void ReportBecomesCommandAndItsDataCountIsClampedToTheBuffer()
        {
            // Length 5 minus the command and two parameter bytes gives DataCounter 2, so the
            // trailing 9 is not part of the data.
            HidCommandModel full = BufferToHidCommandConverter.Convert(new byte[] { 5, 0x6E, 0xF1, 0x9F, 1, 2, 9 });
            // Length 13 asks for ten data bytes but only four follow the header, so the data is
            // cut to those four.
            HidCommandModel clamped = BufferToHidCommandConverter.Convert(new byte[] { 13, 0x43, 0, 1, 1, 2, 3, 4 });
            // Length 1 leaves minus two data bytes once command and parameter are taken off, which
            // comes out as no data rather than an error.
            HidCommandModel negative = BufferToHidCommandConverter.Convert(new byte[] { 1, 0x43, 0, 1, 9 });

            Assert.Equal((0x6E, (ushort)0xF19F, (byte)2), (full.Command, full.Parameter, full.DataCounter));
            Assert.Equal(new byte[] { 1, 2 }, full.Data);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, clamped.Data);
            Assert.Empty(negative.Data);
        }

        [Fact]
        public void ReportOfFourBytesOrFewerMeansTheUsbConnectionWasClosed()
        {
            Assert.Throws<CommunicationClosedViaPluggedUSBPortException>(() => BufferToHidCommandConverter.Convert(new byte[] { 4, 0x43, 0, 1 }));
        }

        [Fact]
        public void HexTextBecomesBytesAndOddLengthThrows()
        {
            Assert.Equal(new byte[] { 0x0A, 0x1F }, StringToByteArrayConverter.Convert("0A1F"));
            // ThrowsAny also passes for a subclass of ArgumentException, so the exact type thrown
            // for the odd length is left open.
            Assert.ThrowsAny<ArgumentException>(() => StringToByteArrayConverter.Convert("0A1"));
        }

        [Fact]
        public void NewInitializationKeepsNothingOfTheEarlierDevice()
        {
            // Every field gets a non-default value first, so each assertion below shows a reset
            // and not a value that was already default.
            Diagprog4Device.IsInitialized = true;
            Diagprog4Device.SerialNumber = "01E240";
            Diagprog4Device.ProgramLimits = new byte[] { 1, 0 };
            Diagprog4Device.RegistrationInformations = new RegistrationDataModel { Name = "Jan" };
            // Null here, so the NotNull check proves the reset puts a new message object in place.
            Diagprog4Device.ServerMessage = null;

            Diagprog4Device.InitializePlatformDiagprog4Device();

            Assert.False(Diagprog4Device.IsInitialized);
            Assert.Equal(string.Empty, Diagprog4Device.SerialNumber);
            Assert.Empty(Diagprog4Device.ProgramLimits);
            Assert.Null(Diagprog4Device.RegistrationInformations.Name);
            Assert.NotNull(Diagprog4Device.ServerMessage);
            Assert.Equal("0.0.0", Diagprog4Device.SoftwareVersion.SoftwareVersionAsString);
        }

        [Fact]
        public void Crc32HashIsTheStandardChecksumInBigEndianOrder()
        {
            using var crc32 = new Crc32ChecksumCalculationService();

            byte[] hash = crc32.ComputeHash(Encoding.ASCII.GetBytes("123456789"));

            // CBF43926 is the well-known CRC-32 check value for the ASCII digits 1 to 9, expected
            // here most significant byte first.
            Assert.Equal(new byte[] { 0xCB, 0xF4, 0x39, 0x26 }, hash);
        }

        [Fact]
        public void EncryptionGivesNewTextSafeFieldsAndLeavesTheInputUntouched()
        {
            var plain = new RegistrationDataModel { Name = "Jan", LastName = "Kowalski", Company = " ", Email = "jan@example.com", Country = "Poland" };

            RegistrationDataModel encrypted = DataEncryptingService.EncryptRegData(plain);

            // The input keeps its fields, so EncryptRegData returns a new model instead of writing
            // into plain.
            Assert.Equal(("Jan", "Kowalski", "jan@example.com", "Poland"), (plain.Name, plain.LastName, plain.Email, plain.Country));
            foreach (string field in new[] { encrypted.Name, encrypted.LastName, encrypted.Company, encrypted.Email, encrypted.Country })
            {
                // Each field, from the one-space Company to the address, decodes to 32 bytes, so
                // for these inputs the output size does not follow the text length.
                Assert.Equal(32, Convert.FromBase64String(field).Length);
            }
            // Two calls on equal input give different text, so each call's output differs even
            // when nothing in the input changed.
            Assert.NotEqual(encrypted.Name, DataEncryptingService.EncryptRegData(plain).Name);
        }

        [Fact]
        public void OnlyGZipDataCountsAsACompressedServerFileAndTooShortDataCannotTell()
        {
            // Starts with 1F 8B, the gzip magic bytes, then compression method 8 (deflate).
            byte[] gzip = { 0x1F, 0x8B, 8, 0, 0, 0, 0, 0, 0, 3, 1 };
            byte[] plain = Encoding.ASCII.GetBytes("FLASH FILE DATA");

            Assert.True(FenvabexServerUploader.IsFileCompressedFenvabexFile(gzip));
            Assert.False(FenvabexServerUploader.IsFileCompressedFenvabexFile(plain));
            // Two bytes hold only the magic number; the check throws for such short data instead
            // of answering false.
            Assert.Throws<FileTooSmallException>(() => FenvabexServerUploader.IsFileCompressedFenvabexFile(new byte[] { 0x1F, 0x8B }));
        }
    }
}
