// Stands in for the PELDERIX site: the API that the agent calls, its update manifest, and just enough of the site's own
// pages to drive and read the agent's jobs. Everything is kept in memory. One account: --email and --password;
// the version the manifest serves: --version.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.Create(args);
var email = app.Configuration["email"] ?? "admin@pelderix.example";
var password = app.Configuration["password"] ?? "pelderix";
var version = app.Configuration["version"] ?? "1.2.0";
var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
var agents = new ConcurrentDictionary<string, Agent>();
var unknownKey = Results.Json(new { error = "Unknown agent key." }, statusCode: 401);

Agent? Caller(HttpRequest request, string? agentId = null) =>
    agents.Values.FirstOrDefault(a => a.Key == request.Headers["X-Agent-Key"].ToString() && (agentId is null || a.Id == agentId));
IResult Keep<T>(Agent? agent, Func<Agent, ConcurrentQueue<T>> list, T item)
{
    if (agent is null) return unknownKey;
    if (agent.Deleted) return Results.Json(new { error = "This device was deleted." }, statusCode: 410);
    list(agent).Enqueue(item);
    return Results.Ok();
}

app.MapPost("/api/auth/login", (Login login) => login.Email == email && login.Password == password
    ? Results.Ok(new { token = session })
    : Results.Json(new { error = "Invalid email or password." }, statusCode: 401));

app.MapPost("/api/agents/register", (HttpRequest request, JsonElement registration) =>
{
    if (request.Headers.Authorization != $"Bearer {session}") return Results.Json(new { error = "Sign in first." }, statusCode: 401);
    var agent = new Agent(Guid.NewGuid().ToString("N"), Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), registration, new(), new(), new());
    agents[agent.Id] = agent;
    return Results.Ok(new { agent_id = agent.Id, token = agent.Key, certificate = $"stand-in certificate for {agent.Id}", device_id = registration.GetProperty("device_id").GetString(), interval_seconds = 30 });
});

app.MapPost("/api/agents/telemetry/batch", (HttpRequest request, JsonElement batch) => Keep(Caller(request), a => a.Batches, batch));

app.MapGet("/api/agents/{agentId}/commands", (HttpRequest request, string agentId) =>
{
    if (Caller(request, agentId) is not { } agent) return unknownKey;
    var commands = new List<Command>();
    while (agent.Queue.TryDequeue(out var command)) commands.Add(command);
    return Results.Ok(commands);
});

app.MapPost("/api/agents/{agentId}/command-result", (HttpRequest request, string agentId, JsonElement result) => Keep(Caller(request, agentId), a => a.Results, result));

app.MapGet("/agent-version.json", (HttpRequest request) => new
{
    version,
    windowsUrl = $"http://{request.Host}/downloads/{version}/SysaNia-Setup.exe",
    linuxUrl = $"http://{request.Host}/downloads/{version}/SysaNia"
});

// The site's own pages: list the agents, queue a command for one, delete its device.
app.MapGet("/site/agents", () => agents.Values);

app.MapPost("/site/agents/{agentId}/commands", (string agentId, Command command) =>
{
    if (!agents.TryGetValue(agentId, out var agent)) return Results.NotFound();
    var queued = command with { Id = Guid.NewGuid().ToString("N"), Params = command.Params ?? new() };
    agent.Queue.Enqueue(queued);
    return Results.Ok(queued);
});

app.MapDelete("/site/agents/{agentId}/device", (string agentId) =>
    agents.TryGetValue(agentId, out var agent) && agents.TryUpdate(agentId, agent with { Deleted = true }, agent) ? Results.Ok() : Results.NotFound());

app.Run();

sealed record Login(string Email, string Password);
sealed record Command(string? Id, string Action, Dictionary<string, string>? Params);
sealed record Agent(string Id, string Key, JsonElement Registration, ConcurrentQueue<JsonElement> Batches, ConcurrentQueue<Command> Queue, ConcurrentQueue<JsonElement> Results, bool Deleted = false);
