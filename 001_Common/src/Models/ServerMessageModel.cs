/*
 * Plain holder for three text parts: header, body and footer.
 */
namespace Common.Models
{
    public class ServerMessageModel
    {
        public string Header { get; set; }
        public string Body { get; set; }
        public string Footer { get; set; }
    }
}
