// Stand-in for the HidLibrary package (not served here): the members the program calls. HidDevices.Enumerate
// returns the DiagProg4 device stand-in (DiagProg4StandIn.cs) instead of the system's HID devices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace HidLibrary
{
    public enum DeviceMode
    {
        Overlapped = 1
    }

    [Flags]
    public enum ShareMode
    {
        ShareRead = 1,
        ShareWrite = 2
    }

    public static class HidDeviceData
    {
        public enum ReadStatus
        {
            Success = 0,
            NoDataRead = 1,
            NotConnected = 2
        }
    }

    public delegate void RemovedEventHandler();

    public class HidReport
    {
        public HidReport(int reportSize)
        {
            Data = new byte[reportSize];
        }

        public byte[] Data { get; set; }
        public HidDeviceData.ReadStatus ReadStatus { get; set; }
        public bool Exists { get; set; } = true;
        public byte ReportId { get; set; }
    }

    public interface IHidDevice : IDisposable
    {
        event RemovedEventHandler Removed;

        bool IsOpen { get; }
        bool IsConnected { get; }
        bool MonitorDeviceEvents { get; set; }

        void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode);
        void CloseDevice();
        Task<bool> WriteReportAsync(HidReport report, int timeout);
        Task<HidReport> ReadReportAsync(int timeout);
    }

    public static class HidDevices
    {
        private static readonly DiagProg4StandIn pluggedDevice = new();

        /// <summary>
        /// The plugged devices with this vendor id and one of the product ids: the DiagProg4 stand-in.
        /// </summary>
        public static IEnumerable<IHidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            return vendorId == DiagProg4StandIn.VendorId && productIds.Contains(DiagProg4StandIn.ProductId)
                ? new IHidDevice[] { pluggedDevice }
                : Array.Empty<IHidDevice>();
        }
    }
}
