/*
 * Wraps one HttpClient for the RainDrop API. Each public call builds a path and an anonymous JSON
 * body and hands them to SendAsync. SendAsync attaches the Bearer token when one is held, throws
 * on a non-success HTTP status and deserializes the reply. Calls go in this order: SendEmailAsync,
 * then VerifyCodeAsync, whose success stores the token that the list, credentials and reboot calls
 * then send. ClearAuthToken drops the token.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using RainDropConnectClient.Models;

namespace RainDropConnectClient.Services
{
    /// <summary>
    /// Talks JSON to the RainDrop API at the base URL in RAINDROP_API_URL. A failure that the
    /// server reports in the body comes back as Success = false; an HTTP error status throws.
    /// </summary>
    public class ApiService : IDisposable
    {
        private const string DefaultBaseUrl = "https://webapp.example/api/";
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Set by a successful code verification and sent as a Bearer token with every later
        /// request, until ClearAuthToken.
        /// </summary>
        private string? _authToken;

        public ApiService()
        {
            var baseUrl = Environment.GetEnvironmentVariable("RAINDROP_API_URL") ?? DefaultBaseUrl;
            _httpClient = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
        }

        public Task<ApiResponse<string>> SendEmailAsync(string email)
        {
            return SendAsync<ApiResponse<string>>(HttpMethod.Post, "auth/send-code", new { email });
        }

        public async Task<ApiResponse<string>> VerifyCodeAsync(string code, string email)
        {
            var response = await SendAsync<ApiResponse<string>>(HttpMethod.Post, "auth/verify-code", new { email, code });
            if (response.Success)
            {
                // On success Data carries the token. A failed verification leaves any earlier
                // token in place.
                _authToken = response.Data;
            }
            return response;
        }

        public Task<ApiResponse<List<RainDrop>>> GetRainDropsAsync(string email)
        {
            // The email is escaped so that characters such as '+' or '&' survive in the query
            // string. A GET here sends no body.
            return SendAsync<ApiResponse<List<RainDrop>>>(HttpMethod.Get, $"raindrops?email={Uri.EscapeDataString(email)}", null);
        }

        /// <summary>
        /// Unlike the other calls, the reply is read as a bare ManagementResponse, not inside an
        /// ApiResponse envelope.
        /// </summary>
        public Task<ManagementResponse> GetManagementCredentialsAsync(string instanceId, string email)
        {
            return SendAsync<ManagementResponse>(HttpMethod.Post, "deviceconnect", new { instanceId, email });
        }

        public Task<ApiResponse<string>> RebootRainDropAsync(string instanceId, string email)
        {
            return SendAsync<ApiResponse<string>>(HttpMethod.Post, "reboot", new { instanceId, email });
        }

        public void ClearAuthToken()
        {
            _authToken = null;
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body)
        {
            // Disposing the request also disposes the JSON content attached to it.
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = JsonContent.Create(body);
            }
            if (_authToken != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
            }

            using var response = await _httpClient.SendAsync(request);
            // An error status throws HttpRequestException before the body is read. A caller
            // therefore sees Success = false only for failures that come with a success status.
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<T>())!;
        }
    }
}
