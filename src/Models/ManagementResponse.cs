namespace RainDropConnectClient.Models
{
    /// <summary>
    /// The answer to a deviceconnect request: the credentials and address used to connect to a
    /// RainDrop, and its current status.
    /// </summary>
    public class ManagementResponse
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Ip { get; set; } = string.Empty;
        public string Hostname { get; set; } = string.Empty;
        public string RainDropStatus { get; set; } = string.Empty;
    }
}
