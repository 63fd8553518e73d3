/*
 * Drives the report exchange of PlatformDiagprog4Device and the device services against
 * DiagProg4StandIn, and against EchoingDevice for replies whose echo is wrong. The constructor
 * resets the static device state and the cancel flag, puts the device found by GetHidDevices into
 * DeviceDirectHandler and opens it, so each test starts with one open device; a test that swaps
 * the handler needs no undo, as xUnit builds a new instance, and so runs the constructor again,
 * for every test. View models get null for their other dependencies, and their private methods are
 * called through Reflect.Call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Exceptions;
using Common.Models;
using HidLibrary;
using LorriTia.Services.DeviceInitialization;
using LorriTia.Services.DeviceUpdate;
using LorriTia.ViewModels;
using Xunit;

namespace LorriTia.Tests
{
    /// <summary>
    /// The device exchange and the device services, against the DiagProg4 stand-in that HidDevices.Enumerate
    /// hands the program.
    /// </summary>
    public class DeviceExchangeTests
    {
        /// <summary>
        /// One per test, since xUnit makes a new instance of the class for each test.
        /// </summary>
        private readonly DeviceInitializationService service = new();
        private readonly DiagProg4StandIn device;

        public DeviceExchangeTests()
        {
            Diagprog4Device.InitializePlatformDiagprog4Device();
            SharedResources.CancelOperationRequested = false;
            // Single fails the test when GetHidDevices finds no device or more than one; the cast
            // fails for any other device type.
            device = (DiagProg4StandIn)service.GetHidDevices().Single();
            PlatformDiagprog4Device.DeviceDirectHandler = device;
            // Opened here, so the update test can see the restart leave it closed.
            device.OpenDevice(DeviceMode.Overlapped, DeviceMode.Overlapped, ShareMode.ShareRead | ShareMode.ShareWrite);
        }

        /// <summary>
        /// Asks for one device detail, the language, with no data; most tests use it as a plain
        /// request whose answer is one known byte.
        /// </summary>
        private static HidCommandModel ReadLanguage() => new()
        {
            Command = (byte)DiagProdCommand.READ_DEVICE_DETAILS,
            Parameter = (ushort)DiagProdCommandParameter.LANGUAGE
        };

        [Fact]
        public async Task ExchangeReturnsTheReplyDataAndKeepsTheLastExchange()
        {
            byte[] data = await PlatformDiagprog4Device.ReadHidReport(ReadLanguage());

            Assert.Equal(new[] { device.Language }, data);
            // The written report has length 3 (command and parameter, no data), command 03 and
            // parameter 00 08; the reply's length 4 adds one data byte, and its command 43 is the
            // request's 03 plus 64, the same echo EchoingDevice builds.
            Assert.Contains("\"Data\":\"03-03-00-08-00", Diagprog4Device.LastHidWriteReport);
            Assert.Contains("\"Data\":\"04-43-00-08-01-00", Diagprog4Device.LastHidReadReport);
        }

        [Fact]
        public async Task MismatchedEchoIsRetriedOnAReopenedHandleAndTheFifthExchangeGivesUp()
        {
            // The first two replies carry a wrong command byte, so the exchange needs three
            // writes, and each failed attempt reopens the handle, giving two reopens.
            var flaky = new EchoingDevice { WrongReplies = 2 };
            PlatformDiagprog4Device.DeviceDirectHandler = flaky;

            byte[] data = await PlatformDiagprog4Device.ReadHidReport(ReadLanguage());

            Assert.Equal(new byte[] { 9 }, data);
            Assert.Equal((3, 2), (flaky.Writes, flaky.Reopens));

            // Five wrong replies outlast every attempt: the fifth write is the last one, after
            // which the exchange throws.
            var broken = new EchoingDevice { WrongReplies = 5 };
            PlatformDiagprog4Device.DeviceDirectHandler = broken;

            await Assert.ThrowsAsync<CouldNotGetValidResponseFromTheDeviceException>(() => PlatformDiagprog4Device.ReadHidReport(ReadLanguage()));
            Assert.Equal(5, broken.Writes);
        }

        [Fact]
        public async Task CancelRequestStopsTheNextExchangeOnceAndIsCleared()
        {
            // Set before the call, the flag stops the exchange before anything is written, as the
            // empty LastHidWriteReport shows, and it is cleared so the next exchange runs.
            SharedResources.CancelOperationRequested = true;

            await Assert.ThrowsAsync<OperationCancelledByUserException>(() => PlatformDiagprog4Device.ReadHidReport(ReadLanguage()));

            Assert.False(SharedResources.CancelOperationRequested);
            Assert.Equal(string.Empty, Diagprog4Device.LastHidWriteReport);
        }

        [Fact]
        public async Task ReplyWithoutDataFailsTheCheckedRead()
        {
            // The device answers this parameter with no data: the plain read returns an empty
            // array, while the read with true as second argument treats that as an invalid reply.
            var unknownDetail = new HidCommandModel { Command = (byte)DiagProdCommand.READ_DEVICE_DETAILS, Parameter = 0x7777 };

            Assert.Empty(await PlatformDiagprog4Device.ReadHidReport(unknownDetail));
            await Assert.ThrowsAsync<CouldNotGetValidResponseFromTheDeviceException>(() => PlatformDiagprog4Device.ReadHidReport(unknownDetail, true));
        }

        [Fact]
        public async Task UpdateCommandMakesTheDeviceRestartWithoutReadingAReply()
        {
            int restarts = device.Restarts;

            // The device restarts on this command and closes its handle; no reply is read, so
            // LastHidReadReport stays empty.
            await new DeviceUpdateService(null, null, null).PerformUpdateAndResetTheDevice();

            Assert.Equal(restarts + 1, device.Restarts);
            Assert.False(device.IsOpen);
            Assert.Equal(string.Empty, Diagprog4Device.LastHidReadReport);
        }

        [Fact]
        public async Task InitializationReadsEveryDetailOfTheDevice()
        {
            // Only the service and the two private serial-number parsers are used here, so the
            // other seven arguments are null.
            var initialization = new DeviceInitializationViewModel(null, null, null, service, null, null, null, null);

            byte[] serialNumberData = await service.GetDeviceSerialNumberData();

            // The same serial-number data gives both the user serial 123456 and its hex text
            // 01E240, since 123456 is 0x1E240 written as six hex digits.
            Assert.Equal(123456u, Reflect.Call(initialization, "GetDeviceUserSerialNumber", serialNumberData));
            Assert.Equal("01E240", Reflect.Call(initialization, "GetDeviceSerialNumber", serialNumberData));
            Assert.Equal("4B3107A2195C003E8821F06D", await service.GetDeviceUniqueSerialNumber());
            Assert.Equal(device.ActivationCounter, await service.GetDeviceActivationCounter());
            Assert.Equal(1_700_000_000u, await service.GetDeviceTimestamp());
            VersionUpdateModel software = await service.GetDeviceSoftwareUpdateVersion();
            Assert.Equal(("0.14.2", 0x651F2A40u), (software.SoftwareVersionAsString, software.BuildTimestamp));
            Assert.Equal("1.2.0", await service.GetDeviceHardwareUpdateVersion());
            Assert.Equal("3.1.7", await service.GetDeviceFirmwareUpdateVersion());
            Assert.Equal(device.ProgramLimits, await service.GetDeviceProgramLimits());
            Assert.Equal(device.RegistrationDataCounter, await service.GetRegistrationDataCounter());
            Assert.Equal(device.Language, await service.GetDeviceLanguage());
        }

        [Fact]
        public async Task ServerMessagesCounterWrittenIsReadBack()
        {
            // 513 is above 255, so reading it back shows the counter keeps more than one byte.
            await service.SetNewServerMessagesCounter(513);

            Assert.Equal(513, await service.GetServerMessagesCounter());
        }

        [Fact]
        public async Task RegistrationWrittenToTheDeviceIsReadBackAndTooLongDataIsRefused()
        {
            var registration = new RegistrationViewModel(null, null, null);
            // Zoë has a letter outside ASCII, and the empty Company comes back as one space, as
            // the stored tuple below shows.
            var data = new RegistrationDataModel { Name = "Zoë", LastName = "Kowalska", Company = "", Email = "zoe@example.com", Country = "Poland" };

            await (Task)Reflect.Call(registration, "WriteRegistrationDataToDevice", data);

            Assert.True(await service.IsDeviceRegistered());
            Assert.Equal(1, await service.GetRegistrationDataCounter());
            RegistrationDataModel stored = await service.GetRegistrationInformations();
            Assert.Equal(("Zoë", "Kowalska", " ", "zoe@example.com", "Poland"), (stored.Name, stored.LastName, stored.Company, stored.Email, stored.Country));

            // A 150-character Company makes the data longer than the device accepts, so the write
            // throws instead of sending it.
            data.Company = new string('x', 150);
            await Assert.ThrowsAsync<RegistrationDataTooLongException>(() => (Task)Reflect.Call(registration, "WriteRegistrationDataToDevice", data));
        }

        [Fact]
        public async Task SupportDataAsksTheDeviceToStoreItsLogs()
        {
            // Read first, so the check counts only the request made by CreateNewestLogFile.
            int logsStored = device.LogsStored;

            await (Task)Reflect.Call(new SupportDataSendingViewModel(null, null, null, null), "CreateNewestLogFile");

            Assert.Equal(logsStored + 1, device.LogsStored);
        }

        /// <summary>
        /// Echoes each report, with a wrong command byte in the first WrongReplies replies.
        /// </summary>
        private class EchoingDevice : IHidDevice
        {
            /// <summary>
            /// The last report written, whose command and parameter bytes the next reply echoes.
            /// </summary>
            private byte[] written;

            public int WrongReplies { get; init; }
            public int Writes { get; private set; }
            public int Reopens { get; private set; }
            /// <summary>
            /// Starts open, so Reopens counts only the OpenDevice calls made after a failed
            /// exchange.
            /// </summary>
            public bool IsOpen { get; private set; } = true;
            public bool IsConnected => true;
            public bool MonitorDeviceEvents { get; set; }

            public event RemovedEventHandler Removed { add { } remove { } }

            public void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode)
            {
                IsOpen = true;
                Reopens++;
            }

            public void CloseDevice() => IsOpen = false;

            public void Dispose() => IsOpen = false;

            /// <summary>
            /// Counts every write; ReadReportAsync compares this count with WrongReplies to decide
            /// whether the reply is wrong.
            /// </summary>
            public Task<bool> WriteReportAsync(HidReport report, int timeout)
            {
                Writes++;
                written = report.Data.ToArray();
                return Task.FromResult(true);
            }

            public Task<HidReport> ReadReportAsync(int timeout)
            {
                byte[] reply = new byte[64];
                // Length 4 means command, two parameter bytes and the single data byte 9 set
                // below.
                reply[0] = 4;
                // The right echo is the request's command plus 64; while Writes is at most
                // WrongReplies the byte is one higher, so with WrongReplies 2 the first two
                // replies are wrong and the third is right.
                reply[1] = (byte)(written[1] + 64 + (Writes <= WrongReplies ? 1 : 0));
                reply[2] = written[2];
                reply[3] = written[3];
                reply[4] = 9;
                return Task.FromResult(new HidReport(64) { Data = reply });
            }
        }
    }
}
