/*
 * Runs the host program as a child dotnet process for one test and talks to its HTTP API. The
 * constructor starts it with its data directory, listen URL and start delay, collects its console
 * output and blocks until it answers. Send, SendText and Ok then issue requests under api/v1
 * through one shared HttpClient. Dispose kills the process tree and removes the data directory.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend.Tests.Api;

/// <summary>The host program, started in its own process on a free loopback port with a fresh data directory.</summary>
public sealed class HostServer : IDisposable
{
    private readonly Process process;
    private readonly HttpClient client = new HttpClient();
    /// <summary>
    /// Stdout and stderr lines arrive here from the process's reader threads, so every access takes
    /// a lock on it; its text goes into the start-up failure message.
    /// </summary>
    private readonly StringBuilder output = new StringBuilder();

    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
    public string BaseUrl { get; }

    /// <param name="prepare">Writes files into the data directory before the program starts.</param>
    public HostServer(string startDelaySeconds, Action<string> prepare = null)
    {
        BaseUrl = Processes.FreeLoopbackUrl();
        // The directory is only created here when prepare is given, so the prepared files exist
        // before the program starts.
        if (prepare != null) prepare(Directory.CreateDirectory(DataDirectory).FullName);
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "HostProgram.dll"), "--data", DataDirectory, "--listen", BaseUrl, "--start-delay", startDelaySeconds },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Requests wait until it says it listens: .NET's HttpListener can fail to start when a
        // connection arrives while it is starting.
        for (int i = 0; ; i++)
        {
            // Gives up after 300 tries, about 30 s at 100 ms each, or as soon as the program
            // exits, showing everything it printed.
            if (process.HasExited || i == 300) throw new InvalidOperationException("the host program did not start:\n" + output);
            bool listening;
            lock (output) listening = output.ToString().Contains("Listening on");
            // Any HTTP answer, whatever its status, counts as started; a refused connection
            // surfaces from .Result as an AggregateException and just means try again.
            try { if (listening && client.GetAsync(BaseUrl + "api/v1").Result != null) break; }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
    }

    public (HttpStatusCode Status, JToken Body) Send(string method, string path, object body = null, string token = null)
    {
        // A string body is sent unchanged, so callers can pass ready JSON; any other object is
        // serialized with Json.NET.
        var (status, text) = SendText(method, path,
            body == null ? null : body as string ?? JsonConvert.SerializeObject(body), token);
        // An empty response body gives a null token instead of a parse error.
        return (status, text.Length == 0 ? null : JToken.Parse(text));
    }

    public (HttpStatusCode Status, string Body) SendText(string method, string path, string body = null, string token = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), BaseUrl + "api/v1/" + path);
        // Requests other than GET always carry a JSON content, empty when there is no body.
        if (method != "GET") request.Content = new StringContent(body ?? "", Encoding.UTF8, "application/json");
        if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var response = client.Send(request);
        return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
    }

    /// <summary>The body of a request that must succeed with the given status.</summary>
    public JToken Ok(string method, string path, object body = null, HttpStatusCode status = HttpStatusCode.OK, string token = null)
    {
        var (got, json) = Send(method, path, body, token);
        // The failure message holds the method, path, numeric status and body, so a failing test
        // shows the host's error.
        if (got != status) throw new Xunit.Sdk.XunitException($"{method} {path}: {(int)got} {json}");
        return json;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree; an InvalidOperationException here is ignored, as
        // is an IOException while deleting the directory, so cleanup does not fail a test.
        try { process.Kill(true); process.WaitForExit(); } catch (InvalidOperationException) { }
        client.Dispose();
        try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
    }
}
