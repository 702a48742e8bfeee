using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Backend.Tests;

/// <summary>Starting the programs the tests drive.</summary>
public static class Processes
{
    /// <summary>An address on a loopback port that was free a moment ago.</summary>
    public static string FreeLoopbackUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://localhost:" + port + "/";
    }

    /// <summary>Runs one of the examples (a dll beside the tests) under xvfb-run and reads the JSON report it prints last.</summary>
    public static JObject RunUnderXvfb(string dll, IEnumerable<string> args, IDictionary<string, string> environment = null)
    {
        var start = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        foreach (var arg in new[] { "-a", "dotnet", Path.Combine(AppContext.BaseDirectory, dll) }.Concat(args)) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(180_000) || process.ExitCode != 0) throw new InvalidOperationException(dll + " failed:\n" + output + error.Result);
        return JObject.Parse(output.Trim().Split('\n').Last());
    }
}
