/*
 * Runs the built gateway with `dotnet` as a child process in the given working folder, on a
 * loopback port found free just before. Default settings, with any caller overrides applied, reach
 * it as `GatewaySettings__`-prefixed environment variables. Standard output and error lines are
 * gathered into one shared buffer under a lock. The first line containing "State: " completes the
 * task that `StartAsync` waits on, alongside process exit, for at most 60 seconds. Tests then send
 * requests through `CreateClient`, which uses the gateway as their HTTP proxy, and `Dispose` kills
 * the process tree and waits for it to end.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace selneNo.Gateway.Tests;

/// <summary>
/// The built gateway run as its own process, in a folder of its own, with its settings given
/// through the environment. Signed in (tenant and organization set) and without the cache unless a
/// setting says otherwise.
/// </summary>
public sealed class GatewayProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    /// <summary>
    /// Continuations run asynchronously so the code awaiting `StartAsync` does not resume on the
    /// thread that raised the output event inside `OnOutput`.
    /// </summary>
    private readonly TaskCompletionSource _stateChosen = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private GatewayProcess(string folder, Dictionary<string, string> settings)
    {
        Folder = folder;
        // Binding to port 0 makes the OS pick a free port, which is read and then released so the
        // gateway can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var startInfo = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "selneNo.Application.Features.dll")])
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        var environment = new Dictionary<string, string>
        {
            ["ServerSettings__Port"] = Port.ToString(),
            ["ServerSettings__EnableCache"] = "false",
            ["OrbixSettings__WorkFolder"] = WorkFolder,
            ["OrbixSettings__TenantName"] = "acme",
            ["OrbixSettings__OrganizationId"] = "3f2504e0-4f89-11d3-9a0c-0305e82c3301"
        };
        // Caller settings come after the defaults, so taking the last entry of each key lets them
        // win: `TenantName` "" from a test replaces "acme".
        foreach (var (name, value) in environment.Concat(settings).GroupBy(pair => pair.Key).Select(group => group.Last()))
        {
            startInfo.Environment["GatewaySettings__" + name] = value;
        }

        _process = new Process { StartInfo = startInfo };
        _process.OutputDataReceived += OnOutput;
        _process.ErrorDataReceived += OnOutput;
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Folder { get; }

    public string WorkFolder => Path.Combine(Folder, "work");

    public int Port { get; }

    public Process Process => _process;

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>
    /// Starts the gateway and returns once it has chosen its state after signing in, or has exited.
    /// </summary>
    public static async Task<GatewayProcess> StartAsync(string folder, Dictionary<string, string>? settings = null)
    {
        var gateway = new GatewayProcess(folder, settings ?? []);
        // Exit counts too, so a gateway that stops during start still returns here, and the caller
        // inspects `Process`; `WaitAsync` throws a `TimeoutException` if neither happens within 60
        // seconds.
        await Task.WhenAny(gateway._stateChosen.Task, gateway._process.WaitForExitAsync()).WaitAsync(TimeSpan.FromSeconds(60));
        return gateway;
    }

    public HttpClient CreateClient() => new(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{Port}"), UseProxy = true });

    private void OnOutput(object sender, DataReceivedEventArgs e)
    {
        // Output and error events can arrive on different threads, hence the lock; at stream end
        // `Data` is null and only a line break is added.
        lock (_output) _output.AppendLine(e.Data);
        if (e.Data?.Contains("State: ") == true)
        {
            // Many lines can match, so `TrySetResult` completes the task on the first and ignores
            // the rest.
            _stateChosen.TrySetResult();
        }
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            // `Kill(true)` also ends any child processes the gateway started.
            _process.Kill(true);
        }
        _process.WaitForExit();
    }
}
