using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace InsightAiOffice.Tests;

/// <summary>
/// Points the program at this machine before any test runs: app data in a temp folder, the AI
/// stand-in server on a free loopback port, and stubs/ first on PATH for the CLI stand-in.
/// </summary>
internal static class TestEnvironment
{
    public static HttpListener? Server;

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestFiles.NewDir());

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = AiServer.AiServerHost.Start(port);
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "test-key");
        Environment.SetEnvironmentVariable("GEMINI_BASE_URL", $"http://127.0.0.1:{port}/v1beta");

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "claude"))) dir = dir.Parent!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }
}
