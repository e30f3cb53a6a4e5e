namespace RainDropConnectClient.Models
{
    /// <summary>
    /// One of the user's remote machines, as the RainDrop list returns it.
    /// </summary>
    public class RainDrop
    {
        public string InstanceId { get; set; } = string.Empty;
        public string InstanceName { get; set; } = string.Empty;
        public string RainDropStatus { get; set; } = string.Empty;
        public string AccountId { get; set; } = string.Empty;
    }
}
