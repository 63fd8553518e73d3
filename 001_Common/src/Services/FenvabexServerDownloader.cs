using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Common.Services
{
    public static class FenvabexServerDownloader
    {
        private static readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(AppConsts.RequestsTimeoutInSeconds) };

        /// <summary>
        /// Returns the server's JSON (ServerMessagesResponseModel) with the messages for this device
        /// beyond the number it has already shown.
        /// </summary>
        public static async Task<string> DownloadServerMessages(uint serialNumber, byte language, ushort serverMessagesCounter, string deviceSoftwareVersion, string managerVersion)
        {
            string address = $"{AppConsts.DP4ServerMessagesDownloadURL}/files/messages?dp4sn={serialNumber}&language={language}" +
                             $"&counter={serverMessagesCounter}&updateVer={Uri.EscapeDataString(deviceSoftwareVersion)}&appVer={Uri.EscapeDataString(managerVersion)}";

            return await client.GetStringAsync(address);
        }
    }
}
