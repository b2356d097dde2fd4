using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using PrintAgentGui;

namespace PrintAgentGui.Tests;

internal static class TestEnv
{
    /// <summary>Keeps the user's config folder (and so the completion store) in a temp folder.</summary>
    [ModuleInitializer]
    internal static void Init()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("printagent-").FullName);

    /// <summary>Starts the server stand-in on a free loopback port; the config points the agent at it.</summary>
    internal static async Task<(WebApplication server, Config cfg)> StartServer()
    {
        var server = PrintServer.StubServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await server.StartAsync();
        var url = server.Urls.First();
        return (server, new Config { apiBaseUrl = url + "/api/", updateUrl = url + "/printer/latest.json" });
    }

    internal static async Task<(WebApplication server, ApiClient api)> StartPaired()
    {
        var (server, cfg) = await StartServer();
        (cfg.apiKey, cfg.deviceName) = await new ApiClient(cfg).Pair("482913", "test-pc");
        return (server, new ApiClient(cfg));
    }
}
