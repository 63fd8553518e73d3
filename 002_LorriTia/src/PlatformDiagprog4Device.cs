/*
 * Sends one command to the HID device through the static handle and returns the data from the
 * device's reply. Each attempt writes a 64-byte report, waits, and reads a reply. The write/read
 * pair is recorded, and then the reply header is checked against the command. A mismatch makes the
 * handle reopen and the exchange repeat. DeviceDirectHandler is shared state and must be open
 * before any call. A pending user cancellation is only checked, and cleared, on entry, so a call
 * already retrying runs on.
 */
using Common;
using Common.Converters;
using Common.Exceptions;
using Common.Models;
using LorriTia.Wrappers;
using HidLibrary;
using System;
using System.Threading.Tasks;

namespace LorriTia
{
    public static class PlatformDiagprog4Device
    {
        public static IHidDevice DeviceDirectHandler { get; set; }

        public static async Task<byte[]> ReadHidReport(HidCommandModel hidCommand, bool checkResponseValidity = false, bool isWaitingForResponse = true)
        {
            if (SharedResources.CancelOperationRequested)
            {
                // The flag is reset before throwing, so one cancellation request stops only one
                // call.
                SharedResources.CancelOperationRequested = false;
                throw new OperationCancelledByUserException();
            }

            var hidSendReport = new HidReport(64)
            {
                Data = HidCommandToBufferConverter.Convert(hidCommand)
            };

            // A command the device answers by restarting gets no reply to read.
            if (!isWaitingForResponse)
            {
                await DeviceDirectHandler.WriteReportAsync(hidSendReport, AppConsts.HIDTimeoutInSeconds * 1000);
                // The caller gets an empty array rather than reply data when no reply is awaited.
                return new byte[0];
            }

            var hidReadCounter = 0;

            HidReport hidReadReport;
            bool isReadReportValid;
            do
            {
                var timeoutMilliseconds = AppConsts.HIDTimeoutInSeconds * 1000;

                await DeviceDirectHandler.WriteReportAsync(hidSendReport, timeoutMilliseconds);

                await Task.Delay(TimeSpan.FromSeconds(AppConsts.HIDDelayBetweenWriteAndReadInSeconds));

                hidReadReport = await DeviceDirectHandler.ReadReportAsync(timeoutMilliseconds);

                // Storing happens on every attempt, so after a failure the last exchange that went
                // wrong stays available.
                LastWriteAndReadReportStorer.Store(hidSendReport, hidReadReport);

                // A failed check also closes and reopens the handle, so the next attempt writes
                // through a fresh connection.
                isReadReportValid = IsHidReadReportValid(hidSendReport, hidReadReport);

                hidReadCounter++;

                // A fifth exchange whose reply still does not match gives up.
                if (!isReadReportValid && hidReadCounter == 5)
                {
                    throw new CouldNotGetValidResponseFromTheDeviceException();
                }
            }
            while (!isReadReportValid);

            var response = BufferToHidCommandConverter.Convert(hidReadReport.Data);

            if (checkResponseValidity)
            {
                // Checking the decoded reply is left to Diagprog4Device and is only done when the
                // caller asks for it.
                Diagprog4Device.CheckResponseValidity(response);
            }

            return response.Data;
        }

        private static bool IsHidReadReportValid(HidReport sentReport, HidReport readReport)
        {
            // The reply's byte 1 must be the sent byte 1 plus 64, so a sent 0x01 needs 0x41.
            // Because the sum is an int, a sent byte of 192 or more can never match.
            var idSentEqualsToIdRead = sentReport.Data[1] + 64 == readReport.Data[1];
            var commandIdSentEqualsToCommandIdRead = sentReport.Data[2] == readReport.Data[2];
            // Bytes 2 and 3 must echo the sent values exactly, and byte 0 is not compared.
            var dataIndexSentEqualsToDataIndexRead = sentReport.Data[3] == readReport.Data[3];

            var result = idSentEqualsToIdRead && commandIdSentEqualsToCommandIdRead && dataIndexSentEqualsToDataIndexRead;

            if (!result)
            {
                DeviceDirectHandler.CloseDevice();
                DeviceDirectHandler.Dispose();
                // The handle is reopened in overlapped mode with shared read and write access.
                DeviceDirectHandler.OpenDevice(DeviceMode.Overlapped, DeviceMode.Overlapped, ShareMode.ShareRead | ShareMode.ShareWrite);
            }

            return result;
        }
    }
}
