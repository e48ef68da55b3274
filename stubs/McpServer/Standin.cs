// Stand-in for an MCP server a user connects BrateNex to (McpClient): the Streamable HTTP transport of the
// ModelContextProtocol SDK at /mcp on loopback, with two read-only tools that compute their answers. Started with
// --user and --password it asks for a login the way McpClient signs in: OAuth metadata at
// /.well-known/oauth-authorization-server, a password grant at /oauth/token, and a Bearer token on every /mcp call.
//   dotnet run --project stubs/McpServer -- [--urls http://127.0.0.1:5090] [--user NAME --password SECRET]
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Security.Cryptography;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace McpServer;

public static class Standin
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5090");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddMcpServer(options => options.ServerInfo = new() { Name = "Počty", Version = "1.0" })
            .WithHttpTransport()
            .WithTools<Arithmetic>();
        var app = builder.Build();

        string? user = app.Configuration["user"], password = app.Configuration["password"];
        if (!string.IsNullOrEmpty(user))
        {
            var tokens = new ConcurrentDictionary<string, DateTime>();
            app.MapGet("/.well-known/oauth-authorization-server", (HttpRequest request) => Results.Json(new
            {
                issuer = $"{request.Scheme}://{request.Host}",
                token_endpoint = $"{request.Scheme}://{request.Host}/oauth/token",
                grant_types_supported = new[] { "password" }
            }));
            app.MapPost("/oauth/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                if (form["grant_type"] != "password" || form["username"] != user || form["password"] != password)
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                tokens[token] = DateTime.UtcNow.AddHours(1);
                return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
            });
            app.Use(async (context, next) =>
            {
                var given = context.Request.Headers.Authorization.ToString();
                if (context.Request.Path.StartsWithSegments("/mcp")
                    && !(given.StartsWith("Bearer ") && tokens.TryGetValue(given[7..], out var expires) && expires > DateTime.UtcNow))
                {
                    context.Response.StatusCode = 401;
                    context.Response.Headers.WWWAuthenticate = "Bearer";
                    return;
                }
                await next();
            });
        }
        app.MapMcp("/mcp");
        return app;
    }

    private static async Task Main(string[] args) => await Create(args).RunAsync();
}

[McpServerToolType]
public sealed class Arithmetic
{
    [McpServerTool(Name = "sum", Title = "Součet", ReadOnly = true), Description("Adds up a list of numbers.")]
    public static double Sum([Description("The numbers to add.")] double[] numbers) => numbers.Sum();

    [McpServerTool(Name = "divide", ReadOnly = true), Description("Divides one number by another.")]
    public static double Divide([Description("The number to divide.")] double dividend, [Description("The number to divide by.")] double divisor) =>
        divisor == 0 ? throw new McpException("Division by zero.") : dividend / divisor;
}
