using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Common.Services
{
    /// <summary>
    /// Sends exception and diagnostic details, with the device's serial number and its last HID
    /// exchange, to the log service. Sending runs in the background; a log that cannot be sent is
    /// dropped and never reaches the caller.
    /// </summary>
    public class LogglyLogStorageService
    {
        private readonly IHttpClientFactory httpClientFactory;

        public LogglyLogStorageService(IHttpClientFactory httpClientFactory)
        {
            this.httpClientFactory = httpClientFactory;
        }

        /// <param name="exception">May be null when only a message is logged.</param>
        public void StoreExceptionDetails(Exception exception, string additionalInfos, string moreAdditionalInfos = "")
        {
            Send("Exception", exception?.ToString() ?? string.Empty, additionalInfos + moreAdditionalInfos);
        }

        public void StoreDiagnosticDetails(string error, string managerVersion)
        {
            Send("Diagnostic", error, managerVersion);
        }

        private void Send(string eventType, string details, string additionalInfos)
        {
            string logEvent = JsonConvert.SerializeObject(new
            {
                EventType = eventType,
                Details = details,
                AdditionalInfos = additionalInfos,
                Diagprog4Device.SerialNumber,
                Diagprog4Device.UniqueSerialNumber,
                DeviceSoftwareVersion = Diagprog4Device.SoftwareVersion?.SoftwareVersionAsString,
                Diagprog4Device.LastHidWriteReport,
                Diagprog4Device.LastHidReadReport,
            });

            _ = PostAsync(logEvent);
        }

        private async Task PostAsync(string logEvent)
        {
            try
            {
                HttpClient client = httpClientFactory.CreateClient(AppConsts.HttpClientName);
                using StringContent content = new(logEvent, Encoding.UTF8, "application/json");
                await client.PostAsync(AppConsts.LogglyAPIPublicKey, content);
            }
            catch (Exception)
            {
                // Logging must never break the operation that is being logged.
            }
        }
    }
}
