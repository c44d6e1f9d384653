// Stand-in for the PTB time service (wss://uhr.ptb.de/time), which cannot be reached here. It serves
// the same protocol at /time: each message {"c": <client ms>} is answered with
// {"c": <echo>, "s": <this machine's UTC in ms since 1970>}.
using System.Net.WebSockets;
using System.Text.Json;

var app = WebApplication.Create(args);
app.UseWebSockets();
app.Map("/time", async (HttpContext context) =>
{
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[1024];
    while (true)
    {
        var message = await socket.ReceiveAsync(buffer, context.RequestAborted);
        if (message.MessageType == WebSocketMessageType.Close) break;
        using var request = JsonDocument.Parse(buffer.AsMemory(0, message.Count));
        var c = request.RootElement.GetProperty("c").GetInt64();
        var answer = JsonSerializer.SerializeToUtf8Bytes(new { c, s = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        await socket.SendAsync(answer, WebSocketMessageType.Text, true, context.RequestAborted);
    }
    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, context.RequestAborted);
});
app.Run();
