// Stand-in for the RainDrop API server, which can't be had here: the real one commands the users'
// remote machines. It serves the client's contract from accounts.json beside it, keeps all state
// in memory, and "mails" each sign-in code by printing it on its console.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.Create(args);

var accounts = JsonSerializer.Deserialize<List<Account>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")), JsonSerializerOptions.Web)!;
var codes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var tokens = new ConcurrentDictionary<string, string>();

Account? FindAccount(string? email) =>
    accounts.FirstOrDefault(account => string.Equals(account.Email, email, StringComparison.OrdinalIgnoreCase));

// The account of the request's Bearer token, when that token was handed out for this email.
Account? Authorized(HttpRequest request, string email)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header["Bearer ".Length..], out var owner)
        && string.Equals(owner, email, StringComparison.OrdinalIgnoreCase) ? FindAccount(owner) : null;
}

IResult ForMachine(HttpRequest request, MachineRequest body, Func<Machine, object> answer)
{
    var account = Authorized(request, body.Email);
    if (account is null)
    {
        return Results.Unauthorized();
    }
    var machine = account.RainDrops.FirstOrDefault(m => m.InstanceId == body.InstanceId);
    return machine is null ? Results.NotFound() : Results.Ok(answer(machine));
}

var api = app.MapGroup("/api");

api.MapPost("/auth/send-code", (EmailRequest body) =>
{
    if (FindAccount(body.Email) is null)
    {
        return Results.Ok(new { success = false, message = "No RainDrop account uses this email." });
    }
    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    codes[body.Email] = code;
    Console.WriteLine($"Mail to {body.Email}: your RainDrop Connect code is {code}");
    return Results.Ok(new { success = true, message = "Code sent." });
});

api.MapPost("/auth/verify-code", (VerifyRequest body) =>
{
    if (!codes.TryGetValue(body.Email, out var code) || code != body.Code)
    {
        return Results.Ok(new { success = false, message = "The code is wrong." });
    }
    codes.TryRemove(body.Email, out _);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = body.Email;
    return Results.Ok(new { success = true, message = "Code verified.", data = token });
});

api.MapGet("/raindrops", (HttpRequest request, string email) =>
    Authorized(request, email) is { } account
        ? Results.Ok(new
        {
            success = true,
            data = account.RainDrops.Select(m => new { m.InstanceId, m.InstanceName, m.RainDropStatus, account.AccountId }),
        })
        : Results.Unauthorized());

api.MapPost("/deviceconnect", (HttpRequest request, MachineRequest body) =>
    ForMachine(request, body, m => new { m.Username, m.Password, m.Ip, m.Hostname, m.RainDropStatus }));

api.MapPost("/reboot", (HttpRequest request, MachineRequest body) =>
    ForMachine(request, body, m =>
    {
        m.RainDropStatus = "running";
        return new { success = true, message = $"{m.InstanceName} is rebooting." };
    }));

app.Run();

record EmailRequest(string Email);
record VerifyRequest(string Email, string Code);
record MachineRequest(string InstanceId, string Email);

class Account
{
    public string Email { get; set; } = "";
    public string AccountId { get; set; } = "";
    public List<Machine> RainDrops { get; set; } = [];
}

class Machine
{
    public string InstanceId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string RainDropStatus { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string? Ip { get; set; }
    public string? Hostname { get; set; }
}
