/*
 * Keeps a clock tied to one time-server reading and advances it with the monotonic Stopwatch, not
 * the device clock. SyncAsync writes the anchor, stamp and fresh flag under one lock, and Now and
 * Source read them. Until a sync succeeds, Now returns device UTC time.
 */
using System;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Unterrichtszeiten
{
  internal sealed class PtbClock
  {
    /// <summary>
    /// Guards anchor, stamp and fresh together, so readers never pair a new anchor with an old
    /// stamp.
    /// </summary>
    readonly object gate = new();
    DateTimeOffset? anchor;
    long stamp;
    bool fresh;

    public bool Fresh { get { lock (gate) return fresh; } }

    // One exchange with the PTB time service: {"c": device ms} out, {"c": echo, "s": server ms}
    // back. The anchor is the server time plus half the round trip; a failure keeps the old anchor.
    public async Task SyncAsync()
    {
      try
      {
        using var socket = new ClientWebSocket();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await socket.ConnectAsync(new Uri(Environment.GetEnvironmentVariable("PTB_URL") ?? "wss://uhr.ptb.de/time"), timeout.Token);
        var sent = Stopwatch.GetTimestamp();
        var request = Encoding.UTF8.GetBytes($"{{\"c\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}}}");
        await socket.SendAsync(new ArraySegment<byte>(request), WebSocketMessageType.Text, true, timeout.Token);
        var buffer = new byte[1024];
        var answer = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
        var received = Stopwatch.GetTimestamp();
        using var json = JsonDocument.Parse(new ReadOnlyMemory<byte>(buffer, 0, answer.Count));
        var server = DateTimeOffset.FromUnixTimeMilliseconds(json.RootElement.GetProperty("s").GetInt64());
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
        lock (gate)
        {
          // Example: an 80 ms round trip adds 40 ms to the server time, assuming equal delay each
          // way.
          anchor = server + TimeSpan.FromTicks(Stopwatch.GetElapsedTime(sent, received).Ticks / 2);
          // Now adds the time elapsed since the reply arrived to the anchor.
          stamp = received;
          fresh = true;
        }
      }
      catch (Exception)
      {
        // Only the flag is cleared, so Now keeps extrapolating from the last good anchor.
        lock (gate) fresh = false;
      }
    }

    public DateTimeOffset Now
    {
      get { lock (gate) return anchor is { } value ? value + Stopwatch.GetElapsedTime(stamp) : DateTimeOffset.UtcNow; }
    }

    public string Source
    {
      get
      {
        // After six minutes without a sync, the label drops from PTB time to extrapolated time,
        // even if fresh is still true.
        lock (gate)
          return fresh && Stopwatch.GetElapsedTime(stamp) < TimeSpan.FromMinutes(6)
            ? "PTB-ZEIT"
            : anchor is not null
              ? "ZEIT FORTGEFÜHRT"
              : "GERÄTEZEIT";
      }
    }
  }
}
