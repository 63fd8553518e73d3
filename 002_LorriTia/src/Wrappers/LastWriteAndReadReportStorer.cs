/*
 * Keeps a JSON snapshot of the most recent HID write and read reports in Diagprog4Device,
 * replacing the previous pair on every ReadHidReport exchange. Report bytes are written as
 * hyphen-separated hex pairs, so bytes 0x01 and 0xA0 become "01-A0".
 */
using Common;
using Common.Models;
using HidLibrary;
using Newtonsoft.Json;
using System;

namespace LorriTia.Wrappers
{
    public class LastWriteAndReadReportStorer
    {
        public static void Store(HidReport lastWriteReport, HidReport lastReadReport)
        {
            Diagprog4Device.LastHidWriteReport = JsonConvert.SerializeObject(new DP4ReportLogModel
            {
                Status = lastWriteReport.ReadStatus.ToString(),
                Exists = lastWriteReport.Exists,
                ReportId = lastWriteReport.ReportId,
                Data = BitConverter.ToString(lastWriteReport.Data),
            });

            Diagprog4Device.LastHidReadReport = JsonConvert.SerializeObject(new DP4ReportLogModel
            {
                Status = lastReadReport.ReadStatus.ToString(),
                Exists = lastReadReport.Exists,
                ReportId = lastReadReport.ReportId,
                Data = BitConverter.ToString(lastReadReport.Data),
            });
        }
    }
}
