/*
 * Starts a local time-service process once per test class and points PtbClock at it through the
 * PTB_URL variable. One test checks that a successful sync reports official, fresh time within a
 * second of the machine clock. The other checks that a failed sync before any success falls back
 * to device time, while a failure after a success keeps counting from the earlier anchor and
 * reports it as not fresh.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Unterrichtszeiten;

// Runs the stand-in time service from stubs/PtbTime, built beside the tests, on a free local port.
public sealed class PtbTimeServer : IDisposable
{
    readonly Process process;
    public string Url { get; }

    public PtbTimeServer()
    {
        // Binding to port 0 makes the system choose a free port. The port is read back and the
        // listener released so the server process can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"ws://127.0.0.1:{port}/time";
        var dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/PtbTime/bin/Debug/net10.0/PtbTime.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port}") { UseShellExecute = false })!;
        // Retries the connection every 200 ms until the server accepts. After 100 failed retries
        // (about 20 s) the filter no longer matches and the SocketException escapes the
        // constructor.
        for (var tries = 0; ; tries++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (tries < 100) { Thread.Sleep(200); }
        }
    }

    /// <summary>
    /// Kill ends the server process when the fixture is disposed after the class's tests.
    /// </summary>
    public void Dispose() => process.Kill();
}

public class PtbClockTests(PtbTimeServer server) : IClassFixture<PtbTimeServer>
{
    [Fact]
    public async Task SyncGivesOfficialTime()
    {
        Environment.SetEnvironmentVariable("PTB_URL", server.Url);
        var ptb = new PtbClock();
        await ptb.SyncAsync();
        Assert.Equal(("PTB-ZEIT", true), (ptb.Source, ptb.Fresh));
        Assert.InRange((ptb.Now - DateTimeOffset.UtcNow).Duration(), TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task FailedSyncCarriesAnEarlierAnchorForward()
    {
        var ptb = new PtbClock();
        // An unreachable local address makes this first sync fail before any anchor exists.
        Environment.SetEnvironmentVariable("PTB_URL", "ws://127.0.0.1:9/time");
        await ptb.SyncAsync();
        Assert.Equal("GERÄTEZEIT", ptb.Source);
        Environment.SetEnvironmentVariable("PTB_URL", server.Url);
        await ptb.SyncAsync();
        // After one success, the same failure yields a carried-forward time instead of device
        // time.
        Environment.SetEnvironmentVariable("PTB_URL", "ws://127.0.0.1:9/time");
        await ptb.SyncAsync();
        Assert.Equal(("ZEIT FORTGEFÜHRT", false), (ptb.Source, ptb.Fresh));
    }
}
