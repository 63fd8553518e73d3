using System.Collections.Generic;

namespace Common.Models
{
    /// <summary>
    /// The messages the server holds for a device beyond the counter the device sent.
    /// </summary>
    public class ServerMessagesResponseModel
    {
        public List<ServerMessageModel> Messages { get; set; }
    }
}
