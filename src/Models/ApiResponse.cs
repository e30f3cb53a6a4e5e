namespace RainDropConnectClient.Models
{
    /// <summary>
    /// The envelope of an API answer. Success is false when the server reports a failure, and
    /// Message then says why. Data holds what the call returns, where it returns anything.
    /// </summary>
    public class ApiResponse<T>
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public T? Data { get; set; }
    }
}
