namespace OBMETRO.SmartCard.Utils.API
{
    /// <summary>
    /// Where a sync service is.
    /// </summary>
    public class ServiceConnection
    {
        /// <summary>
        /// The service's base URL, with no trailing slash.
        /// </summary>
        public string Url { get; set; }
    }
}
