using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using RainDropConnectClient.Services;
using Xunit;

namespace RainDropConnectClient.Tests
{
    public class ApiServiceTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer _server;

        public ApiServiceTests(StandInServer server)
        {
            _server = server;
        }

        [Fact]
        public async Task TakesAUserFromEmailToCredentialsAndReboot()
        {
            const string email = "alice@example.com";
            using var api = new ApiService();

            Assert.True((await api.SendEmailAsync(email)).Success);
            // MailedCode waits for the line the server printed for this email, so verification can
            // only follow a successful send.
            Assert.True((await api.VerifyCodeAsync(_server.MailedCode(email), email)).Success);

            var list = await api.GetRainDropsAsync(email);
            Assert.True(list.Success);
            Assert.Equal(new[] { "Alice Workstation", "Alice Build Box" }, list.Data!.Select(r => r.InstanceName));
            Assert.All(list.Data!, r => Assert.Equal("acct-alice", r.AccountId));
            // Assert.Single both checks that exactly one machine is stopped and returns it for the
            // calls below.
            var stopped = Assert.Single(list.Data!, r => r.RainDropStatus == "stopped");

            var credentials = await api.GetManagementCredentialsAsync(stopped.InstanceId, email);
            Assert.Equal("alice", credentials.Username);
            Assert.Equal("alice-buildbox-pass", credentials.Password);
            Assert.True(string.IsNullOrEmpty(credentials.Ip));
            Assert.Equal("localhost", credentials.Hostname);
            Assert.Equal("stopped", credentials.RainDropStatus);

            // The reboot changes the server's in-memory status, so the second credentials call
            // sees "running" where the first saw "stopped".
            Assert.True((await api.RebootRainDropAsync(stopped.InstanceId, email)).Success);
            Assert.Equal("running", (await api.GetManagementCredentialsAsync(stopped.InstanceId, email)).RainDropStatus);
        }

        [Fact]
        public async Task FailuresTheServerReportsComeBackUnsuccessful()
        {
            const string email = "bob@example.com";
            using var api = new ApiService();

            var unknown = await api.SendEmailAsync("nobody@example.com");
            Assert.False(unknown.Success);
            Assert.False(string.IsNullOrEmpty(unknown.Message));

            Assert.True((await api.SendEmailAsync(email)).Success);
            // The unused code is still read so that its line leaves the shared output queue.
            // Otherwise a later test that signs in with the same email would take this stale code
            // first.
            _server.MailedCode(email);
            Assert.False((await api.VerifyCodeAsync("wrong", email)).Success);
        }

        [Fact]
        public async Task CallsAfterClearAuthTokenAreRefused()
        {
            const string email = "bob@example.com";
            using var api = new ApiService();
            Assert.True((await api.SendEmailAsync(email)).Success);
            Assert.True((await api.VerifyCodeAsync(_server.MailedCode(email), email)).Success);

            api.ClearAuthToken();

            // With no token the request carries no Authorization header, so the server answers
            // 401. EnsureSuccessStatusCode then throws HttpRequestException with that status.
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetRainDropsAsync(email));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        }
    }
}
