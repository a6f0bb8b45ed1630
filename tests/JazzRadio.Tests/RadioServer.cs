/*
 * Starts the stub radio server script under bash on a free loopback port and blocks until a HEAD
 * request to its MP3 URL succeeds. Wait.Until retries that check every 50 ms for up to 20 seconds.
 * Dispose kills the whole process tree. Test parallelization is off for the assembly, so tests run
 * one at a time.
 */
using System.Diagnostics;
using System.Net.Sockets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JazzRadio.Tests;

/// <summary>stubs/radio-server on a free 127.0.0.1 port, for as long as the test runs.</summary>
internal sealed class RadioServer : IDisposable
{
    private readonly Process process;

    public RadioServer()
    {
        // Binding to port 0 makes the OS pick a free port. The listener is stopped so that the
        // server can bind that port.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var root = AppContext.BaseDirectory;
        // Walks up parent directories from the test output folder until one of them holds
        // stubs/radio-server.
        while (!File.Exists(Path.Combine(root, "stubs", "radio-server")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        process = Process.Start("bash", new[] { Path.Combine(root, "stubs", "radio-server"), port.ToString() });
        Url = $"http://127.0.0.1:{port}/radio.mp3";
        Wait.Until(() =>
        {
            using var client = new HttpClient();
            return client.Send(new HttpRequestMessage(HttpMethod.Head, Url)).IsSuccessStatusCode;
        }, TimeSpan.FromSeconds(20));
    }

    public string Url { get; }

    public void Dispose() => process.Kill(entireProcessTree: true);
}

internal static class Wait
{
    public static void Until(Func<bool> condition, TimeSpan timeout)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // If the check throws before the timeout, it counts as not ready yet. Once the timeout
            // has passed, the filter fails and that exception propagates instead of
            // TimeoutException.
            try
            {
                if (condition())
                {
                    return;
                }
            }
            catch (Exception) when (clock.Elapsed < timeout)
            {
            }

            if (clock.Elapsed > timeout)
            {
                throw new TimeoutException("Condition not met in " + timeout);
            }

            Thread.Sleep(50);
        }
    }
}
