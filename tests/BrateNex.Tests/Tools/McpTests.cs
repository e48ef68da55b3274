/*
 * Runs the MCP server from stubs/McpServer inside the test process on a loopback port. McpClient
 * is then driven against it as the window and the model would use it: connect, list the tools,
 * turn them into model tools and call them through ToolTests.Call. Login arguments passed to start
 * make the server require a user name and password. The tests then supply those correctly, wrongly
 * or not at all.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Builder;

namespace BrateNex.Tests.Tools;

/// <summary>The user's MCP servers, played by stubs/McpServer on a free loopback port.</summary>
public class McpTests
{
    private static async Task<(WebApplication server, string url)> start(params string[] login)
    {
        // Port 0 lets the system pick a free port, so the real address is only known from
        // server.Urls once StartAsync has finished.
        var server = global::McpServer.Standin.Create(["--urls", "http://127.0.0.1:0", .. login]);
        await server.StartAsync();
        // Single expects exactly one bound address, and "/mcp" is appended as the endpoint path
        // the client connects to.
        return (server, server.Urls.Single() + "/mcp");
    }

    /// <summary>Connects as the window does, lists the tools and calls one as the model would.</summary>
    private static async Task<string> sum(string url, string user, string password)
    {
        using var client = await McpClient.ConnectAsync(url, user, password);
        var tools = await client.ListToolsAsync();
        Assert.Equal(["sum", "divide"], tools.Select(tool => tool.Name));
        Assert.All(tools, tool => Assert.True(tool.ReadOnly));
        var model = ToolTests.Model(target => target.Tools.AddRange(tools.Select(client.ToTool)));
        Assert.Equal("Součet", model.Tools[0].DisplayName);
        // The numbers argument is a JSON array written as a string, and the expected result 6.5 is
        // 1 + 2 + 3.5.
        return await ToolTests.Call(model, "sum", new() { ["numbers"] = "[1, 2, 3.5]" });
    }

    [Fact]
    public async Task ServerToolIsListedAndCalled()
    {
        var (server, url) = await start();
        await using var _ = server;
        Assert.Equal("6.5", await sum(url, "", ""));
    }

    [Fact]
    public async Task ServerToolIsCalledAfterThePasswordLogin()
    {
        var (server, url) = await start("--user", "jana", "--password", "tajné");
        await using var _ = server;
        // The user name is padded with spaces, so this passes only if the spaces are ignored at
        // login.
        Assert.Equal("6.5", await sum(url, " jana ", "tajné"));
    }

    [Fact]
    public async Task ServerErrorsReachTheUserAndTheModel()
    {
        var (server, url) = await start("--user", "jana", "--password", "tajné");
        await using var _ = server;
        // A missing login and a wrong password are expected to give different messages, so the
        // user can tell the two cases apart.
        Assert.Equal("Server odmítl přihlášení (401)", (await Assert.ThrowsAsync<InvalidOperationException>(() => McpClient.ConnectAsync(url, "", ""))).Message);
        Assert.Equal("Špatné uživatelské jméno nebo heslo", (await Assert.ThrowsAsync<InvalidOperationException>(() => McpClient.ConnectAsync(url, "jana", "jiné"))).Message);
        Assert.Equal("Neplatná adresa serveru", (await Assert.ThrowsAsync<InvalidOperationException>(() => McpClient.ConnectAsync("ftp://127.0.0.1/mcp", "", ""))).Message);
        // Nothing listens on port 1 here, so the refused connection surfaces as a raw
        // HttpRequestException rather than a message of its own.
        await Assert.ThrowsAsync<HttpRequestException>(() => McpClient.ConnectAsync("http://127.0.0.1:1/mcp", "", ""));

        using var client = await McpClient.ConnectAsync(url, "jana", "tajné");
        var divide = client.ToTool((await client.ListToolsAsync()).Single(tool => tool.Name == "divide"));
        var model = ToolTests.Model(target => target.Tools.Add(divide));
        // These arguments are JSON numbers rather than strings: 10 / 2.5 gives 4.
        Assert.Equal("4", await ToolTests.Call(model, "divide", new() { ["dividend"] = 10, ["divisor"] = 2.5 }));
        // Division by zero reaches the model as a result text starting with "Error: ", while an
        // unknown tool name throws on the client instead.
        Assert.StartsWith("Error: ", await ToolTests.Call(model, "divide", new() { ["dividend"] = 1, ["divisor"] = 0 }));
        Assert.Equal("Unknown tool: 'nothing'", (await Assert.ThrowsAsync<InvalidOperationException>(() => client.CallAsync("nothing", [], default))).Message);
    }
}
