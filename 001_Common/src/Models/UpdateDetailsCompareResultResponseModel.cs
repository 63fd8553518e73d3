namespace Common.Models
{
    /// <summary>
    /// The update server's answer to the version comparison: whether the device already runs the latest
    /// update.
    /// </summary>
    public class UpdateDetailsCompareResultResponseModel
    {
        public bool IsLatest { get; set; }
    }
}
